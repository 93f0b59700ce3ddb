namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivationDisabledException : BusinessException
{
    /// <summary>
    /// Takes no arguments; the message is always the same fixed text.
    /// </summary>
    public DeviceActivationDisabledException()
        : base("IdentityDevice:DeviceActivationDisabled", "Device activation is disabled.")
    {
    }
}
