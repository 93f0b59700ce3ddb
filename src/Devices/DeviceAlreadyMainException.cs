using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceAlreadyMainException : BusinessException
{
    /// <summary>
    /// The id in the message is the device row Guid.
    /// </summary>
    public DeviceAlreadyMainException(Guid id)
        : base("IdentityDevice:DeviceAlreadyMain", $"Device {id} is already the main device.")
    {
    }
}
