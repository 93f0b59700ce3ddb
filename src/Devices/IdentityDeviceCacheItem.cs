/*
 * Carries the device fields held in the distributed cache and builds the string key used for
 * lookups by user and device id.
 */
using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    [Serializable]
    public class IdentityDeviceCacheItem
    {
       
        public virtual Guid Id { get; set; }
        public virtual Guid? TenantId { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual string DeviceId { get;  set; }
        public virtual string Name { get;  set; }
        public virtual string Os { get;  set; }
        public virtual string Model { get;  set; }
        public virtual DeviceType Type { get;  set; }
        public virtual bool IsActive { get;  set; }
        public virtual string ApnToken { get;  set; }
        public virtual string OtherInfo { get;  set; }
        public virtual DateTime? LastAccessTime { get;  set; }
        public virtual bool IsMain { get;  set; }
        public virtual DateTime CreationTime { get;  set; }

    
        /// <summary>
        /// The device id is inserted unchanged, so a null deviceId gives "device-{userId}-" and
        /// keys are case-sensitive.
        /// </summary>
        public static string GetCacheKey(Guid userId,string deviceId)
        {
            return $"device-{userId}-{deviceId}";
        }
    }
}
