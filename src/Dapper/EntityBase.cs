using System;

namespace CaldeDor.Repositories
{
    /// <summary>
    /// Base of every entity: its identity and audit columns
    /// </summary>
    public abstract class EntityBase
    {
        public Guid ID { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public Guid LastSavedBy { get; set; }
        public DateTime LastSavedDate { get; set; }
    }
}
