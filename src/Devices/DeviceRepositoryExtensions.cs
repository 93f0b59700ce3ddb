/*
 * Adds a repository shorthand that loads the devices of several users, passing true as the active
 * filter so only active devices are requested.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public static class DeviceRepositoryExtensions
    {
        public static Task<List<Device>> GetListActiveByUsersAsync(this IDeviceRepository repository, IEnumerable<Guid> userIds, CancellationToken cancellationToken = default)
        {
            return repository.GetListByUsersAsync(userIds, true, cancellationToken);
        }
    }
}
