/*
 * Handles the distributed event that lists APN tokens to remove and hands them to the repository
 * for deletion inside a unit of work.
 */
using AutoMapper;
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public class DeviceTokensShouldDeleteHandler :
        IDistributedEventHandler<DeviceTokensShouldDeleteEto>,
        ITransientDependency
    {
        private readonly IDeviceRepository deviceRepository;

        public DeviceTokensShouldDeleteHandler(IDeviceRepository deviceRepository)
        {
            this.deviceRepository = deviceRepository;
        }

        [UnitOfWork]
        public virtual async Task HandleEventAsync(DeviceTokensShouldDeleteEto eventData)
        {
            // ToList materializes the token sequence once before the repository call; an empty
            // list is passed through as is.
            await deviceRepository.DeleteApnTokensAsync(eventData.Tokens.ToList()).ConfigureAwait(false);
        }
    }
}
