using System.Collections.Generic;
using System.Linq;

namespace CaldeDor.Extensions
{
    /// <summary>
    /// IEnumerable extensions
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when the sequence is not null and holds at least one item
        /// </summary>
        public static bool IsAny<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }
    }
}
