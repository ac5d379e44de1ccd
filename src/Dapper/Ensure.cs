using System;

namespace CaldeDor
{
    /// <summary>
    /// Guard clauses
    /// </summary>
    public static class Ensure
    {
        /// <summary>
        /// Checks of method arguments
        /// </summary>
        public static class Argument
        {
            /// <summary>
            /// Throws ArgumentNullException when the argument is null
            /// </summary>
            public static void NotNull(object argument, string argumentName)
            {
                if (argument == null)
                    throw new ArgumentNullException(argumentName);
            }

            /// <summary>
            /// Throws ArgumentException when the argument is null or empty
            /// </summary>
            public static void NotNullOrEmpty(string argument, string argumentName)
            {
                if (string.IsNullOrEmpty(argument))
                    throw new ArgumentException("Argument cannot be null or empty.", argumentName);
            }

            /// <summary>
            /// Throws ArgumentException when the argument is an empty Guid
            /// </summary>
            public static void NotEmpty(Guid argument, string argumentName)
            {
                if (argument == Guid.Empty)
                    throw new ArgumentException("Argument cannot be an empty Guid.", argumentName);
            }
        }
    }
}
