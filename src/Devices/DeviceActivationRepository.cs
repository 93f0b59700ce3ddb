using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

/// <summary>
/// Activation rows in the framework's in-memory store.
/// </summary>
public class DeviceActivationRepository : InMemoryRepository<DeviceActivation, Guid>, IDeviceActivationRepository, ITransientDependency
{
    public DeviceActivationRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    /// <summary>
    /// The newest activation of the user and device.
    /// </summary>
    public virtual Task<DeviceActivation> FindAsync(Guid userId, string deviceId, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        // A user and device may have several activations, so the newest by CreationTime wins; null
        // when there is none.
        return Task.FromResult(GetQueryable()
            .Where(x => x.UserId == userId && x.DeviceId == deviceId)
            .OrderByDescending(x => x.CreationTime)
            .FirstOrDefault());
    }

    public virtual Task<DeviceActivation> FindByRefIdAsync(string refId, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        // Exact match, so a null refId finds an activation whose RefId is null; null when nothing
        // matches.
        return Task.FromResult(GetQueryable().FirstOrDefault(x => x.RefId == refId));
    }

    public virtual async Task<DeviceActivation> GetAsync(Guid userId, string deviceId, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        // The not-found error carries only deviceId, not the user id.
        return await FindAsync(userId, deviceId, includeDetails, cancellationToken).ConfigureAwait(false)
               ?? throw new EntityNotFoundException(typeof(DeviceActivation), deviceId);
    }

    public virtual Task<List<DeviceActivation>> GetByDeviceIdAsync(string deviceId, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetQueryable().Where(x => x.DeviceId == deviceId).ToList());
    }

    /// <summary>
    /// The defaults pass int.MaxValue and 0 to ToPagedList along with the caller's sorting.
    /// </summary>
    public virtual Task<List<DeviceActivation>> GetListAsync(
        string filterText = null, Guid? userId = null, string deviceId = null,
        string deviceName = null, string deviceOs = null, string deviceModel = null, DeviceType? deviceType = null,
        string refId = null, DeviceActivationStatus? status = null, DateTime? fromDate = null, DateTime? toDate = null,
        string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(GetQueryable(), filterText, userId, deviceId, deviceName, deviceOs, deviceModel, deviceType, refId, status, fromDate, toDate);
        return Task.FromResult(query.ToPagedList(sorting, maxResultCount, skipCount));
    }

    public virtual Task<long> GetCountAsync(
        string filterText = null, Guid? userId = null, string deviceId = null,
        string deviceName = null, string deviceOs = null, string deviceModel = null, DeviceType? deviceType = null,
        string refId = null, DeviceActivationStatus? status = null, DateTime? fromDate = null, DateTime? toDate = null,
        CancellationToken cancellationToken = default)
    {
        // Same filter as GetListAsync, so the count agrees with the rows that list pages through.
        var query = ApplyFilter(GetQueryable(), filterText, userId, deviceId, deviceName, deviceOs, deviceModel, deviceType, refId, status, fromDate, toDate);
        return Task.FromResult(query.LongCount());
    }

    public virtual Task<List<DeviceActivation>> GetListByUserAsync(
        Guid userId, IEnumerable<Guid> exceptIds = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // A null exceptIds excludes nothing; otherwise the listed activation ids are left out.
        var query = GetQueryable()
            .Where(x => x.UserId == userId)
            .WhereIf(exceptIds != null, x => !exceptIds.Contains(x.Id));
        return Task.FromResult(query.ToPagedList(null, maxResultCount, skipCount));
    }

    public virtual Task<List<DeviceActivation>> GetListByUsersAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken = default)
    {
        // userIds is enumerated again for each row, so pass a list or set rather than a lazy
        // query; null throws.
        return Task.FromResult(GetQueryable().Where(x => userIds.Contains(x.UserId)).ToList());
    }

    /// <summary>
    /// Null or blank arguments skip their filter. Text filters are case-sensitive substring
    /// matches; deviceId and refId must match exactly. Both date bounds are inclusive.
    /// </summary>
    protected virtual IQueryable<DeviceActivation> ApplyFilter(
        IQueryable<DeviceActivation> query, string filterText, Guid? userId, string deviceId,
        string deviceName, string deviceOs, string deviceModel, DeviceType? deviceType,
        string refId, DeviceActivationStatus? status, DateTime? fromDate, DateTime? toDate)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x =>
                (x.DeviceId != null && x.DeviceId.Contains(filterText)) || (x.DeviceName != null && x.DeviceName.Contains(filterText)) ||
                (x.DeviceOs != null && x.DeviceOs.Contains(filterText)) || (x.DeviceModel != null && x.DeviceModel.Contains(filterText)) ||
                (x.DeviceOtherInfo != null && x.DeviceOtherInfo.Contains(filterText)) || (x.RefId != null && x.RefId.Contains(filterText)))
            .WhereIf(userId.HasValue, x => x.UserId == userId)
            .WhereIf(!string.IsNullOrWhiteSpace(deviceId), x => x.DeviceId == deviceId)
            .WhereIf(!string.IsNullOrWhiteSpace(deviceName), x => x.DeviceName != null && x.DeviceName.Contains(deviceName))
            .WhereIf(!string.IsNullOrWhiteSpace(deviceOs), x => x.DeviceOs != null && x.DeviceOs.Contains(deviceOs))
            .WhereIf(!string.IsNullOrWhiteSpace(deviceModel), x => x.DeviceModel != null && x.DeviceModel.Contains(deviceModel))
            .WhereIf(deviceType.HasValue, x => x.DeviceType == deviceType)
            .WhereIf(!string.IsNullOrWhiteSpace(refId), x => x.RefId == refId)
            .WhereIf(status.HasValue, x => x.Status == status)
            .WhereIf(fromDate.HasValue, x => x.CreationTime >= fromDate)
            .WhereIf(toDate.HasValue, x => x.CreationTime <= toDate);
    }
}
