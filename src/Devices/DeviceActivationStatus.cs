namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// Pending is zero, so an activation whose status was never set reads as Pending.
/// </summary>
public enum DeviceActivationStatus
{
    Pending = 0,
    Accepted,
    Rejected
}
