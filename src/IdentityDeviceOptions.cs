namespace Ixtetor.Galralin.IdentityDevice;

/// <summary>
/// Bound from the "Identity:Device" configuration section; the defaults are those of the
/// IdentityDevice setting definitions.
/// </summary>
public class IdentityDeviceOptions
{
    public bool Required { get; set; } = true;
    public IdentityDeviceActivationOptions Activation { get; set; } = new();
    public IdentityDeviceMainDeviceOptions MainDevice { get; set; } = new();
    public IdentityDeviceLockoutOptions Lockout { get; set; } = new();
}
