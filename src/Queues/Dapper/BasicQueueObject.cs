namespace CaldeDor.Repositories.Queues
{
    /// <summary>
    /// Queue object of QueueRepositoryBase
    /// </summary>
    public class BasicQueueObject : QueueObjectBase
    {
    }
}
