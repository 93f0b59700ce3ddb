using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices

{
    [Serializable]
    public class IdentityDeviceLockoutCacheItem
    {
        /// <summary>
        /// The device id and the user id form the key, so each device and user pair has its own
        /// lockout state.
        /// </summary>
        public static string GetCacheKey(string deviceId, Guid? userId)
        {
            return $"device-lockout-{deviceId.ToMd5()}-{userId}";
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
