/*
 * Carries the DeviceInfo whose OldId property IdentityDeviceOldIdFixJob resolves.
 */
namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class IdentityDeviceOldIdFixJobArgs
    {
        public DeviceInfo Device { get; set; }
    }
}
