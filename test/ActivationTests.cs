/*
 * Tests the device activation manager end to end. Each test builds its own TestApplication,
 * optionally with configuration overrides, adds users and devices, and then drives register,
 * accept and reject through IIdentityDeviceActivationManager. The results are read back through
 * the repositories and the captured SMS lines. Keys under "Settings:" set setting values, because
 * SettingProvider reads configuration before a definition's default; keys under
 * "Identity:Device:Activation:" set the activation options.
 */
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class ActivationTests
{
    private const string DeviceId = "activated-device-01";

    /// <summary>
    /// The id parameter lets a test register a device under another id, as the paired-user limit
    /// test does, while the other fields stay the same.
    /// </summary>
    private static DeviceInfo Phone(string id = DeviceId) =>
        new() { Id = id, Name = "Test phone", Os = "Android 15", Model = "Pixel", Type = DeviceType.Android };

    [Fact]
    public async Task Register_stores_a_pending_activation_and_sends_the_code_by_sms()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();

        var info = await app.Get<IIdentityDeviceActivationManager>().RegisterAsync(userId, Phone());

        var activation = await app.Get<IDeviceActivationRepository>().FindByRefIdAsync(info.RefId);
        Assert.Equal(info.ActivationId, activation.Id);
        Assert.Equal(DeviceActivationStatus.Pending, activation.Status);
        // Exactly one SMS line is expected, sent to +15550100, carrying the device name and a
        // standalone six-digit code, in the format LoggingSmsSender logs.
        Assert.Matches(@"^SMS to \+15550100: .*Test phone.*\b\d{6}\b", Assert.Single(app.SmsLines));
    }

    [Fact]
    public async Task Accept_with_the_sms_code_creates_the_device_once()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var manager = app.Get<IIdentityDeviceActivationManager>();
        await manager.RegisterAsync(userId, Phone());

        // The code is read after RegisterAsync has sent it, so it belongs to this registration.
        var device = await manager.AcceptAsync(userId, DeviceId, app.LastCode());

        Assert.Equal(DeviceId, device.DeviceId);
        // DefaultActive is not set here, so the accepted device is expected to start inactive; the
        // ref-id test sets it to true and gets an active device.
        Assert.False(device.IsActive);
        Assert.Equal(device.Id, (await app.Get<IDeviceRepository>().GetAsync(userId, DeviceId)).Id);
        Assert.True((await app.Get<IDeviceActivationRepository>().FindAsync(userId, DeviceId)).IsAccepted());
        // the code is spent
        await Assert.ThrowsAsync<DeviceActivationInvalidCodeException>(() => manager.AcceptAsync(userId, DeviceId, app.LastCode()));
    }

    [Fact]
    public async Task Accept_by_ref_id_checks_the_device_id_and_the_code()
    {
        using var app = new TestApplication(new() { ["Identity:Device:Activation:DefaultActive"] = "true" });
        var userId = await app.AddUserAsync();
        var manager = app.Get<IIdentityDeviceActivationManager>();
        var info = await manager.RegisterAsync(userId, Phone());
        var code = app.LastCode();

        // Both refusals must leave the code unspent, because the final accept reuses the same code
        // and is expected to succeed.
        await Assert.ThrowsAsync<DeviceActivationInvalidDeviceIdException>(() => manager.AcceptByRefIdAsync(info.RefId, code, "another-device-01"));
        // This always picks a code that differs from the real one: if the real code is 000000,
        // 111111 is sent instead.
        await Assert.ThrowsAsync<DeviceActivationInvalidCodeException>(() => manager.AcceptByRefIdAsync(info.RefId, code == "000000" ? "111111" : "000000"));
        var device = await manager.AcceptByRefIdAsync(info.RefId, code, DeviceId);

        Assert.True(device.IsActive);
    }

    [Fact]
    public async Task Reject_rejects_the_newest_activation_once()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var manager = app.Get<IIdentityDeviceActivationManager>();
        await manager.RegisterAsync(userId, Phone());

        await manager.RejectAsync(userId, DeviceId);

        Assert.Equal(DeviceActivationStatus.Rejected, (await app.Get<IDeviceActivationRepository>().FindAsync(userId, DeviceId)).Status);
        // The activation is no longer pending, so a second reject is refused; a reject also never
        // creates a device.
        await Assert.ThrowsAsync<DeviceActivationInvalidStatusException>(() => manager.RejectAsync(userId, DeviceId));
        Assert.Null(await app.Get<IDeviceRepository>().FindAsync(userId, DeviceId));
    }

    [Fact]
    public void Activation_status_moves_only_from_pending_once()
    {
        // This checks the entity alone, so no application is built.
        var accepted = new DeviceActivation(Guid.NewGuid(), "ref-1", Phone());
        accepted.SetAccepted();
        var rejected = new DeviceActivation(Guid.NewGuid(), "ref-2", Phone());
        rejected.SetRejected();

        // Once the status has left pending, neither transition is allowed again, whichever way it
        // left.
        Assert.Throws<DeviceActivationInvalidStatusException>(() => accepted.SetAccepted());
        Assert.Throws<DeviceActivationInvalidStatusException>(() => accepted.SetRejected());
        Assert.Throws<DeviceActivationInvalidStatusException>(() => rejected.SetAccepted());
        Assert.True(accepted.IsAccepted());
    }

    [Fact]
    public async Task Register_is_refused_at_the_device_and_paired_user_limits_and_a_limit_of_0_disables_them()
    {
        // With both limits at 1 and the user already owning "existing-device-01", registering a
        // second device hits the device limit. The other user registering that same device hits
        // the paired-user limit, because one user is already paired with it.
        using var app = new TestApplication(new()
        {
            ["Settings:IdentityDevice.MaxDeviceCount"] = "1",
            ["Settings:IdentityDevice.MaxPairedUserCount"] = "1",
        });
        var userId = await app.AddUserAsync();
        var otherUserId = await app.AddUserAsync();
        await app.CreateDeviceAsync(userId, "existing-device-01");
        var manager = app.Get<IIdentityDeviceActivationManager>();

        await Assert.ThrowsAsync<DeviceActivationMaxCountReachedException>(() => manager.RegisterAsync(userId, Phone()));
        await Assert.ThrowsAsync<DeviceActivationMaxPairedUserCountReachedException>(() => manager.RegisterAsync(otherUserId, Phone("existing-device-01")));

        // This is a separate application whose device limit is 0. Its user already has one device
        // and can still register another, so 0 means no limit; the paired-user limit keeps its
        // default here.
        using var unlimited = new TestApplication(new() { ["Settings:IdentityDevice.MaxDeviceCount"] = "0" });
        var unlimitedUserId = await unlimited.AddUserAsync();
        await unlimited.CreateDeviceAsync(unlimitedUserId, "existing-device-01");
        await unlimited.Get<IIdentityDeviceActivationManager>().RegisterAsync(unlimitedUserId, Phone());
    }

    [Fact]
    public async Task A_second_request_for_the_same_device_is_refused_within_its_lifespan()
    {
        // The value parses as a TimeSpan of 200 ms. The 400 ms delay lets the lock on the request
        // expire, so the third registration succeeds.
        using var app = new TestApplication(new() { ["Identity:Device:Activation:RequestCacheLifespan"] = "00:00:00.2" });
        var userId = await app.AddUserAsync();
        var manager = app.Get<IIdentityDeviceActivationManager>();
        await manager.RegisterAsync(userId, Phone());

        await Assert.ThrowsAsync<DeviceActivationAlreadyInProcessingException>(() => manager.RegisterAsync(userId, Phone()));
        await Task.Delay(400);
        var second = await manager.RegisterAsync(userId, Phone());

        // The lookup by user and device is expected to return the newest activation, the one made
        // after the delay.
        Assert.Equal(second.RefId, (await app.Get<IDeviceActivationRepository>().FindAsync(userId, DeviceId)).RefId);
    }

    [Fact]
    public async Task A_static_code_passes_disabled_activation_and_makes_the_device_active()
    {
        // Activation is disabled, but the user with phone +15550199 has the static code "abc123";
        // the other user has no static code and is refused.
        using var app = new TestApplication(new()
        {
            ["Identity:Device:Activation:Enabled"] = "false",
            ["Identity:Device:Activation:StaticOtp:+15550199"] = "abc123",
        });
        var userId = await app.AddUserAsync("+15550199");
        var otherUserId = await app.AddUserAsync();
        var manager = app.Get<IIdentityDeviceActivationManager>();

        await Assert.ThrowsAsync<DeviceActivationDisabledException>(() => manager.RegisterAsync(otherUserId, Phone()));
        await manager.RegisterAsync(userId, Phone());
        await Assert.ThrowsAsync<DeviceActivationInvalidCodeException>(() => manager.AcceptAsync(userId, DeviceId, "123456"));
        // The configured code is "abc123" and "ABC123" is accepted, so the static code is expected
        // to match without regard to case. The device becomes active without DefaultActive, and no
        // SMS is sent.
        var device = await manager.AcceptAsync(userId, DeviceId, "ABC123");

        Assert.True(device.IsActive);
        Assert.Empty(app.SmsLines);
    }

    /// <summary>
    /// Other devices are deactivated only when the option is "true" and the caller passes
    /// deactivateOthers; if either is off, they stay active.
    /// </summary>
    [Theory]
    [InlineData("true", true, false)]
    [InlineData("true", false, true)]
    [InlineData("false", true, true)]
    public async Task Other_devices_are_deactivated_only_when_the_option_and_the_caller_ask(string option, bool deactivateOthers, bool othersStayActive)
    {
        using var app = new TestApplication(new()
        {
            ["Identity:Device:Activation:CanDeactivateOthers"] = option,
            ["Identity:Device:Activation:StaticOtp:+15550199"] = "abc123",
        });
        var userId = await app.AddUserAsync("+15550199");
        var other = await app.CreateDeviceAsync(userId, "other-device-0001");
        var main = await app.CreateDeviceAsync(userId, "main-device-00001");
        // The main device is expected to stay active in every case, like the newly accepted one;
        // only the other device depends on the option.
        await app.Get<DeviceManager>().SetMainAsync(main);
        var manager = app.Get<IIdentityDeviceActivationManager>();
        await manager.RegisterAsync(userId, Phone());

        await manager.AcceptAsync(userId, DeviceId, "abc123", deactivateOthers);

        var repository = app.Get<IDeviceRepository>();
        Assert.Equal(othersStayActive, (await repository.GetAsync(other.Id)).IsActive);
        Assert.True((await repository.GetAsync(main.Id)).IsActive);
        Assert.True((await repository.GetAsync(userId, DeviceId)).IsActive);
    }
}
