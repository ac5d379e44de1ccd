namespace CaldeDor.Repositories.Queues
{
    /// <summary>
    /// Stores queue objects and takes them back
    /// </summary>
    public interface IQueueObjectRepository<T> where T : QueueObjectBase
    {
        /// <summary>
        /// Adds the object to the queue
        /// </summary>
        void Create(T entity);

        /// <summary>
        /// Takes the next serialized item from the queue, or null when it is empty
        /// </summary>
        string Get();
    }
}
