namespace CaldeDor.Repositories.Queues
{
    /// <summary>
    /// An item as a queue table stores it: serialized to one string
    /// </summary>
    public abstract class QueueObjectBase
    {
        /// <summary>
        /// The serialized item; the create procedure takes it as @Content
        /// </summary>
        public string Content { get; set; }
    }
}
