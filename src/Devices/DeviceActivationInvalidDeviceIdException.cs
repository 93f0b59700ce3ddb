namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivationInvalidDeviceIdException : BusinessException
{
    /// <summary>
    /// Fixed message; neither device id is included in it.
    /// </summary>
    public DeviceActivationInvalidDeviceIdException()
        : base("IdentityDevice:DeviceActivationInvalidDeviceId", "The device id is not the one of the activation.")
    {
    }
}
