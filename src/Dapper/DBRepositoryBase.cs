using System.Data.SqlClient;

namespace CaldeDor.Repositories.Dapper
{
    /// <summary>
    /// DB Repository base.
    /// </summary>
    public abstract class DBRepositoryBase : RepositoryBase
    {
        /// <summary>
        /// MainConnectionString
        /// </summary>
        protected string mainConnectionString;

        /// <summary>
        /// MainConnection
        /// </summary>
        protected SqlConnection MainConnection
        {
            // Each access returns a new, unopened connection, so disposal falls to whoever uses
            // it.
            get { return new SqlConnection(mainConnectionString); }
        }

        /// <summary>
        /// DBRepositoryBase Constructor
        /// </summary>
        protected DBRepositoryBase(string mainConnectionString)
        {
            // Stored without validation, so a bad value only shows up when a connection is used.
            this.mainConnectionString = mainConnectionString;
        }
    }
}
