namespace CaldeDor.Repositories.Queues
{
    /// <summary>
    /// Queue object of PendingQueueRepositoryBase
    /// </summary>
    public class PendingQueueObject : QueueObjectBase
    {
    }
}
