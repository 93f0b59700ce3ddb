using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceIsNotActiveException : BusinessException
{
    /// <summary>
    /// The id in the message is the device row Guid.
    /// </summary>
    public DeviceIsNotActiveException(Guid id)
        : base("IdentityDevice:DeviceIsNotActive", $"Device {id} is not active.")
    {
    }
}
