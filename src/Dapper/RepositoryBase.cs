namespace CaldeDor.Repositories
{
    /// <summary>
    /// Base of every repository
    /// </summary>
    public abstract class RepositoryBase
    {
    }
}
