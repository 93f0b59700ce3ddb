/*
 * Tests the query methods of IDeviceRepository and IDeviceActivationRepository on rows created
 * through the application. The device test gives one user three devices: an inactive one, one with
 * an APN token, and an iOS one. A second user gets one device. The test then checks that list and
 * count queries apply filters, sorting and paging alike. The activation test checks newest-first
 * lookup, status filtering and paging.
 */
using Ixtetor.Galralin.IdentityDevice.Devices;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

public class RepositoryTests
{
    [Fact]
    public async Task Device_queries_filter_sort_page_and_count_alike()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var otherUserId = await app.AddUserAsync();
        await app.CreateDeviceAsync(userId, "query-device-0001", name: "Bravo", type: DeviceType.Ios);
        await app.CreateDeviceAsync(userId, "query-device-0002", name: "Alpha", apnToken: "token-a");
        await app.CreateDeviceAsync(userId, "query-device-0003", isActive: false, name: "Charlie");
        await app.CreateDeviceAsync(otherUserId, "query-device-0004", name: "Delta");
        var repository = app.Get<IDeviceRepository>();

        // Sorted descending, the user's names are Charlie, Bravo, Alpha, since the inactive
        // Charlie is included. Skipping 1 and taking 2 leaves Bravo, Alpha.
        var byName = await repository.GetListAsync(userId: userId, sorting: "Name desc", maxResultCount: 2, skipCount: 1);
        Assert.Equal(new[] { "Bravo", "Alpha" }, byName.Select(d => d.Name));
        Assert.Equal(3, await repository.GetCountAsync(userId: userId));
        // filterText also matches the APN token.
        Assert.Equal("Alpha", Assert.Single(await repository.GetListAsync(filterText: "token-a")).Name);
        Assert.Equal("Bravo", Assert.Single(await repository.GetListAsync(userId: userId, type: DeviceType.Ios)).Name);
        // Only the two active devices fall within the last minute. A toDate one minute ago matches
        // nothing, since every row was created just now.
        Assert.Equal(2, await repository.GetCountAsync(userId: userId, isActive: true, fromDate: DateTime.Now.AddMinutes(-1), toDate: DateTime.Now));
        Assert.Equal(0, await repository.GetCountAsync(userId: userId, toDate: DateTime.Now.AddMinutes(-1)));
        Assert.Equal("query-device-0004", Assert.Single(await repository.GetListAsync(deviceId: "query-device-0004")).DeviceId);

        // Active devices are returned across both users, and the inactive Charlie is left out.
        // Sorting the names makes the check independent of return order.
        var active = await repository.GetListActiveByUsersAsync(new[] { userId, otherUserId });
        Assert.Equal(new[] { "Alpha", "Bravo", "Delta" }, active.Select(d => d.Name).Order());
        var exceptFirst = await repository.GetListByUserAsync(userId, isActive: true, exceptIds: new[] { active.Single(d => d.Name == "Alpha").Id });
        Assert.Equal("Bravo", Assert.Single(exceptFirst).Name);
        // The call returns the number of devices cleared: token-z matches nothing, so the result
        // is 1.
        Assert.Equal(1, await repository.DeleteApnTokensAsync(new[] { "token-a", "token-z" }));
        Assert.Equal("Charlie", (await repository.ActivateAsync(userId, "query-device-0003", true)).Name);
        // The user-and-device-id overload throws when the device belongs to another user.
        await Assert.ThrowsAsync<Ixtetor.Galralin.Domain.Entities.EntityNotFoundException>(() => repository.GetAsync(userId, "query-device-0004"));
    }

    [Fact]
    public async Task Activation_queries_find_the_newest_and_filter_by_status()
    {
        using var app = new TestApplication();
        var userId = await app.AddUserAsync();
        var repository = app.Get<IDeviceActivationRepository>();
        var device = new DeviceInfo { Id = "activation-device-1", Name = "Phone", Os = "Android", Model = "Pixel" };
        // The older activation is rejected, and the delay that follows keeps the two creation
        // times apart.
        var older = await repository.InsertAsync(new DeviceActivation(userId, "ref-older", device));
        older.SetRejected();
        await repository.UpdateAsync(older);
        await Task.Delay(10);
        await repository.InsertAsync(new DeviceActivation(userId, "ref-newer", device));

        // Lookup by user and device id returns the newest activation.
        Assert.Equal("ref-newer", (await repository.FindAsync(userId, "activation-device-1")).RefId);
        Assert.Equal("ref-older", Assert.Single(await repository.GetListAsync(userId: userId, status: DeviceActivationStatus.Rejected)).RefId);
        Assert.Equal(2, await repository.GetCountAsync(filterText: "activation-device-1"));
        Assert.Equal(new[] { "ref-older", "ref-newer" }, (await repository.GetListAsync(userId: userId, sorting: "CreationTime")).Select(a => a.RefId));
        // Two activations with one skipped leaves the older one, so this list comes back newest
        // first.
        Assert.Equal("ref-older", Assert.Single(await repository.GetListByUserAsync(userId, skipCount: 1)).RefId);
        Assert.Equal(2, (await repository.GetListByUsersAsync(new[] { userId })).Count);
    }
}
