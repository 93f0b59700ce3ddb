namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class DeviceActivationMaxPairedUserCountReachedException : BusinessException
{
    /// <summary>
    /// Counts users per device, the reverse of the per-user device limit.
    /// </summary>
    public DeviceActivationMaxPairedUserCountReachedException(string deviceId, int count, int maxCount)
        : base("IdentityDevice:DeviceActivationMaxPairedUserCountReached", $"Device {deviceId} is paired with {count} users, the maximum is {maxCount}.")
    {
    }
}
