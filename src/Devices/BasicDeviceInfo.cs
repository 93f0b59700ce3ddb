using System;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// Device summary the managers return: Id is the row Guid, DeviceId the device's own string.
/// </summary>
public class BasicDeviceInfo
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string DeviceId { get; set; }
    public string Name { get; set; }
    public string Os { get; set; }
    public string Model { get; set; }
    public DeviceType Type { get; set; }
    public bool IsActive { get; set; }
    public bool IsMain { get; set; }
}
