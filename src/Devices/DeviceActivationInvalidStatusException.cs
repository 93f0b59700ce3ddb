namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivationInvalidStatusException : BusinessException
{
    /// <summary>
    /// Carries the current status and the requested one, both shown in the message.
    /// </summary>
    public DeviceActivationInvalidStatusException(DeviceActivationStatus status, DeviceActivationStatus targetStatus)
        : base("IdentityDevice:DeviceActivationInvalidStatus", $"Device activation is {status} and can not become {targetStatus}.")
    {
    }
}
