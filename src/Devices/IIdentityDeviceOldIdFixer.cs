using System.Threading.Tasks;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public interface IIdentityDeviceOldIdFixer
{
    /// <summary>
    /// Takes the same DeviceInfo type that registration receives.
    /// </summary>
    Task FixAsync(DeviceInfo device);
}
