using System;
using CaldeDor.Repositories.Dapper;

namespace CaldeDor.Repositories.Queues.Dapper
{
    /// <summary>
    /// Queue Repository with pending control
    /// 
    /// The repository stores the entity to be analyzed in a Pendings list. 
    /// When the entity is deleted, it is removed from the Pending list.
    /// 
    /// Note that we are not using DB locks in this queue repository because 
    /// the pending locks eliminate the need to lock (whereas there can be multiple 
    /// servers that pick up messages at the same time)
    /// </summary>
    public abstract class DBPendingQueueRepositoryBase<T> : PendingQueueRepositoryBase<T>
        where T : class, new()
    {
        /// <summary>
        /// _mainConnectionString
        /// </summary>
        private readonly string _mainConnectionString;

        /// <summary>
        /// Queue table name
        /// </summary>
        protected abstract string QueueTableName { get; }

        /// <summary>
        /// Queue Object Repository
        /// </summary>
        protected override IQueueObjectRepository<PendingQueueObject> QueueObjectRepository
        {
            // A new repository is built on each access, so procedure names follow QueueTableName,
            // e.g. "Jobs_Create" and "Jobs_Get".
            get { return new DBQueueObjectRepository<PendingQueueObject>(_mainConnectionString, QueueTableName); }
        }

        /// <summary>
        /// DBPendingQueueRepositoryBase constructor
        /// </summary>
        protected DBPendingQueueRepositoryBase()
            : this(RepositoriesDapperAppSettings.MainDB(DraririxConfig.ConnectionStrings))
        {
        }

        /// <summary>
        /// DBPendingQueueRepositoryBase constructor (mainly for testing)
        /// </summary>
        /// <param name="connectionString">Connection string for MainDB</param>
        protected DBPendingQueueRepositoryBase(string connectionString)
        {
            // Stored as given; a null or empty value is only rejected once QueueObjectRepository
            // builds its repository, not at construction.
            _mainConnectionString = connectionString;
        }
    }
}
