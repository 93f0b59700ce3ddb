/*
 * Background job that rewrites Device records still carrying a device's old identifier. It reads
 * OldId from the extra properties of the job's DeviceInfo, then loads every Device with that
 * identifier inside its own service scope and unit of work. It sets their DeviceId to the device's
 * current Id.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class IdentityDeviceOldIdFixJob : AsyncBackgroundJob<IdentityDeviceOldIdFixJobArgs>, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public IdentityDeviceOldIdFixJob(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public override async Task ExecuteAsync(IdentityDeviceOldIdFixJobArgs args)
        {
            if (args.Device == null)
            {
                return;
            }
            var oldId = args.Device.GetProperty("OldId") as string;
            if (string.IsNullOrWhiteSpace(oldId))
            {
                return;
            }

            // A new scope supplies the repository and the unit-of-work manager, because the job
            // runs outside any caller's scope.
            using var scope = _serviceProvider.CreateScope();
            var deviceRepository = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
            var unitOfWorkManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
            using var uow = unitOfWorkManager.Begin(requiresNew: false);

            var devices = await deviceRepository.GetByDeviceIdAsync(oldId, includeDetails: false).ConfigureAwait(false);
            foreach (var device in devices)
            {
                // Rows come from a lookup by the old id, so this check skips the write when the
                // old id already equals the new one.
                if (device.DeviceId != args.Device.Id)
                {
                    device.DeviceId = args.Device.Id;
                    await deviceRepository.UpdateAsync(device, autoSave: false).ConfigureAwait(false);
                }
            }
            // Updates use autoSave false, so they are saved together when the unit of work
            // completes here.
            await uow.CompleteAsync().ConfigureAwait(false);
        }
    }
}
