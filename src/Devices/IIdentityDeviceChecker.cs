using System;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public interface IIdentityDeviceChecker
{
    /// <summary>
    /// updateLastAccess defaults to true unless the caller passes false.
    /// </summary>
    Task<DeviceGrantResult> IsGrantedAsync(Guid userId, string deviceId, bool updateLastAccess = true);
}
