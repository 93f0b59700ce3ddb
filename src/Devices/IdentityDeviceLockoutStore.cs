/*
 * Keeps device lockout state in a distributed cache, one IdentityDeviceLockoutCacheItem per device
 * identifier and optional user id. Reads go through GetAsync, which returns a fresh item when the
 * key is absent and does not write it back. Every setter runs the read, change and write cycle of
 * UpdateAsync: it loads the item, applies the change and stores the whole item again under the
 * same key.
 */
using System;
using System.Threading.Tasks;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Services;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class IdentityDeviceLockoutStore : DomainService, IIdentityDeviceLockoutStore, ITransientDependency
    {
        protected virtual IDistributedCache<IdentityDeviceLockoutCacheItem> Cache { get; }

        public IdentityDeviceLockoutStore(IDistributedCache<IdentityDeviceLockoutCacheItem> cache)
        {
            Cache = cache;
        }

        public virtual async Task<int> GetAccessFailedCountAsync(string deviceId, Guid? userId)
        {
            var item = await GetAsync(deviceId, userId).ConfigureAwait(false);
            return item.AccessFailedCount;
        }

        public virtual async Task<bool> GetLockoutEnabledAsync(string deviceId, Guid? userId)
        {
            var item = await GetAsync(deviceId, userId).ConfigureAwait(false);
            return item.LockoutEnabled;
        }

        public virtual async Task<DateTimeOffset?> GetLockoutEndDateAsync(string deviceId, Guid? userId)
        {
            var item = await GetAsync(deviceId, userId).ConfigureAwait(false);
            return item.LockoutEnd;
        }

        /// <summary>
        /// Returns the stored count after adding one. A missing entry starts from a newly built
        /// item, so the first failure is counted from that item's initial value.
        /// </summary>
        public virtual async Task<int> IncrementAccessFailedCountAsync(string deviceId, Guid? userId)
        {
            var item = await UpdateAsync(deviceId, userId, item =>
            {
                item.AccessFailedCount++;
            }).ConfigureAwait(false);
            return item.AccessFailedCount;
        }

        public virtual async Task ResetAccessFailedCountAsync(string deviceId, Guid? userId)
        {
            _ = await UpdateAsync(deviceId, userId, item =>
            {
                item.AccessFailedCount = 0;
            }).ConfigureAwait(false);
        }

        public virtual async Task SetLockoutEnabledAsync(string deviceId, Guid? userId, bool enabled)
        {
            _ = await UpdateAsync(deviceId, userId, item =>
            {
                item.LockoutEnabled = enabled;
            }).ConfigureAwait(false);
        }

        public virtual async Task SetLockoutEndDateAsync(string deviceId, Guid? userId, DateTimeOffset? lockoutEnd)
        {
            _ = await UpdateAsync(deviceId, userId, item =>
            {
                item.LockoutEnd = lockoutEnd;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// A cache miss yields a new item that holds only the device id and user id. Nothing is
        /// stored until an update runs, so plain reads leave the cache unchanged.
        /// </summary>
        protected virtual async Task<IdentityDeviceLockoutCacheItem> GetAsync(string deviceId, Guid? userId)
        {
            var key = IdentityDeviceLockoutCacheItem.GetCacheKey(deviceId, userId);
            var item = await Cache.GetAsync(key).ConfigureAwait(false);
            if (item is null)
            {
                item = new IdentityDeviceLockoutCacheItem
                {
                    DeviceId = deviceId,
                    UserId = userId,
                };
            }
            return item;
        }

        /// <summary>
        /// The change is applied to the loaded item before it is written. The same item is
        /// returned, so callers such as IncrementAccessFailedCountAsync can read the new value.
        /// </summary>
        protected virtual async Task<IdentityDeviceLockoutCacheItem> UpdateAsync(string deviceId, Guid? userId, Action<IdentityDeviceLockoutCacheItem> updateAction)
        {
            var item = await GetAsync(deviceId, userId).ConfigureAwait(false);
            updateAction(item);
            await UpdateAsync(deviceId, userId, item).ConfigureAwait(false);
            return item;
        }

        protected virtual async Task UpdateAsync(string deviceId, Guid? userId, IdentityDeviceLockoutCacheItem item)
        {
            // Uses the same key function as GetAsync, so a write replaces exactly the entry that
            // was read.
            var key = IdentityDeviceLockoutCacheItem.GetCacheKey(deviceId, userId);
            await Cache.SetAsync(key, item).ConfigureAwait(false);
        }
    }
}
