using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// A device as published on the distributed event bus.
/// </summary>
public class DeviceEto
{
    /// <summary>
    /// Id is the row Guid; DeviceId is the device's own string identifier.
    /// </summary>
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public Guid UserId { get; set; }
    public string DeviceId { get; set; }
    public string Name { get; set; }
    public string Os { get; set; }
    public string Model { get; set; }
    public DeviceType Type { get; set; }
    public bool IsActive { get; set; }
    public string ApnToken { get; set; }
    public string OtherInfo { get; set; }
    public DateTime? LastAccessTime { get; set; }
    /// <summary>
    /// Marks the user's main device; UserMainDeviceChangedEto carries the new and old one.
    /// </summary>
    public bool IsMain { get; set; }
}
