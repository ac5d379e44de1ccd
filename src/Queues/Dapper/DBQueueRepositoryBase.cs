using System;
using CaldeDor.Repositories.Dapper;

namespace CaldeDor.Repositories.Queues.Dapper
{
    /// <summary>
    /// Base Repository for queues
    /// </summary>
    public abstract class DBQueueRepositoryBase<T> : QueueRepositoryBase<T> where T : class, new()
    {
        /// <summary>
        /// _mainConnectionString
        /// </summary>
        protected readonly string _mainConnectionString;

        /// <summary>
        /// Queue table name
        /// </summary>
        protected abstract string QueueTableName { get; }

        /// <summary>
        /// Queue Object Repository
        /// </summary>
        protected override IQueueObjectRepository<BasicQueueObject> QueueObjectRepository
        {
            // A new repository is built on each access, so a subclass's QueueTableName is read
            // every time and the procedures become QueueTableName + "_Create" and "_Get".
            get { return new DBQueueObjectRepository<BasicQueueObject>(_mainConnectionString, QueueTableName); }
        }

        /// <summary>
        /// DBQueueRepositoryBase constructor
        /// </summary>
        protected DBQueueRepositoryBase()
            : this(RepositoriesDapperAppSettings.MainDB(DraririxConfig.ConnectionStrings))
        {
        }

        /// <summary>
        /// DBQueueRepositoryBase constructor (mainly for testing)
        /// </summary>
        /// <param name="connectionString">Connection string for MainDB</param>
        protected DBQueueRepositoryBase(string connectionString)
        {
            // Stored as given with no check here; the object repository's constructor rejects a
            // null or empty value when QueueObjectRepository is first read.
            _mainConnectionString = connectionString;
        }
    }
}
