using System;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public interface IIdentityDeviceManager
{
    Task ActivateAsync(Guid userId, Guid deviceId);

    Task DeactivateAsync(Guid userId, Guid deviceId);

    Task<BasicDeviceInfo> GetAsync(Guid id);

    /// <summary>
    /// activeOnly defaults to true, so an inactive device is only found when asked for.
    /// </summary>
    Task<BasicDeviceInfo> FindAsync(Guid id, bool activeOnly = true);

    Task<BasicDeviceInfo> FindAsync(Guid userId, string deviceId, bool activeOnly = true);

    /// <summary>
    /// The lockout methods take a nullable userId, unlike activation and lookup.
    /// </summary>
    Task<bool> IsLockedOutAsync(Guid? userId, string deviceId);

    Task<bool> SetLockoutEndDateAsync(Guid? userId, string deviceId, DateTimeOffset? lockoutEnd);

    Task AccessFailedAsync(Guid? userId, string deviceId);
}
