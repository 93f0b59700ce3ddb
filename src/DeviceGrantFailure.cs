namespace Ixtetor.Galralin.IdentityDevice;

/// <summary>
/// Why a device grant was refused; NotFound is its only member.
/// </summary>
public enum DeviceGrantFailure
{
    NotFound
}
