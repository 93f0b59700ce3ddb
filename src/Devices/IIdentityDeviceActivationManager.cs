using System;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public interface IIdentityDeviceActivationManager
{
    Task<DeviceActivationInfo> RegisterAsync(Guid userId, DeviceInfo device);

    Task<BasicDeviceInfo> AcceptAsync(Guid userId, string deviceId, string code, bool deactivateOthers = false);

    /// <summary>
    /// Looks the activation up by RefId; deviceId may be left null.
    /// </summary>
    Task<BasicDeviceInfo> AcceptByRefIdAsync(string refId, string code, string? deviceId = null, bool deactivateOthers = false);

    Task RejectAsync(Guid userId, string deviceId);
}
