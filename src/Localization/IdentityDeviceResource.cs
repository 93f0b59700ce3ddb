namespace Ixtetor.Galralin.IdentityDevice.Localization;

/// <summary>
/// An empty type whose only role is to name the localization resource.
/// </summary>
public class IdentityDeviceResource
{
}
