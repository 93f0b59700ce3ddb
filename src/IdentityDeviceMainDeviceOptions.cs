using System;
using System.Collections.Generic;

namespace Ixtetor.Galralin.IdentityDevice;

public class IdentityDeviceMainDeviceOptions
{
    public TimeSpan Lifespan { get; set; } = TimeSpan.FromMinutes(5);
    public string CodeTemplate { get; set; } = "DeviceMainChange";

    /// <summary>
    /// A fixed code by phone number; null unless configured.
    /// </summary>
    public Dictionary<string, string> StaticOtp { get; set; }
}
