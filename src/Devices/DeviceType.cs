namespace Ixtetor.Galralin.IdentityDevice.Devices;

public enum DeviceType
{
    /// <summary>
    /// Unknown is zero, so a device type that was never set reads as Unknown.
    /// </summary>
    Unknown = 0,
    Android,
    Ios,
    Web
}
