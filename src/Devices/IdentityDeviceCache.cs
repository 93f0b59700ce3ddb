/*
 * Caches device records under two keys and serves lookups from them. The base class keys items by
 * entity id, and a second distributed cache, CacheByKey, keys them by the string from
 * IdentityDeviceCacheItem.GetCacheKey(userId, deviceId). On a miss, the repository is queried, the
 * entity is mapped to an IdentityDeviceCacheItem, and that item is stored wrapped.
 * HandleEventAsync drops both entries for a changed device so that either lookup reloads it.
 */
namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    using Microsoft.Extensions.Options;
    using System;
    using System.Threading.Tasks;
    using Ixtetor.Galralin.Domain.Entities.Caching;
    using Ixtetor.Galralin.Uow;
    using Ixtetor.Galralin.ObjectMapping;
    using Ixtetor.Galralin.Domain.Entities.Events;
    using Microsoft.Extensions.Caching.Distributed;
    using Ixtetor.Galralin.Caching;
    using Ixtetor.Galralin.DependencyInjection;
    using Ixtetor.Galralin.Domain.Repositories;

    public class IdentityDeviceCache : EntityCacheWithObjectMapper<Device, IdentityDeviceCacheItem,Guid>, ITransientDependency
    {
         

        public IDeviceRepository DeviceRepository { get; }
        /// <summary>
        /// Holds the user-and-device lookups; its entries must be removed alongside the id-keyed
        /// ones, or the two caches drift apart.
        /// </summary>
        protected IDistributedCache<EntityCacheItemWrapper<IdentityDeviceCacheItem>> CacheByKey { get; }

        public IdentityDeviceCache(
            IDeviceRepository repository, 
            IDistributedCache<EntityCacheItemWrapper<IdentityDeviceCacheItem>,Guid> cache, 
            IDistributedCache<EntityCacheItemWrapper<IdentityDeviceCacheItem>> cacheByKey,
            IUnitOfWorkManager unitOfWorkManager, 
            IObjectMapper objectMapper) : 
            base(repository, cache, unitOfWorkManager, objectMapper)
        {
            DeviceRepository = repository;
         

            CacheByKey = cacheByKey;
        }
        /// <summary>
        /// Uses the base id-keyed cache; with activeOnly, a missing item and an inactive one both
        /// yield null, since item?.IsActive is null for a missing item.
        /// </summary>
        public virtual async Task<IdentityDeviceCacheItem> FindAsync(Guid id, bool activeOnly)
        {
            var item = await FindAsync(id)
                    .ConfigureAwait(false);
            if (activeOnly)
            {
                if (item?.IsActive != true)
                {
                    return null;
                }
            }

            return item;
        }

        public virtual async Task<IdentityDeviceCacheItem> FindAsync(Guid userId, string deviceId,bool activeOnly)
        {
            var cacheKey = IdentityDeviceCacheItem.GetCacheKey(userId, deviceId);
            // The database lambda runs only on a cache miss.
            var item = await GetAsync(cacheKey,
                async () => await FindFromDbAsync(userId, deviceId).ConfigureAwait(false)
                ).ConfigureAwait(false);
             if (activeOnly)
            {
                if (item?.IsActive != true)
                {
                    return null;
                }
            }

            return item;
        }

        protected virtual async Task<IdentityDeviceCacheItem> GetAsync(
            string cacheKey,
            Func<Task<Device>> dbGetter)
        {
            // The wrapper, not the item, is cached; a null wrapper returns null from item?.Value.
            var item = await CacheByKey.GetOrAddAsync(
                cacheKey,
                async () =>
                {
                    // Tracking is switched on before the getter runs, so it applies to that query.
                    if (HasObjectExtensionInfo())
                    {
                        Repository.EnableTracking();
                    }
                    var entity = await dbGetter().ConfigureAwait(false);
                    return MapToCacheItem(entity);
                }
            ).ConfigureAwait(false);

            return item?.Value;
        }

        protected virtual async Task<Device> FindFromDbAsync(Guid userId, string deviceId)
        {
            return await DeviceRepository.FindAsync(userId,deviceId)
                            .ConfigureAwait(false);
        }

        public override async Task HandleEventAsync(EntityChangedEventData<Device> eventData)
        {
            // Creation is handled too: a "not found" wrapper may be cached for the new device's
            // user and device id.
            // Removal happens immediately and, inside a unit of work, again through it. A read
            // during the transaction could refill the cache with old data, and the second removal
            // clears that too.
            await Cache.RemoveAsync(eventData.Entity.Id)
                .ConfigureAwait(false);

            // Must build the same key as FindAsync(userId, deviceId), e.g. user U and device "abc"
            // give "device-U-abc"; a different key would leave the stale entry cached.
            var cacheKey = IdentityDeviceCacheItem.GetCacheKey(eventData.Entity.UserId, eventData.Entity.DeviceId);
            await CacheByKey.RemoveAsync(cacheKey)
                .ConfigureAwait(false);

            if (UnitOfWorkManager.Current != null)
            {
                await Cache.RemoveAsync(eventData.Entity.Id, considerUow: true)
                    .ConfigureAwait(false);

                await CacheByKey.RemoveAsync(cacheKey, considerUow: true)
                    .ConfigureAwait(false);
            }
        }
    }
}
