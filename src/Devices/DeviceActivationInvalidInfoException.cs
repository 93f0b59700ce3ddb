namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivationInvalidInfoException : BusinessException
{
    /// <summary>
    /// Fixed message; it does not say which device field was wrong.
    /// </summary>
    public DeviceActivationInvalidInfoException()
        : base("IdentityDevice:DeviceActivationInvalidInfo", "The device information of the activation is not valid.")
    {
    }
}
