// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: repositories over one
// in-memory store per application. A stored row is a copy of the entity, so it changes only when saved.
using System.Linq.Expressions;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.Domain.Entities.Events;
using Ixtetor.Galralin.Domain.Entities.Events.Distributed;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.EventBus.Local;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Timing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Ixtetor.Galralin.Domain.Repositories
{
    public interface IRepository<TEntity, TKey>
    {
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

        Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
    }

    public static class RepositoryExtensions
    {
        /// <summary>Rows read from the in-memory store are copies that nothing tracks, so there is nothing to switch on.</summary>
        public static void EnableTracking<TEntity, TKey>(this IRepository<TEntity, TKey> repository)
        {
        }
    }

    /// <summary>The rows of every entity type, one store for the application.</summary>
    public class InMemoryDataStore
    {
        private readonly Dictionary<Type, Dictionary<object, object>> _tables = new();

        public Dictionary<object, object> Table(Type entityType)
        {
            lock (_tables)
            {
                if (!_tables.TryGetValue(entityType, out var table))
                {
                    table = new Dictionary<object, object>();
                    _tables[entityType] = table;
                }
                return table;
            }
        }
    }

    public class InMemoryRepository<TEntity, TKey> : IRepository<TEntity, TKey>
        where TEntity : FullAuditedAggregateRoot<TKey>
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly Dictionary<object, object> _rows;

        public InMemoryRepository(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _rows = serviceProvider.GetRequiredService<InMemoryDataStore>().Table(typeof(TEntity));
        }

        /// <summary>Copies of the stored rows, to query with LINQ.</summary>
        protected IQueryable<TEntity> GetQueryable()
        {
            lock (_rows)
            {
                return _rows.Values.Cast<TEntity>().Select(e => (TEntity)e.Copy()).ToList().AsQueryable();
            }
        }

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (EqualityComparer<TKey>.Default.Equals(entity.Id, default) && entity is FullAuditedAggregateRoot<Guid> withGuid)
            {
                withGuid.SetId(_serviceProvider.GetRequiredService<IGuidGenerator>().Create());
            }
            entity.CreationTime = _serviceProvider.GetRequiredService<IClock>().Now;
            lock (_rows)
            {
                if (_rows.ContainsKey(entity.Id))
                {
                    throw new InvalidOperationException($"{typeof(TEntity).Name} {entity.Id} is already stored.");
                }
                _rows[entity.Id] = entity.Copy();
            }
            await PublishAsync(new EntityCreatedEventData<TEntity>(entity), entity).ConfigureAwait(false);
            return entity;
        }

        /// <summary>Refuses an entity whose concurrency stamp is not the stored one, and gives it a new stamp.</summary>
        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            lock (_rows)
            {
                if (!_rows.TryGetValue(entity.Id, out var stored))
                {
                    throw new EntityNotFoundException(typeof(TEntity), entity.Id);
                }
                if (((TEntity)stored).ConcurrencyStamp != entity.ConcurrencyStamp)
                {
                    throw new VcpDbConcurrencyException($"{typeof(TEntity).Name} {entity.Id} was changed since it was read.");
                }
                entity.ConcurrencyStamp = Guid.NewGuid().ToString("N");
                _rows[entity.Id] = entity.Copy();
            }
            await PublishAsync(new EntityUpdatedEventData<TEntity>(entity), entity).ConfigureAwait(false);
            return entity;
        }

        public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                await UpdateAsync(entity, autoSave, cancellationToken).ConfigureAwait(false);
            }
        }

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await FindAsync(id, includeDetails, cancellationToken).ConfigureAwait(false)
                   ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public virtual Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            lock (_rows)
            {
                return Task.FromResult(_rows.TryGetValue(id, out var stored) ? (TEntity)((TEntity)stored).Copy() : null);
            }
        }

        public virtual Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GetQueryable().FirstOrDefault(predicate));
        }

        /// <summary>
        /// Local entity events are published at once; an entity chosen by AutoEventSelectors also publishes its
        /// ETO on the distributed bus, when the unit of work completes.
        /// </summary>
        private async Task PublishAsync(EntityChangedEventData<TEntity> eventData, TEntity entity)
        {
            await _serviceProvider.GetRequiredService<ILocalEventBus>().PublishAsync(eventData, false).ConfigureAwait(false);
            var options = _serviceProvider.GetRequiredService<IOptions<VcpDistributedEntityEventOptions>>().Value;
            if (options.AutoEventSelectors.Any(t => t.IsAssignableFrom(typeof(TEntity))))
            {
                var eto = _serviceProvider.GetRequiredService<IEntityToEtoMapper>().Map(entity);
                await _serviceProvider.GetRequiredService<IDistributedEventBus>().PublishAsync(eto).ConfigureAwait(false);
            }
        }
    }
}
