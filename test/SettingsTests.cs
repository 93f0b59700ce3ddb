/*
 * Checks that ISettingProvider returns the defined defaults for device settings. It also checks
 * that a value under the Settings: configuration prefix overrides one of them, here
 * MaxPairedUserCount set to 7.
 */
using Ixtetor.Galralin.IdentityDevice.Settings;
using Ixtetor.Galralin.Settings;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Settings_read_their_defined_default_or_the_configured_value()
    {
        using var app = new TestApplication(new() { ["Settings:IdentityDevice.MaxPairedUserCount"] = "7" });
        var settings = app.Get<ISettingProvider>();

        // No configuration sets this value, so 20 comes from the setting's defined default.
        Assert.Equal(20, await settings.GetAsync<int>(IdentityDeviceSettings.Devices.MaxDeviceCount));
        Assert.Equal(7, await settings.GetAsync<int>(IdentityDeviceSettings.MaxPairedUserCount));
        Assert.True(await settings.GetAsync<bool>(IdentityDeviceSettings.Required));
        Assert.Equal(TimeSpan.FromMinutes(2), await settings.GetAsync<TimeSpan>(IdentityDeviceSettings.Activation.RequestCacheLifespan));
        Assert.Equal("DeviceMainChange", await settings.GetAsync<string>(IdentityDeviceSettings.MainDevice.CodeTemplate));
    }
}
