namespace CaldeDor
{
    /// <summary>
    /// Configuration of the application
    /// </summary>
    public static class DraririxConfig
    {
        /// <summary>
        /// The connection strings of the application's config file
        /// </summary>
        public static readonly ConnectionStrings ConnectionStrings = new ConnectionStrings();
    }
}
