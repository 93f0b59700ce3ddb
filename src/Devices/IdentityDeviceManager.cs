/*
 * Answers device lookups and tracks device lockout. Lookups go through the Cache member, which
 * yields IdentityDeviceCacheItem values that ObjectMapper turns into BasicDeviceInfo. The
 * protected FromDb methods read Device entities through DeviceManager or IDeviceRepository and map
 * them to cache items. Lockout runs through IIdentityDeviceLockoutStore: AccessFailedAsync counts
 * failures and sets a lockout end once the configured maximum is reached, IsLockedOutAsync
 * compares that end with the current time, and IsLockedOutAsync and SetLockoutEndDateAsync both
 * honour the store's enabled flag.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class IdentityDeviceManager : IdentityDeviceDomainService, IIdentityDeviceManager, ITransientDependency
    {
        protected DeviceManager DeviceManager { get; }
        protected IDeviceRepository DeviceRepository { get; }
        protected IdentityDeviceOptions Options { get; }
        protected virtual IIdentityDeviceLockoutStore IdentityDeviceLockoutStore { get; }

        public IdentityDeviceManager(
            DeviceManager deviceManager,
            IDeviceRepository deviceRepository,
            IOptionsMonitor<IdentityDeviceOptions> identityDeviceOptions,
            IIdentityDeviceLockoutStore identityDeviceLockoutStore)
        {
            DeviceManager = deviceManager;
            DeviceRepository = deviceRepository;
            // CurrentValue is read once here, so option changes made later reach only instances
            // created afterwards.
            Options = identityDeviceOptions.CurrentValue;
            IdentityDeviceLockoutStore = identityDeviceLockoutStore;
        }

        /// <summary>
        /// Only the Guid device key is passed to DeviceManager; userId is not used.
        /// </summary>
        public virtual Task ActivateAsync(Guid userId, Guid deviceId)
        {
            return DeviceManager.ActivateAsync(deviceId);
        }

        public virtual Task DeactivateAsync(Guid userId, Guid deviceId)
        {
            return DeviceManager.DeactivateAsync(deviceId);
        }

        public virtual async Task<BasicDeviceInfo> GetAsync(Guid id)
        {
            var device = await GetDeviceAsync(id).ConfigureAwait(false);
            return ObjectMapper.Map<IdentityDeviceCacheItem, BasicDeviceInfo>(device);
        }

        /// <summary>
        /// Passes activeOnly to the cache lookup. A null from the cache becomes a null result
        /// instead of being mapped.
        /// </summary>
        public virtual async Task<BasicDeviceInfo> FindAsync(Guid id, bool activeOnly = true)
        {
            var device = await FindDeviceAsync(id, activeOnly).ConfigureAwait(false);
            if (device == null)
            {
                return null;
            }
            return ObjectMapper.Map<IdentityDeviceCacheItem, BasicDeviceInfo>(device);
        }

        public virtual async Task<BasicDeviceInfo> FindAsync(Guid userId, string deviceId, bool activeOnly = true)
        {
            var device = await Cache.FindAsync(userId, deviceId, activeOnly).ConfigureAwait(false);
            if (device == null)
            {
                return null;
            }
            return ObjectMapper.Map<IdentityDeviceCacheItem, BasicDeviceInfo>(device);
        }

        protected virtual async Task<IdentityDeviceCacheItem> GetDeviceAsync(Guid id)
        {
            return await Cache.GetAsync(id).ConfigureAwait(false);
        }

        protected virtual async Task<IdentityDeviceCacheItem> FindDeviceAsync(Guid id, bool activeOnly)
        {
            return await Cache.FindAsync(id, activeOnly).ConfigureAwait(false);
        }

        protected virtual async Task<IdentityDeviceCacheItem> FindDeviceAsync(Guid userId, string deviceId, bool activeOnly)
        {
            return await Cache.FindAsync(userId, deviceId, activeOnly).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike FindFromDbAsync, an inactive device raises DeviceIsNotActiveException here rather
        /// than returning null.
        /// </summary>
        protected virtual async Task<IdentityDeviceCacheItem> GetFromDbAsync(Guid id)
        {
            var device = await DeviceManager.GetAsync(id).ConfigureAwait(false);
            if (!device.IsActive)
            {
                throw new DeviceIsNotActiveException(id);
            }
            return ObjectMapper.Map<Device, IdentityDeviceCacheItem>(device);
        }

        /// <summary>
        /// With activeOnly false, the device is mapped whatever its IsActive value. With activeOnly
        /// true, a missing or inactive device gives null.
        /// </summary>
        protected virtual async Task<IdentityDeviceCacheItem> FindFromDbAsync(Guid id, bool activeOnly)
        {
            var device = await DeviceRepository.FindAsync(id).ConfigureAwait(false);
            if (activeOnly)
            {
                if (device is null || !device.IsActive)
                {
                    return null;
                }
            }
            return ObjectMapper.Map<Device, IdentityDeviceCacheItem>(device);
        }

        protected virtual async Task<IdentityDeviceCacheItem> FindFromDbAsync(Guid userId, string deviceId, bool activeOnly)
        {
            var device = await FindEntityFromDbAsync(userId, deviceId, activeOnly).ConfigureAwait(false);
            return ObjectMapper.Map<Device, IdentityDeviceCacheItem>(device);
        }

        /// <summary>
        /// Returns the entity itself, for callers that need the Device rather than a cache item.
        /// </summary>
        protected virtual async Task<Device> FindEntityFromDbAsync(Guid userId, string deviceId, bool activeOnly)
        {
            var device = await DeviceRepository.FindAsync(userId, deviceId).ConfigureAwait(false);
            if (activeOnly)
            {
                if (device is null || !device.IsActive)
                {
                    return null;
                }
            }
            return device;
        }

        public virtual async Task<bool> IsLockedOutAsync(Guid? userId, string deviceId)
        {
            if (userId != null)
            {
                _ = FindAsync(userId.Value, deviceId);
            }
            // When lockout is disabled for this device and user, the device never counts as locked
            // out, whatever end date is stored.
            if (!await IdentityDeviceLockoutStore.GetLockoutEnabledAsync(deviceId, userId).ConfigureAwait(false))
            {
                return false;
            }
            var lockoutTime = await IdentityDeviceLockoutStore.GetLockoutEndDateAsync(deviceId, userId).ConfigureAwait(false);
            // A null end date lifts the comparison to false, so no stored end means not locked.
            // With an end at 10:05 UTC, a check at 10:04 or exactly 10:05 returns true and a check
            // at 10:06 returns false.
            return lockoutTime >= DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Writes nothing and returns false when lockout is disabled. A result of true means the
        /// new end date was stored.
        /// </summary>
        public virtual async Task<bool> SetLockoutEndDateAsync(Guid? userId, string deviceId, DateTimeOffset? lockoutEnd)
        {
            if (!await IdentityDeviceLockoutStore.GetLockoutEnabledAsync(deviceId, userId).ConfigureAwait(false))
            {
                return false;
            }
            await IdentityDeviceLockoutStore.SetLockoutEndDateAsync(deviceId, userId, lockoutEnd).ConfigureAwait(false);
            return true;
        }

        public virtual async Task AccessFailedAsync(Guid? userId, string deviceId)
        {
            // The lockout-enabled flag is not checked here; it only takes effect when
            // IsLockedOutAsync reads the result.
            var count = await IdentityDeviceLockoutStore.IncrementAccessFailedCountAsync(deviceId, userId).ConfigureAwait(false);
            // With MaxFailedAccessAttempts of 3, the first and second failures return here. The
            // third sets the lockout end to now plus DefaultLockoutTimeSpan.
            if (count < Options.Lockout.MaxFailedAccessAttempts)
            {
                return;
            }

            await IdentityDeviceLockoutStore.SetLockoutEndDateAsync(deviceId, userId, DateTimeOffset.UtcNow.Add(Options.Lockout.DefaultLockoutTimeSpan)).ConfigureAwait(false);
            // Clearing the counter after locking makes the next failure start a new count, so a
            // further lockout needs another full run of failures.
            await IdentityDeviceLockoutStore.ResetAccessFailedCountAsync(deviceId, userId).ConfigureAwait(false);
        }
    }
}
