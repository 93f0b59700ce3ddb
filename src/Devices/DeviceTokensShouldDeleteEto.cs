using System.Collections.Generic;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// APN tokens that are no longer valid and are cleared from every device.
/// </summary>
public class DeviceTokensShouldDeleteEto
{
    public List<string> Tokens { get; set; }
}
