namespace CaldeDor.Repositories.Queues
{
    /// <summary>
    /// Base of the queue object repositories
    /// </summary>
    public abstract class QueueObjectRepositoryBase<T> : IQueueObjectRepository<T> where T : QueueObjectBase
    {
        public abstract void Create(T entity);

        public abstract string Get();
    }
}
