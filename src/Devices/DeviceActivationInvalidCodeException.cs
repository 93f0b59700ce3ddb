namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivationInvalidCodeException : BusinessException
{
    /// <summary>
    /// Fixed message; the rejected code itself is not included in it.
    /// </summary>
    public DeviceActivationInvalidCodeException()
        : base("IdentityDevice:DeviceActivationInvalidCode", "The activation code is not valid.")
    {
    }
}
