using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivationMaxCountReachedException : BusinessException
{
    /// <summary>
    /// Message shows the user's current device count beside the allowed maximum.
    /// </summary>
    public DeviceActivationMaxCountReachedException(Guid userId, int count, int maxCount)
        : base("IdentityDevice:DeviceActivationMaxCountReached", $"User {userId} has {count} devices, the maximum is {maxCount}.")
    {
    }
}
