using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices

{
    [Serializable]
    public class IdentityDeviceLockoutCacheItem
    {
        /// <summary>
        /// Only the device id forms the key, so lockout state is shared across all users of the
        /// same device. userId is ignored.
        /// </summary>
        public static string GetCacheKey(string deviceId, Guid? userId)
        {
            return $"device-lockout-{deviceId.ToMd5()}";
        }

        public virtual DateTimeOffset? LockoutEnd { get; set; }

        public virtual int AccessFailedCount { get; set; }

        public virtual bool IsLockedOut { get; set; }

        public virtual bool LockoutEnabled { get; set; } = true;

        /// <summary>
        /// The default uses local time, not the injected clock.
        /// </summary>
        public virtual DateTime CreationTime { get; set; } = DateTime.Now;

        public virtual string DeviceId { get; set; }
        public virtual Guid? UserId { get; set; }
    }
}
