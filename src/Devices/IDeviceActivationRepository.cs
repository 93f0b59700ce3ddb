/*
 * Declares the data-access contract for DeviceActivation records on top of the generic Guid-keyed
 * repository. It offers lookups by user and device identifier, by RefId, or by device identifier
 * across users, plus filtered, sorted and paged listing with a matching count. The device
 * identifier here is a string, separate from the Guid entity key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public interface IDeviceActivationRepository : IRepository<DeviceActivation, Guid>
    {
        /// <summary>
        /// Looks up the single activation for one user and one device identifier. includeDetails
        /// defaults to true, so related data is requested unless a caller opts out.
        /// </summary>
        Task<DeviceActivation> FindAsync(
            Guid userId,
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default);

        Task<DeviceActivation> FindByRefIdAsync(
            string refId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default);

        Task<DeviceActivation> GetAsync(
            Guid userId,
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns every activation that shares one device identifier, which can span several
        /// users.
        /// </summary>
        Task<List<DeviceActivation>> GetByDeviceIdAsync(
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// With the defaults maxResultCount int.MaxValue and skipCount 0, the whole filtered set
        /// comes back in one list. A caller paging by 20 passes skipCount 40 to get the third page.
        /// </summary>
        Task<List<DeviceActivation>> GetListAsync(
            string filterText = null,
            Guid? userId = null, string deviceId = null,
            string deviceName = null, string deviceOs = null, string deviceModel = null,
            DeviceType? deviceType = null,
            string refId = null,
            DeviceActivationStatus? status = null,
            DateTime? fromDate = null, DateTime? toDate = null,
            string sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same filters as GetListAsync but no sorting or paging, so a page and its total
        /// can be computed from one filter set.
        /// </summary>
        Task<long> GetCountAsync(
            string filterText = null,
            Guid? userId = null, string deviceId = null,
            string deviceName = null, string deviceOs = null, string deviceModel = null,
            DeviceType? deviceType = null,
            string refId = null,
            DeviceActivationStatus? status = null,
            DateTime? fromDate = null, DateTime? toDate = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// exceptIds leaves the given activation ids out of the result.
        /// </summary>
        Task<List<DeviceActivation>> GetListByUserAsync(
            Guid userId,
            IEnumerable<Guid> exceptIds = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default);

        Task<List<DeviceActivation>> GetListByUsersAsync(
            IEnumerable<Guid> userIds,
            CancellationToken cancellationToken = default);
    }
}
