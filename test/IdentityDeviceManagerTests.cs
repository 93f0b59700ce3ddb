/*
 * Tests the identity-side device services. These are IIdentityDeviceChecker's grant result, the
 * cached lookups of IIdentityDeviceManager by record id and by user plus device id, and
 * failed-access lockout in IIdentityDeviceLockoutStore. The lockout tests use a random or null
 * user id and never create a device record, so lockout state works on device id and optional user
 * id alone.
 */
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class IdentityDeviceManagerTests
{
    [Fact]
    public async Task Grant_check_reports_not_found_or_the_devices_active_state_and_stamps_its_last_access()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var active = await app.CreateDeviceAsync(userId, "granted-device-01");
        var inactive = await app.CreateDeviceAsync(userId, "blocked-device-01", isActive: false);
        var checker = app.Get<IIdentityDeviceChecker>();

        // The granted device is checked with the default last-access update. The inactive device
        // is checked with updateLastAccess false, and its LastAccessTime must stay null.
        var granted = await checker.IsGrantedAsync(userId, "granted-device-01");
        var blocked = await checker.IsGrantedAsync(userId, "blocked-device-01", updateLastAccess: false);
        // An unknown device id yields Failure NotFound and is not granted, because Required is on
        // by default.
        var unknown = await checker.IsGrantedAsync(userId, "unknown-device-01");

        Assert.True(granted.IsGranted);
        Assert.Equal(active.Id, granted.DeviceId);
        Assert.NotNull((await app.Get<DeviceManager>().GetAsync(active.Id)).LastAccessTime);
        Assert.False(blocked.IsGranted);
        Assert.Null((await app.Get<DeviceManager>().GetAsync(inactive.Id)).LastAccessTime);
        Assert.Equal(DeviceGrantFailure.NotFound, unknown.Failure);
        Assert.False(unknown.IsGranted);
    }

    [Fact]
    public async Task Cached_lookups_see_a_device_created_or_changed_by_id_and_by_user_and_device_id()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var manager = app.Get<IIdentityDeviceManager>();
        // The lookup misses before the device exists; the created device must still be found
        // afterwards, so a cached miss cannot hide it.
        Assert.Null(await manager.FindAsync(userId, "cached-device-001"));
        var device = await app.CreateDeviceAsync(userId, "cached-device-001");
        Assert.Equal("cached-device-001", (await manager.GetAsync(device.Id)).DeviceId);
        Assert.NotNull(await manager.FindAsync(device.Id));
        Assert.NotNull(await manager.FindAsync(userId, "cached-device-001"));

        // After deactivation the default lookups return null by both keys. activeOnly false still
        // finds the record, with IsActive false.
        await manager.DeactivateAsync(userId, device.Id);

        Assert.Null(await manager.FindAsync(device.Id));
        Assert.Null(await manager.FindAsync(userId, "cached-device-001"));
        Assert.False((await manager.FindAsync(userId, "cached-device-001", activeOnly: false)).IsActive);

        // Reactivation must be visible through both cached keys: by id, and by user plus device
        // id.
        await manager.ActivateAsync(userId, device.Id);

        Assert.True((await manager.FindAsync(device.Id)).IsActive);
        Assert.True((await manager.FindAsync(userId, "cached-device-001")).IsActive);
    }

    [Fact]
    public async Task Failed_accesses_lock_the_device_at_the_limit_and_restart_the_count()
    {
        // With a limit of 2 and a ten-minute lockout, the first failure leaves the device open.
        // The second failure locks it until about now plus ten minutes and resets the failed count
        // to 0.
        using var app = new TestApplication(new()
        {
            ["Identity:Device:Lockout:MaxFailedAccessAttempts"] = "2",
            ["Identity:Device:Lockout:DefaultLockoutTimeSpan"] = "00:10:00",
        });
        var manager = app.Get<IIdentityDeviceManager>();
        var store = app.Get<IIdentityDeviceLockoutStore>();
        var userId = Guid.NewGuid();

        await manager.AccessFailedAsync(userId, "locked-device-001");
        Assert.False(await manager.IsLockedOutAsync(userId, "locked-device-001"));
        await manager.AccessFailedAsync(userId, "locked-device-001");

        Assert.True(await manager.IsLockedOutAsync(userId, "locked-device-001"));
        // The lower bound of 9 minutes allows for time passing between the failing call and this
        // read.
        Assert.InRange((await store.GetLockoutEndDateAsync("locked-device-001", userId)).Value,
            DateTimeOffset.UtcNow.AddMinutes(9), DateTimeOffset.UtcNow.AddMinutes(10));
        Assert.Equal(0, await store.GetAccessFailedCountAsync("locked-device-001", userId));

        // A null end date lifts the lockout, and true reports that the date was stored.
        Assert.True(await manager.SetLockoutEndDateAsync(userId, "locked-device-001", null));
        Assert.False(await manager.IsLockedOutAsync(userId, "locked-device-001"));
    }

    [Fact]
    public async Task A_device_with_lockout_disabled_is_never_locked_and_keeps_no_end_date()
    {
        using var app = new TestApplication();
        var manager = app.Get<IIdentityDeviceManager>();
        var store = app.Get<IIdentityDeviceLockoutStore>();
        // Lockout is disabled for this device id with no user. The manager's
        // SetLockoutEndDateAsync then returns false and stores nothing, and even an end date
        // written straight to the store does not lock the device out.
        await store.SetLockoutEnabledAsync("free-device-0001", null, false);

        Assert.False(await manager.SetLockoutEndDateAsync(null, "free-device-0001", DateTimeOffset.UtcNow.AddHours(1)));
        Assert.Null(await store.GetLockoutEndDateAsync("free-device-0001", null));
        await store.SetLockoutEndDateAsync("free-device-0001", null, DateTimeOffset.UtcNow.AddHours(1));
        Assert.False(await manager.IsLockedOutAsync(null, "free-device-0001"));
    }
}
