using System;
using System.Collections.Generic;

namespace Ixtetor.Galralin.IdentityDevice;

public class IdentityDeviceActivationOptions
{
    public bool Enabled { get; set; } = true;
    public bool DefaultActive { get; set; }
    public bool CanDeactivateOthers { get; set; }
    public bool CountingNotActive { get; set; }
    /// <summary>
    /// Requests are cached for 2 minutes by default, less than the 5-minute activation Lifespan.
    /// </summary>
    public TimeSpan RequestCacheLifespan { get; set; } = TimeSpan.FromMinutes(2);
    public TimeSpan Lifespan { get; set; } = TimeSpan.FromMinutes(5);
    public string CodeTemplate { get; set; } = "DeviceActivationCode";

    /// <summary>
    /// A fixed code by phone number; null unless configured.
    /// </summary>
    public Dictionary<string, string> StaticOtp { get; set; }
}
