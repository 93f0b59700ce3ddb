/*
 * Declares data access for Device records keyed by Guid: lookups by user plus string device
 * identifier, filtered listing and counting, per-user and multi-user lists, activation switches
 * and APN token removal. IdentityDeviceManager reads devices through FindAsync, and
 * IdentityDeviceOldIdFixJob uses GetByDeviceIdAsync and UpdateAsync to rewrite device identifiers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    public interface IDeviceRepository : IRepository<Device, Guid>
    {
        Task<Device> GetAsync(
            Guid userId,
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Callers in this code check the result for null, so an absent device comes back as null
        /// rather than as an error. isActive, when given, narrows the match.
        /// </summary>
        Task<Device> FindAsync(
            Guid userId,
            string deviceId,
            bool? isActive = null,
            bool includeDetails = true,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// IdentityDeviceOldIdFixJob calls this with the old identifier and includeDetails false,
        /// because it only rewrites DeviceId.
        /// </summary>
        Task<List<Device>> GetByDeviceIdAsync(
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The defaults return all matches unpaged. GetCountAsync below accepts the same filters to
        /// give a total.
        /// </summary>
        Task<List<Device>> GetListAsync(
            string filterText = null,
            Guid? userId = null,
            string deviceId = null,
            string name = null, string os = null, string model = null,
            DeviceType? type = null,
            bool? isActive = null,
            DateTime? fromDate = null, DateTime? toDate = null,
            string sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default);

        Task<long> GetCountAsync(
            string filterText = null,
            Guid? userId = null,
            string deviceId = null,
            string name = null, string os = null, string model = null,
            DeviceType? type = null,
            bool? isActive = null,
            DateTime? fromDate = null, DateTime? toDate = null,
            CancellationToken cancellationToken = default);

        Task<List<Device>> GetListByUserAsync(
            Guid userId,
            bool? isActive = null,
            IEnumerable<Guid> exceptIds = null,
            string sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default);

        Task<List<Device>> GetListByUsersAsync(
            IEnumerable<Guid> userIds,
            bool? isActive = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Two overloads set the active flag and both return the Device. This one finds the device
        /// by user and string identifier; the next finds it by its Guid key.
        /// </summary>
        Task<Device> ActivateAsync(
            Guid userId,
            string deviceId,
            bool active,
            CancellationToken cancellationToken = default);

        Task<Device> ActivateAsync(
            Guid id,
            bool active,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes a batch of APN tokens and returns an int from the removal.
        /// </summary>
        Task<int> DeleteApnTokensAsync(
            IEnumerable<string> tokens,
            CancellationToken cancellationToken = default);
    }
}
