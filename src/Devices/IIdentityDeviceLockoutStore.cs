/*
 * Declares per-device lockout state: a failed-access counter, an enabled flag and a lockout end
 * time. Each is addressed by device identifier and an optional user id, so a device can be tracked
 * with or without a user.
 */
using System;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public interface IIdentityDeviceLockoutStore
    {
        Task<DateTimeOffset?> GetLockoutEndDateAsync(string deviceId, Guid? userId);

        Task SetLockoutEndDateAsync(string deviceId, Guid? userId, DateTimeOffset? lockoutEnd);

        /// <summary>
        /// Returns the counter value after the increment.
        /// </summary>
        Task<int> IncrementAccessFailedCountAsync(string deviceId, Guid? userId);

        Task ResetAccessFailedCountAsync(string deviceId, Guid? userId);

        Task<int> GetAccessFailedCountAsync(string deviceId, Guid? userId);

        Task<bool> GetLockoutEnabledAsync(string deviceId, Guid? userId);

        Task SetLockoutEnabledAsync(string deviceId, Guid? userId, bool enabled);
    }
}
