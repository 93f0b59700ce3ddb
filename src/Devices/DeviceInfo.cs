using System.Collections.Generic;
using Ixtetor.Galralin.Data;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// A device as the client describes it; Id is the client-supplied device id.
/// </summary>
public class DeviceInfo : IDeviceInfo, IHasExtraProperties
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Os { get; set; }
    public string Model { get; set; }
    public DeviceType Type { get; set; }
    public string OtherInfo { get; set; }
    public string ApnToken { get; set; }
    public Dictionary<string, object> ExtraProperties { get; set; } = new();
}
