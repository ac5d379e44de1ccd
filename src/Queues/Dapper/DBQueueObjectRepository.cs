using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using CaldeDor;
using CaldeDor.Extensions;
using CaldeDor.Repositories.Dapper;

namespace CaldeDor.Repositories.Queues.Dapper
{
    /// <summary>
    /// Repository for QueueObjectBase
    /// </summary>
    public class DBQueueObjectRepository<T> : QueueObjectRepositoryBase<T> where T : QueueObjectBase
    {
        private readonly string _mainConnectionString;
        private readonly string _createProcedure;
        private readonly string _getProcedure;

        /// <summary>
        /// MainConnection
        /// </summary>
        protected SqlConnection MainConnection
        {
            // Every read builds a new, unopened connection, so each call below gets its own
            // connection and none is shared between calls.
            get { return new SqlConnection(_mainConnectionString); }
        }

        /// <summary>
        /// Get Create Parameters
        /// Override to change parameters sent to the creation procedure
        /// </summary>
        protected virtual object GetCreateParameters(T entity)
        {
            // By default the entity itself is passed, so its properties become the procedure's
            // parameters.
            return entity;
        }

        /// <summary>
        /// Get Select Parameters
        /// Override to change parameters sent to the get procedure
        /// </summary>
        protected virtual object GetSelectParameters()
        {
            // Null means the get procedure is called with no parameters.
            return null;
        }

        /// <summary>
        /// DBQueueObjectRepository Constructor
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="createProcedure">The create procedure</param>
        /// <param name="getProcedure">Tbe get procedure</param>
        public DBQueueObjectRepository(string connectionString, string createProcedure, string getProcedure)
        {
            Ensure.Argument.NotNullOrEmpty(connectionString, "connectionString");
            Ensure.Argument.NotNullOrEmpty(createProcedure, "createProcedure");
            Ensure.Argument.NotNullOrEmpty(getProcedure, "getProcedure");

            _mainConnectionString = connectionString;
            _createProcedure = createProcedure;
            _getProcedure = getProcedure;
        }

        /// <summary>
        /// DBQueueObjectRepository Constructor
        /// Creates the repository on table
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="tableName">The Table Name</param>
        public DBQueueObjectRepository(string connectionString, string tableName)
        {
            Ensure.Argument.NotNullOrEmpty(connectionString, "connectionString");
            Ensure.Argument.NotNullOrEmpty(tableName, "tableName");

            _mainConnectionString = connectionString;
            // Procedure names are derived from the table name, e.g. "Orders" gives "Orders_Create"
            // and "Orders_Get".
            _createProcedure = tableName + "_Create";
            _getProcedure = tableName + "_Get";
        }

        /// <summary>
        /// DBQueueObjectRepository Constructor
        /// Creates the repository on table
        /// </summary>
        /// <param name="tableName">The Table Name</param>
        public DBQueueObjectRepository(string tableName)
            : this(RepositoriesDapperAppSettings.MainDB(DraririxConfig.ConnectionStrings), tableName)
        {
        }
        
        /// <summary>
        /// Creates a new entity in the queue
        /// </summary>
        public override void Create(T entity)
        {
            Ensure.Argument.NotNull(entity, "entity");

            var parameters = GetCreateParameters(entity);
            DapperHelper.ExecuteNonQuery(MainConnection, _createProcedure, parameters, 30);
        }

        /// <summary>
        /// Gets an entity from the queue if there is any
        /// </summary>
        public override string Get()
        {
            // The get procedure must return a single string column; each row maps to one string.
            IEnumerable<string> result = DapperHelper.ExecuteProcedure<string>(MainConnection, _getProcedure, GetSelectParameters(), 30);

            // An empty queue yields null rather than an exception, so callers must check for null.
            if (result.IsAny() == false)
                return null;

            // Only the first row is used; any other rows returned by the procedure are ignored.
            return result.FirstOrDefault();
        }
    }
}
