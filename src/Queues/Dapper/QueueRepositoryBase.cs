using System.Text.Json;

namespace CaldeDor.Repositories.Queues
{
    /// <summary>
    /// Base Repository for queues: items travel as JSON in BasicQueueObjects
    /// </summary>
    public abstract class QueueRepositoryBase<T> : RepositoryBase where T : class, new()
    {
        /// <summary>
        /// Queue Object Repository
        /// </summary>
        protected abstract IQueueObjectRepository<BasicQueueObject> QueueObjectRepository { get; }

        /// <summary>
        /// Adds the item to the queue
        /// </summary>
        public void Enqueue(T item)
        {
            Ensure.Argument.NotNull(item, "item");
            QueueObjectRepository.Create(new BasicQueueObject { Content = JsonSerializer.Serialize(item) });
        }

        /// <summary>
        /// Takes the oldest item from the queue, or null when it is empty
        /// </summary>
        public T Dequeue()
        {
            string content = QueueObjectRepository.Get();
            return content == null ? null : JsonSerializer.Deserialize<T>(content);
        }
    }
}
