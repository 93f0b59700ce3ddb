/*
 * Starts the module with Identity:Device:Required set to false; an unknown device is then reported
 * as not required and granted, which shows the option was bound.
 */
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class StartTests
{
    [Fact]
    public async Task Module_starts_and_binds_its_options_from_configuration()
    {
        using var app = new TestApplication(new() { ["Identity:Device:Required"] = "false" });

        var result = await app.Get<IIdentityDeviceChecker>().IsGrantedAsync(Guid.NewGuid(), "unknown-device-01");

        Assert.False(result.IsRequired);
        Assert.True(result.IsGranted);
    }
}
