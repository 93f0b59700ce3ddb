// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: typed distributed
// caches, stored as JSON in the memory-backed distributed cache under a key per item type, and the entity
// cache that drops an entry when its entity changes.
using System.Text.Json;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.Domain.Entities.Events;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.EventBus.Local;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.ObjectMapping;
using Ixtetor.Galralin.Uow;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Caching
{
    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(TCacheKey key);

        Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions options = null);

        Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, DistributedCacheEntryOptions options = null);

        /// <summary>With considerUow inside a unit of work, the entry is removed when the unit completes.</summary>
        Task RemoveAsync(TCacheKey key, bool considerUow = false);
    }

    public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class
    {
    }

    public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        private readonly IDistributedCache _cache;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public DistributedCache(IDistributedCache cache, IUnitOfWorkManager unitOfWorkManager)
        {
            _cache = cache;
            _unitOfWorkManager = unitOfWorkManager;
        }

        private static string NormalizeKey(TCacheKey key) => $"{typeof(TCacheItem).FullName}:{key}";

        public async Task<TCacheItem> GetAsync(TCacheKey key)
        {
            var bytes = await _cache.GetAsync(NormalizeKey(key)).ConfigureAwait(false);
            return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }

        public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions options = null)
        {
            return _cache.SetAsync(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value), options ?? new DistributedCacheEntryOptions());
        }

        public async Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, DistributedCacheEntryOptions options = null)
        {
            var item = await GetAsync(key).ConfigureAwait(false);
            if (item == null)
            {
                item = await factory().ConfigureAwait(false);
                await SetAsync(key, item, options).ConfigureAwait(false);
            }
            return item;
        }

        public Task RemoveAsync(TCacheKey key, bool considerUow = false)
        {
            if (considerUow && _unitOfWorkManager.Current != null)
            {
                _unitOfWorkManager.Current.OnCompleted(() => _cache.RemoveAsync(NormalizeKey(key)));
                return Task.CompletedTask;
            }
            return _cache.RemoveAsync(NormalizeKey(key));
        }
    }

    public class DistributedCache<TCacheItem> : DistributedCache<TCacheItem, string>, IDistributedCache<TCacheItem> where TCacheItem : class
    {
        public DistributedCache(IDistributedCache cache, IUnitOfWorkManager unitOfWorkManager) : base(cache, unitOfWorkManager)
        {
        }
    }

    public class VcpCachingModule : VcpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddDistributedMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            context.Services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
        }
    }
}

namespace Ixtetor.Galralin.Domain.Entities.Caching
{
    using Ixtetor.Galralin.Caching;

    /// <summary>Holds a cached entity, or null for an entity that was not found.</summary>
    public class EntityCacheItemWrapper<TCacheItem>
    {
        public TCacheItem Value { get; set; }
    }

    /// <summary>Caches entities by id as mapped cache items; a change to an entity drops its entry.</summary>
    public class EntityCacheWithObjectMapper<TEntity, TCacheItem, TKey> : ILocalEventHandler<EntityChangedEventData<TEntity>>
        where TEntity : FullAuditedAggregateRoot<TKey>
        where TCacheItem : class
    {
        protected IRepository<TEntity, TKey> Repository { get; }
        protected IDistributedCache<EntityCacheItemWrapper<TCacheItem>, TKey> Cache { get; }
        protected IUnitOfWorkManager UnitOfWorkManager { get; }
        protected IObjectMapper ObjectMapper { get; }

        public EntityCacheWithObjectMapper(
            IRepository<TEntity, TKey> repository,
            IDistributedCache<EntityCacheItemWrapper<TCacheItem>, TKey> cache,
            IUnitOfWorkManager unitOfWorkManager,
            IObjectMapper objectMapper)
        {
            Repository = repository;
            Cache = cache;
            UnitOfWorkManager = unitOfWorkManager;
            ObjectMapper = objectMapper;
        }

        public virtual async Task<TCacheItem> FindAsync(TKey id)
        {
            var wrapper = await Cache.GetOrAddAsync(id, async () =>
                MapToCacheItem(await Repository.FindAsync(id).ConfigureAwait(false))).ConfigureAwait(false);
            return wrapper.Value;
        }

        public virtual async Task<TCacheItem> GetAsync(TKey id)
        {
            return await FindAsync(id).ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        /// <summary>The stand-in defines no object extensions.</summary>
        protected virtual bool HasObjectExtensionInfo() => false;

        protected virtual EntityCacheItemWrapper<TCacheItem> MapToCacheItem(TEntity entity)
        {
            return new EntityCacheItemWrapper<TCacheItem>
            {
                Value = entity == null ? null : ObjectMapper.Map<TEntity, TCacheItem>(entity)
            };
        }

        public virtual async Task HandleEventAsync(EntityChangedEventData<TEntity> eventData)
        {
            await Cache.RemoveAsync(eventData.Entity.Id, considerUow: true).ConfigureAwait(false);
        }
    }
}
