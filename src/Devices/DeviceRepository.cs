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
/// Device rows in the framework's in-memory store.
/// </summary>
public class DeviceRepository : InMemoryRepository<Device, Guid>, IDeviceRepository, ITransientDependency
{
    public DeviceRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual async Task<Device> GetAsync(Guid userId, string deviceId, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        // Passes isActive as null, so an inactive device is found too; the not-found error carries
        // only deviceId.
        return await FindAsync(userId, deviceId, null, includeDetails, cancellationToken).ConfigureAwait(false)
               ?? throw new EntityNotFoundException(typeof(Device), deviceId);
    }

    public virtual Task<Device> FindAsync(Guid userId, string deviceId, bool? isActive = null, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        // Unlike the activation lookup there is no ordering: with several rows for the pair, the
        // first stored match is returned.
        return Task.FromResult(GetQueryable()
            .Where(x => x.UserId == userId && x.DeviceId == deviceId)
            .FirstOrDefault(x => isActive == null || x.IsActive == isActive));
    }

    public virtual Task<List<Device>> GetByDeviceIdAsync(string deviceId, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetQueryable().Where(x => x.DeviceId == deviceId).ToList());
    }

    public virtual Task<List<Device>> GetListAsync(
        string filterText = null, Guid? userId = null, string deviceId = null,
        string name = null, string os = null, string model = null, DeviceType? type = null, bool? isActive = null,
        DateTime? fromDate = null, DateTime? toDate = null, string sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(GetQueryable(), filterText, userId, deviceId, name, os, model, type, isActive, fromDate, toDate);
        return Task.FromResult(query.ToPagedList(sorting, maxResultCount, skipCount));
    }

    public virtual Task<long> GetCountAsync(
        string filterText = null, Guid? userId = null, string deviceId = null,
        string name = null, string os = null, string model = null, DeviceType? type = null, bool? isActive = null,
        DateTime? fromDate = null, DateTime? toDate = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(GetQueryable(), filterText, userId, deviceId, name, os, model, type, isActive, fromDate, toDate);
        return Task.FromResult(query.LongCount());
    }

    public virtual Task<List<Device>> GetListByUserAsync(
        Guid userId, bool? isActive = null, IEnumerable<Guid> exceptIds = null, string sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        // A null isActive keeps both states; a null exceptIds excludes nothing.
        var query = GetQueryable()
            .Where(x => x.UserId == userId)
            .WhereIf(isActive.HasValue, x => x.IsActive == isActive)
            .WhereIf(exceptIds != null, x => !exceptIds.Contains(x.Id));
        return Task.FromResult(query.ToPagedList(sorting, maxResultCount, skipCount));
    }

    public virtual Task<List<Device>> GetListByUsersAsync(IEnumerable<Guid> userIds, bool? isActive = null, CancellationToken cancellationToken = default)
    {
        // userIds is enumerated again for each row, so pass a list or set; null throws.
        return Task.FromResult(GetQueryable()
            .Where(x => userIds.Contains(x.UserId))
            .WhereIf(isActive.HasValue, x => x.IsActive == isActive)
            .ToList());
    }

    public virtual async Task<Device> ActivateAsync(Guid userId, string deviceId, bool active, CancellationToken cancellationToken = default)
    {
        // Throws EntityNotFoundException when the user has no such device.
        return await SetActiveAsync(await GetAsync(userId, deviceId, true, cancellationToken).ConfigureAwait(false), active).ConfigureAwait(false);
    }

    public virtual async Task<Device> ActivateAsync(Guid id, bool active, CancellationToken cancellationToken = default)
    {
        return await SetActiveAsync(await GetAsync(id, true, cancellationToken).ConfigureAwait(false), active).ConfigureAwait(false);
    }

    public virtual async Task<int> DeleteApnTokensAsync(IEnumerable<string> tokens, CancellationToken cancellationToken = default)
    {
        // tokens is enumerated for each device; devices without a token are never selected.
        var devices = GetQueryable().Where(x => x.ApnToken != null && tokens.Contains(x.ApnToken)).ToList();
        foreach (var device in devices)
        {
            // Only the token is cleared; the device itself and its IsActive stay as they were.
            device.ApnToken = null;
        }
        // One UpdateManyAsync call for all cleared devices, made even when the list is empty.
        await UpdateManyAsync(devices, true, cancellationToken).ConfigureAwait(false);
        // Counts devices, not tokens: a token shared by two devices counts twice, and an unmatched
        // token counts zero.
        return devices.Count;
    }

    protected virtual async Task<Device> SetActiveAsync(Device device, bool active)
    {
        // The update is written even when the flag already had this value.
        device.IsActive = active;
        return await UpdateAsync(device, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Null or blank arguments skip their filter. Unlike activations, filterText also searches
    /// ApnToken. Text matches are case-sensitive substrings, and both date bounds are inclusive.
    /// </summary>
    protected virtual IQueryable<Device> ApplyFilter(
        IQueryable<Device> query, string filterText, Guid? userId, string deviceId,
        string name, string os, string model, DeviceType? type, bool? isActive, DateTime? fromDate, DateTime? toDate)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x =>
                (x.DeviceId != null && x.DeviceId.Contains(filterText)) || (x.Name != null && x.Name.Contains(filterText)) ||
                (x.Os != null && x.Os.Contains(filterText)) || (x.Model != null && x.Model.Contains(filterText)) ||
                (x.OtherInfo != null && x.OtherInfo.Contains(filterText)) || (x.ApnToken != null && x.ApnToken.Contains(filterText)))
            .WhereIf(userId.HasValue, x => x.UserId == userId)
            .WhereIf(!string.IsNullOrWhiteSpace(deviceId), x => x.DeviceId == deviceId)
            .WhereIf(!string.IsNullOrWhiteSpace(name), x => x.Name != null && x.Name.Contains(name))
            .WhereIf(!string.IsNullOrWhiteSpace(os), x => x.Os != null && x.Os.Contains(os))
            .WhereIf(!string.IsNullOrWhiteSpace(model), x => x.Model != null && x.Model.Contains(model))
            .WhereIf(type.HasValue, x => x.Type == type)
            .WhereIf(isActive.HasValue, x => x.IsActive == isActive)
            .WhereIf(fromDate.HasValue, x => x.CreationTime >= fromDate)
            .WhereIf(toDate.HasValue, x => x.CreationTime <= toDate);
    }
}
