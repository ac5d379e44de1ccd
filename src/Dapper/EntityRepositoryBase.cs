using System;
using System.Collections.Generic;

namespace CaldeDor.Repositories
{
    /// <summary>
    /// Base of the entity repositories: sets the identity and audit values before a save
    /// </summary>
    public abstract class EntityRepositoryBase<T> : RepositoryBase where T : EntityBase, new()
    {
        /// <summary>
        /// Gives the entity an ID when it has none and sets its audit values in UTC
        /// </summary>
        public virtual void Create(T entity, Guid userID)
        {
            Ensure.Argument.NotNull(entity, "entity");

            if (entity.ID == Guid.Empty)
                entity.ID = Guid.NewGuid();

            entity.CreatedBy = userID;
            entity.LastSavedBy = userID;
            entity.CreatedDate = DateTime.UtcNow;
            entity.LastSavedDate = entity.CreatedDate;
        }

        /// <summary>
        /// Sets the entity's last saved values in UTC
        /// </summary>
        public virtual void Update(T entity, Guid userID)
        {
            Ensure.Argument.NotNull(entity, "entity");

            entity.LastSavedBy = userID;
            entity.LastSavedDate = DateTime.UtcNow;
        }

        public abstract void DeleteByID(Guid id, Guid userID);

        public abstract T GetByID(Guid id);

        public abstract List<T> GetAll();

        public abstract void Patch(Guid id, Delta<T> deltaEntity, Guid currentUserID);

        public abstract List<T> GetByCriteria(Criteria<T> criteria = null);
    }
}
