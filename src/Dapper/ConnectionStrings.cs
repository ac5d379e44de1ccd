using System.Configuration;

namespace CaldeDor
{
    /// <summary>
    /// The connection strings of the application's config file
    /// </summary>
    public class ConnectionStrings
    {
        /// <summary>
        /// Returns the named connection string, or null when the config file has none
        /// </summary>
        public string GetString(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            return settings == null ? null : settings.ConnectionString;
        }
    }
}
