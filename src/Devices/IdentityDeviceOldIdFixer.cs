/*
 * Queues IdentityDeviceOldIdFixJob for a device that carries an OldId extra property, so the
 * rewrite of stored device identifiers happens in the background. ReplaceServices makes this class
 * the registered IIdentityDeviceOldIdFixer.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Services;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    [Dependency(ReplaceServices = true)]
    public class IdentityDeviceOldIdFixer : DomainService, IIdentityDeviceOldIdFixer, ITransientDependency
    {
        private readonly IBackgroundJobManager _backgroundJobManager;

        public IdentityDeviceOldIdFixer(IBackgroundJobManager backgroundJobManager)
        {
            _backgroundJobManager = backgroundJobManager;
        }

        public virtual async Task FixAsync(DeviceInfo device)
        {
            // Only the presence of the key is checked here. A blank OldId is still queued, and the
            // job then returns without changes.
            if (!device.ExtraProperties.ContainsKey("OldId"))
            {
                Logger.LogWarning("called fixer without OldId device: {@device}", device);
                return;
            }
            var jobId = await _backgroundJobManager
                .EnqueueAsync(new IdentityDeviceOldIdFixJobArgs { Device = device }, BackgroundJobPriority.Normal)
                .ConfigureAwait(false);
            Logger.LogDebug("Enqueue IdentityDeviceOldIdFixJob jobId: {jobId} device: {@device}", jobId, device);
        }
    }
}
