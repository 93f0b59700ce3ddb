using System;

namespace Ixtetor.Galralin.IdentityDevice;

public class IdentityDeviceLockoutOptions
{
    /// <summary>
    /// Defaults: five failed attempts allowed, and a five-minute lockout span.
    /// </summary>
    public int MaxFailedAccessAttempts { get; set; } = 5;
    public TimeSpan DefaultLockoutTimeSpan { get; set; } = TimeSpan.FromMinutes(5);
}
