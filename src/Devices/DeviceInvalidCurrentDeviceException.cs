using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceInvalidCurrentDeviceException : BusinessException
{
    /// <summary>
    /// The id in the message is the device row Guid.
    /// </summary>
    public DeviceInvalidCurrentDeviceException(Guid id)
        : base("IdentityDevice:DeviceInvalidCurrentDevice", $"Device {id} is not the current device.")
    {
    }
}
