/*
 * Decides whether a user's device is granted access, optionally stamping its last access time. It
 * reads the device straight from the repository rather than from the cache.
 */
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Timing;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class IdentityDeviceChecker : IIdentityDeviceChecker, ITransientDependency
    {
         
        protected DeviceManager DeviceManager { get; }
        protected IDeviceRepository DeviceRepository { get; }
       

        protected IClock Clock { get; }
        protected IdentityDeviceOptions Options { get; }

        public IdentityDeviceChecker(DeviceManager deviceManager,
            IDeviceRepository deviceRepository,
            IClock clock,
            IOptionsMonitor<IdentityDeviceOptions> identityDeviceOptions)
        {
           
            DeviceManager = deviceManager;
            DeviceRepository = deviceRepository;
            Clock = clock;
            // The options are read once here, so later changes reach only newly built instances.
            Options = identityDeviceOptions.CurrentValue;
        }
        /// <summary>
        /// With Required off, it returns NotRequired without touching the repository. An unknown
        /// device fails as NotFound, and with updateLastAccess set, the device is saved before its
        /// active flag and id are returned.
        /// </summary>
        public async Task<DeviceGrantResult> IsGrantedAsync(Guid userId, string deviceId, bool updateLastAccess = true)
        {
            if (!Options.Required)
            {
                return DeviceGrantResult.NotRequired();
            }
            var device = await DeviceRepository.FindAsync(userId, deviceId).ConfigureAwait(false);
            if (device == null)
            {
                return DeviceGrantResult.Failed(DeviceGrantFailure.NotFound);
            }
            if (updateLastAccess)
            {
                device.LastAccessTime = Clock.Now;
                await DeviceRepository.UpdateAsync(device).ConfigureAwait(false);
            }
            return DeviceGrantResult.IsActive(device.IsActive, device.Id);
        }

    }
}
