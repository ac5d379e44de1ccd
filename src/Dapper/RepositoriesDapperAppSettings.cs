namespace CaldeDor.Repositories.Dapper
{
    /// <summary>
    /// AppSettings for the application
    /// </summary>
    public static class RepositoriesDapperAppSettings
    {
        /// <summary>
        /// The Main Database (Only one used for now)
        /// </summary>
        /// <param name="settings">The ConnectionStirngs object to extend</param>
        /// <returns>Returns the MainDB connection string</returns>
        public static string MainDB(this ConnectionStrings settings)
        {
            // Reads the "MainDB" entry; every parameterless repository constructor here resolves
            // its connection through this key.
            return settings.GetString("MainDB");
        }
    }
}
