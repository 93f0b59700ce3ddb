/*
 * Cache entry that ties a user to a device, keyed as the user's Guid text, a slash, then the
 * device id.
 */
using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    [Serializable]
    public class DeviceActivationCacheItem
    {
        public Guid UserId { get; set; }
        public string DeviceId { get; set; }
        
        public static string GetCacheKey(Guid userId, IDeviceInfo device)
        {
            return $"{userId}/{device.Id}";
        }
    }
}
