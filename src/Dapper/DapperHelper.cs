using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dapper;

namespace CaldeDor.Repositories.Dapper
{
    /// <summary>
    /// Runs Dapper calls on a connection and disposes it afterwards
    /// </summary>
    public static class DapperHelper
    {
        public static void ExecuteAction(SqlConnection connection, Action<SqlConnection> action)
        {
            using (connection)
            {
                action(connection);
            }
        }

        public static IEnumerable<T> ExecuteQuery<T>(SqlConnection connection, string sql, object param = null)
        {
            using (connection)
            {
                return connection.Query<T>(sql, param);
            }
        }

        /// <summary>
        /// Runs a stored procedure and returns the number of rows it changed
        /// </summary>
        public static int ExecuteNonQuery(SqlConnection connection, string procedure, object param, int commandTimeout)
        {
            using (connection)
            {
                return connection.Execute(procedure, param, commandTimeout: commandTimeout, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Runs a stored procedure and maps the rows it returns to T
        /// </summary>
        public static IEnumerable<T> ExecuteProcedure<T>(SqlConnection connection, string procedure, object param, int commandTimeout)
        {
            using (connection)
            {
                return connection.Query<T>(procedure, param, commandTimeout: commandTimeout, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
