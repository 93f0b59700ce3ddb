// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: the entity base class,
// its events and the not-found error.
using Ixtetor.Galralin.Data;

namespace Ixtetor.Galralin.Domain.Entities.Auditing
{
    public abstract class FullAuditedAggregateRoot<TKey> : IHasExtraProperties
    {
        public virtual TKey Id { get; protected set; }
        public virtual DateTime CreationTime { get; set; }
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
        public virtual Dictionary<string, object> ExtraProperties { get; protected set; } = new();

        internal void SetId(TKey id) => Id = id;

        /// <summary>A copy that shares no state with this entity, so a stored row changes only when it is saved.</summary>
        internal FullAuditedAggregateRoot<TKey> Copy()
        {
            var copy = (FullAuditedAggregateRoot<TKey>)MemberwiseClone();
            copy.ExtraProperties = new Dictionary<string, object>(ExtraProperties);
            return copy;
        }
    }
}

namespace Ixtetor.Galralin.Domain.Entities
{
    using Ixtetor.Galralin.Domain.Entities.Auditing;

    public class EntityNotFoundException : BusinessException
    {
        public EntityNotFoundException(Type entityType, object id)
            : base("Vcp:EntityNotFound", $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        {
        }
    }

    public static class ConcurrencyStampExtensions
    {
        public static void SetConcurrencyStampIfNotNull<TKey>(this FullAuditedAggregateRoot<TKey> entity, string concurrencyStamp)
        {
            if (concurrencyStamp != null)
            {
                entity.ConcurrencyStamp = concurrencyStamp;
            }
        }
    }
}

namespace Ixtetor.Galralin.Domain.Entities.Events
{
    public class EntityChangedEventData<TEntity>
    {
        public TEntity Entity { get; }

        public EntityChangedEventData(TEntity entity)
        {
            Entity = entity;
        }
    }

    public class EntityCreatedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityCreatedEventData(TEntity entity) : base(entity)
        {
        }
    }

    public class EntityUpdatedEventData<TEntity> : EntityChangedEventData<TEntity>
    {
        public EntityUpdatedEventData(TEntity entity) : base(entity)
        {
        }
    }
}
