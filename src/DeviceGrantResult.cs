using System;

namespace Ixtetor.Galralin.IdentityDevice;

/// <summary>
/// The outcome of a grant check: not required, failed for a reason, or the device's active state.
/// </summary>
public class DeviceGrantResult
{
    public bool IsRequired { get; private init; } = true;
    public DeviceGrantFailure? Failure { get; private init; }
    public bool IsDeviceActive { get; private init; }
    public Guid? DeviceId { get; private init; }

    public bool IsGranted => !IsRequired || IsDeviceActive;

    public static DeviceGrantResult NotRequired() => new() { IsRequired = false };

    public static DeviceGrantResult Failed(DeviceGrantFailure failure) => new() { Failure = failure };

    public static DeviceGrantResult IsActive(bool isActive, Guid deviceId) => new() { IsDeviceActive = isActive, DeviceId = deviceId };
}
