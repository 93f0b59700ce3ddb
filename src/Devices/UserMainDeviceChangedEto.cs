using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// Carries both the new main device and the one it replaced.
/// </summary>
public class UserMainDeviceChangedEto
{
    public Guid UserId { get; set; }
    public Guid? TenantId { get; set; }
    public DeviceEto Device { get; set; }
    public DeviceEto OldDevice { get; set; }
}
