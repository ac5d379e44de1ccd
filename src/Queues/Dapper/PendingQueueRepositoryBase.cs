using System.Collections.Generic;
using System.Text.Json;

namespace CaldeDor.Repositories.Queues
{
    /// <summary>
    /// Base Repository for queues with pending control: an item handed out by Dequeue stays in
    /// Pendings until the caller deletes it
    /// </summary>
    public abstract class PendingQueueRepositoryBase<T> : RepositoryBase where T : class, new()
    {
        /// <summary>
        /// The items handed out and not deleted yet
        /// </summary>
        public List<T> Pendings { get; } = new List<T>();

        /// <summary>
        /// Queue Object Repository
        /// </summary>
        protected abstract IQueueObjectRepository<PendingQueueObject> QueueObjectRepository { get; }

        /// <summary>
        /// Adds the item to the queue
        /// </summary>
        public void Enqueue(T item)
        {
            Ensure.Argument.NotNull(item, "item");
            QueueObjectRepository.Create(new PendingQueueObject { Content = JsonSerializer.Serialize(item) });
        }

        /// <summary>
        /// Takes the oldest item from the queue and keeps it in Pendings, or gives null when the
        /// queue is empty
        /// </summary>
        public T Dequeue()
        {
            string content = QueueObjectRepository.Get();
            if (content == null)
                return null;

            T item = JsonSerializer.Deserialize<T>(content);
            lock (Pendings)
            {
                Pendings.Add(item);
            }
            return item;
        }

        /// <summary>
        /// Removes a handed out item from Pendings
        /// </summary>
        public void Delete(T item)
        {
            Ensure.Argument.NotNull(item, "item");
            lock (Pendings)
            {
                Pendings.Remove(item);
            }
        }
    }
}
