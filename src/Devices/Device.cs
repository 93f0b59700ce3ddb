/*
 * Holds one user's registered device as a tenant-scoped, fully audited aggregate with a Guid key.
 * The parameterless constructor leaves every field at its default, while the full constructor
 * validates the text fields that identify the device and then assigns the values; it never sets
 * TenantId or LastAccessTime, so they stay null until assigned elsewhere.
 */
using System;
using Ixtetor.Galralin.Domain.Entities.Auditing;
using Ixtetor.Galralin.MultiTenancy;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class Device : FullAuditedAggregateRoot<Guid> , IMultiTenant
{   
    public virtual Guid? TenantId { get; set; }
    public virtual Guid UserId { get; set; }
    public virtual string DeviceId { get; set; }
    public virtual string Name { get; set; }
    public virtual string Os { get; set; }
    public virtual string Model { get; set; }
    public virtual DeviceType Type { get; set; }
    public virtual bool IsActive { get; set; }
    public virtual string ApnToken { get; set; }
    public virtual string OtherInfo { get; set; }
    public virtual DateTime? LastAccessTime { get; set; }
    public virtual bool IsMain { get; set; }

    public Device()
    {
    }

    /// <summary>
    /// All checks run before any assignment. Only name rejects whitespace-only text, with a length
    /// of 1 to 64. os and model need only be non-null, with lengths of 1 to 64 and 1 to 128, and
    /// deviceId needs 10 to 512 characters. otherInfo and apnToken are stored unchecked and may be
    /// null.
    /// </summary>
    public Device(
        Guid id,
        Guid userId,
        string deviceId,
        string name,
        string os,
        string model,
        DeviceType type,
        bool isActive,
        string otherInfo,
        string apnToken,
        bool isMain = false)
    {
        Check.NotNull(deviceId, nameof(deviceId));
        Check.Length(deviceId, nameof(deviceId), 512, 10);
        Check.NotNullOrWhiteSpace(name, nameof(name));
        Check.Length(name, nameof(name), 64, 1);
        Check.NotNull(os, nameof(os));
        Check.Length(os, nameof(os), 64, 1);
        Check.NotNull(model, nameof(model));
        Check.Length(model, nameof(model), 128, 1);

        Id = id;
        UserId = userId;
        DeviceId = deviceId;
        Name = name;
        Os = os;
        Model = model;
        Type = type;
        IsActive = isActive;
        OtherInfo = otherInfo;
        ApnToken = apnToken;
        IsMain = isMain;
    }
}
