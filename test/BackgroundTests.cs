/*
 * Tests background work on device records, each test in its own TestApplication. The cases cover
 * the old-id fixer, which re-keys stored rows from an id kept in a DeviceInfo's OldId extra
 * property. They also cover APN tokens published for removal on the distributed event bus, and the
 * DeviceEto events raised when a device is created and then activated. Results are read back
 * through IDeviceRepository, and an unchanged ConcurrencyStamp is taken to mean the row was not
 * rewritten.
 */
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class BackgroundTests
{
    [Fact]
    public async Task Old_id_fix_moves_every_row_stored_under_the_old_id()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var otherUserId = await app.AddUserAsync();
        await app.CreateDeviceAsync(userId, "old-device-id-001");
        // A second user holds a row under the same old id, so the fix must move rows across users;
        // two rows are then expected under the new id.
        await app.CreateDeviceAsync(otherUserId, "old-device-id-001");
        // This row under another id is the control: its stamp must be unchanged after the fix.
        var unrelated = await app.CreateDeviceAsync(userId, "unrelated-device-1");
        var device = new DeviceInfo { Id = "new-device-id-001" };
        device.ExtraProperties["OldId"] = "old-device-id-001";

        await app.Get<IIdentityDeviceOldIdFixer>().FixAsync(device);

        var repository = app.Get<IDeviceRepository>();
        Assert.Empty(await repository.GetByDeviceIdAsync("old-device-id-001"));
        Assert.Equal(2, (await repository.GetByDeviceIdAsync("new-device-id-001")).Count);
        Assert.Equal(unrelated.ConcurrencyStamp, (await repository.GetAsync(unrelated.Id)).ConcurrencyStamp);
    }

    [Fact]
    public async Task Old_id_fix_skips_rows_that_already_hold_the_new_id()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var stored = await app.CreateDeviceAsync(userId, "same-device-id-01");
        var device = new DeviceInfo { Id = "same-device-id-01" };
        // OldId equals the new Id, so there is nothing to move, and the stored row's stamp must
        // stay the same.
        device.ExtraProperties["OldId"] = "same-device-id-01";

        await app.Get<IIdentityDeviceOldIdFixer>().FixAsync(device);

        Assert.Equal(stored.ConcurrencyStamp, (await app.Get<IDeviceRepository>().GetAsync(stored.Id)).ConcurrencyStamp);
    }

    [Fact]
    public async Task Apn_tokens_published_for_removal_are_cleared_from_every_device()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var first = await app.CreateDeviceAsync(userId, "token-device-0001", apnToken: "token-1");
        // This device belongs to a different user, which shows that token removal is not scoped to
        // one user.
        var second = await app.CreateDeviceAsync(await app.AddUserAsync(), "token-device-0002", apnToken: "token-2");
        var kept = await app.CreateDeviceAsync(userId, "token-device-0003", apnToken: "token-3");

        // The assertions follow this call directly, so the test relies on the token handler having
        // finished when PublishAsync returns.
        await app.Get<IDistributedEventBus>().PublishAsync(new DeviceTokensShouldDeleteEto { Tokens = new() { "token-1", "token-2" } });

        var repository = app.Get<IDeviceRepository>();
        Assert.Null((await repository.GetAsync(first.Id)).ApnToken);
        Assert.Null((await repository.GetAsync(second.Id)).ApnToken);
        Assert.Equal("token-3", (await repository.GetAsync(kept.Id)).ApnToken);
    }

    [Fact]
    public async Task Creating_and_updating_a_device_publish_its_eto()
    {
        var recorder = new EventRecorder<DeviceEto>();
        // The recorder is registered before the application starts, so it sees the DeviceEto from
        // the very first create.
        using var app = new TestApplication(configureServices: EventRecorder<DeviceEto>.Register(recorder));
        var userId = await app.AddUserAsync();

        var device = await app.CreateDeviceAsync(userId, "event-device-0001", isActive: false);
        await app.Get<DeviceManager>().ActivateAsync(device.Id);

        // Exactly two events are expected, in order: the inactive create, then the activation.
        Assert.Equal(new[] { false, true }, recorder.Events.Select(e => e.IsActive));
        Assert.All(recorder.Events, e => Assert.Equal((device.Id, userId, "event-device-0001"), (e.Id, e.UserId, e.DeviceId)));
    }
}
