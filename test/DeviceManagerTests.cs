/*
 * Tests DeviceManager against a fresh TestApplication per test. The cases cover upserting by user
 * and device id, optimistic concurrency on update, and active-device counts along with the setting
 * that widens them. They also cover length checks on ids and names, bulk deactivation with a keep
 * predicate, and the SMS-confirmed change of main device. The main-device tests capture
 * UserMainDeviceChangedEto with EventRecorder and check when it is published relative to the unit
 * of work.
 */
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class DeviceManagerTests
{
    [Fact]
    public async Task Device_records_are_upserted_updated_activated_counted_and_deactivated()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var manager = app.Get<DeviceManager>();

        var created = await app.CreateDeviceAsync(userId, "record-device-01", name: "First");
        // The user and device id match the first call, so the existing row is updated rather than
        // inserted and keeps the same Id. With isActive false, the user then has zero counted
        // devices.
        var upserted = await app.CreateDeviceAsync(userId, "record-device-01", isActive: false, name: "Second");
        Assert.Equal(created.Id, upserted.Id);
        Assert.Equal(0, await manager.GetCountByUserAsync(userId));

        // Activating by user and device id brings both counts to 1: one active device for the
        // user, and one user for the device id.
        await manager.ActivateAsync(userId, "record-device-01");
        Assert.Equal(1, await manager.GetCountByUserAsync(userId));
        Assert.Equal(1, await manager.GetUserCountByDeviceAsync("record-device-01"));

        // No concurrency stamp is passed here and the update is expected to succeed; the returned
        // entity carries the new stamp that the last update uses.
        var updated = await manager.UpdateAsync(created.Id, "Third", "iOS 18", "iPhone", DeviceType.Ios, true, "info", null);
        Assert.Equal("Third", (await manager.GetAsync(userId, "record-device-01")).Name);
        // created.ConcurrencyStamp predates the update above, so it is stale and must be rejected.
        await Assert.ThrowsAsync<VcpDbConcurrencyException>(() =>
            manager.UpdateAsync(created.Id, "Fourth", "iOS 18", "iPhone", DeviceType.Ios, true, null, null, created.ConcurrencyStamp));
        await manager.UpdateAsync(created.Id, "Fourth", "iOS 18", "iPhone", DeviceType.Ios, true, null, null, updated.ConcurrencyStamp);

        await manager.DeactivateAsync(created.Id);
        Assert.False((await manager.GetAsync(created.Id)).IsActive);
    }

    [Fact]
    public async Task Counts_take_inactive_devices_only_with_counting_not_active()
    {
        // With CountingNotActive set, an inactive device counts in both the per-user and the
        // per-device-id totals. In the first test, an inactive upsert gave 0.
        using var app = new TestApplication(new() { ["Identity:Device:Activation:CountingNotActive"] = "true" });
        var userId = await app.AddUserAsync();
        await app.CreateDeviceAsync(userId, "inactive-device-01", isActive: false);

        Assert.Equal(1, await app.Get<DeviceManager>().GetCountByUserAsync(userId));
        Assert.Equal(1, await app.Get<DeviceManager>().GetUserCountByDeviceAsync("inactive-device-01"));
    }

    [Fact]
    public async Task Device_ids_and_names_out_of_length_are_refused()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();

        // An 8-character id is refused by both the manager and the Device constructor. A
        // 65-character name and an empty Os are refused as well, and each case changes only that
        // one field.
        await Assert.ThrowsAsync<ArgumentException>(() => app.CreateDeviceAsync(userId, "short-id"));
        await Assert.ThrowsAsync<ArgumentException>(() => app.CreateDeviceAsync(userId, "long-enough-id", name: new string('n', 65)));
        Assert.Throws<ArgumentException>(() => new Device(Guid.NewGuid(), userId, "short-id", "Name", "Os", "Model", DeviceType.Web, true, null, null));
        Assert.Throws<ArgumentException>(() => new Device(Guid.NewGuid(), userId, "long-enough-id", "Name", "", "Model", DeviceType.Web, true, null, null));
    }

    [Fact]
    public async Task Deactivate_all_except_keeps_the_devices_the_predicate_names()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var kept = await app.CreateDeviceAsync(userId, "kept-device-0001");
        var other = await app.CreateDeviceAsync(userId, "other-device-0001");

        // The predicate is applied to each of the user's devices: those it returns true for stay
        // active, and the rest are deactivated.
        await app.Get<DeviceManager>().DeactivateAllExceptAsync(userId, d => d.Id == kept.Id);

        Assert.True((await app.Get<DeviceManager>().GetAsync(kept.Id)).IsActive);
        Assert.False((await app.Get<DeviceManager>().GetAsync(other.Id)).IsActive);
    }

    [Fact]
    public async Task Main_device_changes_with_the_sms_code_from_the_current_device()
    {
        var recorder = new EventRecorder<UserMainDeviceChangedEto>();
        using var app = new TestApplication(configureServices: EventRecorder<UserMainDeviceChangedEto>.Register(recorder));
        var userId = await app.AddUserAsync();
        var oldMain = await app.CreateDeviceAsync(userId, "old-main-device-01");
        var device = await app.CreateDeviceAsync(userId, "new-main-device-01");
        var manager = app.Get<DeviceManager>();
        // This makes oldMain the main device first, then clears the event it raised, so only the
        // confirmed change is counted.
        await manager.SetMainAsync(oldMain);
        recorder.Events.Clear();

        // Change returns a disposable scope. While oldMain is the current device, a request to
        // make a different device main is refused.
        using (app.Get<ICurrentDevice>().Change(oldMain.Id))
        {
            await Assert.ThrowsAsync<DeviceInvalidCurrentDeviceException>(() => manager.SetMainRequestAsync(userId, device.Id));
        }
        using (app.Get<ICurrentDevice>().Change(device.Id))
        {
            // The request succeeds only from the device that is to become main. It returns a
            // request id, and the SMS code is later checked against that id.
            var (requestId, _) = await manager.SetMainRequestAsync(userId, device.Id);
            var code = app.LastCode();
            // The SMS names the device, here using the default name from CreateDeviceAsync.
            Assert.Contains("Test phone your main device", app.SmsLines.Last());
            // This picks a code that cannot equal the one sent: 111111 if the real code is 000000,
            // otherwise 000000.
            await Assert.ThrowsAsync<DeviceMainChangeInvalidCodeException>(() =>
                manager.SetMainAsync(userId, device.Id, requestId, code == "000000" ? "111111" : "000000"));
            await manager.SetMainAsync(userId, device.Id, requestId, code);
        }

        Assert.True((await manager.GetAsync(device.Id)).IsMain);
        Assert.False((await manager.GetAsync(oldMain.Id)).IsMain);
        // Only the confirmed change publishes, in a single event naming both the new device and
        // the previous main device.
        var changed = Assert.Single(recorder.Events);
        Assert.Equal(device.Id, changed.Device.Id);
        Assert.Equal(oldMain.Id, changed.OldDevice.Id);
    }

    [Fact]
    public async Task Set_main_clears_every_other_main_device_and_publishes_when_the_unit_of_work_completes()
    {
        var recorder = new EventRecorder<UserMainDeviceChangedEto>();
        using var app = new TestApplication(configureServices: EventRecorder<UserMainDeviceChangedEto>.Register(recorder));
        var userId = await app.AddUserAsync();
        var repository = app.Get<IDeviceRepository>();
        // Two devices are set to IsMain directly through the repository, so SetMainAsync has to
        // clear both.
        foreach (var id in new[] { "main-device-00001", "main-device-00002" })
        {
            var main = await app.CreateDeviceAsync(userId, id);
            main.IsMain = true;
            await repository.UpdateAsync(main);
        }
        var device = await app.CreateDeviceAsync(userId, "main-device-00003");

        // Inside a new unit of work, no event may appear before CompleteAsync. After completion,
        // one event and one main device, main-device-00003, must remain.
        using (var uow = app.Get<IUnitOfWorkManager>().Begin(requiresNew: true))
        {
            await app.Get<DeviceManager>().SetMainAsync(device);
            Assert.Empty(recorder.Events);
            await uow.CompleteAsync();
        }

        Assert.Single(recorder.Events);
        Assert.Equal(new[] { "main-device-00003" }, (await repository.GetListByUserAsync(userId)).Where(d => d.IsMain).Select(d => d.DeviceId));
    }
}
