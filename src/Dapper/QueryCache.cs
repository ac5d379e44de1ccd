using System;
using System.Collections.Concurrent;

namespace CaldeDor.Cache
{
    /// <summary>
    /// Process-wide cache of generated statements, keyed by type, operation and table
    /// </summary>
    public static class QueryCache
    {
        static readonly ConcurrentDictionary<Tuple<Type, string, string>, string> _queries = new ConcurrentDictionary<Tuple<Type, string, string>, string>();

        /// <summary>
        /// Returns the cached statement, or null when there is none
        /// </summary>
        public static string GetQuery(Type type, string operation, string table)
        {
            string statement;
            _queries.TryGetValue(Tuple.Create(type, operation, table), out statement);
            return statement;
        }

        /// <summary>
        /// Stores the statement
        /// </summary>
        public static void AddQuery(Type type, string operation, string table, string statement)
        {
            _queries[Tuple.Create(type, operation, table)] = statement;
        }
    }
}
