using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// The message names both the user and the device of the pending activation.
/// </summary>
public class DeviceActivationAlreadyInProcessingException : BusinessException
{
    public DeviceActivationAlreadyInProcessingException(Guid userId, string deviceId)
        : base("IdentityDevice:DeviceActivationAlreadyInProcessing", $"An activation of device {deviceId} for user {userId} is already in processing.")
    {
    }
}
