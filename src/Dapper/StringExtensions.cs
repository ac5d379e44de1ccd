using System;

namespace CaldeDor.Extensions
{
    /// <summary>
    /// String extensions
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// True when both strings are equal, ignoring case
        /// </summary>
        public static bool IsIgnoreCaseEqual(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shortcut for string.Format
        /// </summary>
        public static string F(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
