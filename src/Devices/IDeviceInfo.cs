namespace Ixtetor.Galralin.IdentityDevice.Devices;

public interface IDeviceInfo
{
    /// <summary>
    /// A string here, unlike the Guid Id of a stored device.
    /// </summary>
    string Id { get; }
}
