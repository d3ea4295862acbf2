/*
 * Drives the headless app against a started backend to check Android push handling: device
 * registration after login, and opening transport pages from notification taps. Each test gets its
 * company and signed-in Android user from SignedInOnAndroidAsync. It then sends notifications as
 * "push key=value" commands through app.Do and checks which page becomes current. Between steps
 * the boss Server session changes backend data, so each notification has something new for the
 * app's pull to bring.
 */
using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Fennorio.Pages.Transport;
using Fennorio.Services.Notifications;
using Xunit;

namespace Fennorio.Tests;

public class PushTests
{
    /// <summary>
    /// Registers the company, signs in its boss on the server side, adds ivan with the emergencies
    /// and transport modules, then starts the app logged in as ivan with the Android platform. It
    /// returns the app, the boss session and ivan's user id.
    /// </summary>
    static async Task<(AppRun App, Server Boss, string Ivan)> SignedInOnAndroidAsync(BackendRun backend, string company)
    {
        await Setup.RegisterCompanyAsync(backend.BaseUrl, company);
        var boss = await Server.AsAsync(backend, company);
        var ivan = await boss.AddUserAsync("ivan", ["emergencies", "transport"]);
        return (await Setup.StartLoggedInAsync(backend, company, "ivan", platform: "Android"), boss, ivan);
    }

    [Fact]
    public async Task DeviceIsRegisteredForPushAfterLoginOnAndroidOnly()
    {
        await using var backend = await BackendRun.StartAsync();
        var (app, _, ivan) = await SignedInOnAndroidAsync(backend, "PUSH");
        using (app)
        {
            // The backend's device row must carry this same token that the app wrote to its data
            // folder.
            var token = File.ReadAllText(Path.Combine(app.DataDir, "Fennorio", "fcm-token.txt"));
            // Polls until the backend holds a device for ivan whose platform is stored in lower
            // case as android and whose push token equals the file's token.
            Assert.True(await app.Until(() => backend.Store.Everything("userDevices").Any(d =>
                Backend.Store.Str(d, "userId") == ivan && Backend.Store.Str(d, "platform") == "android" && Backend.Store.Str(d, "pushToken") == token)));

            // the code's checks: a device id is required; without a token nothing is registered
            var registration = new UserDeviceRegistrationService(new FcmTokenService());
            // A device id of only whitespace counts as missing and throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => registration.RegisterAndroidDeviceAsync(" "));
            // With NoToken the token is an empty string, so iOS registration returns null rather
            // than creating a device.
            Assert.Null(await new UserDeviceRegistrationService(new NoToken()).RegisterIosDeviceAsync("ipad-1"));
            // Still exactly the one row from ivan's login, so neither call above added a device.
            Assert.Single(backend.Store.Everything("userDevices"));
        }

        // desktop: no FCM, no device
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "DESK");
        // No platform argument is given, so this login must add no device and the count stays at
        // one.
        using var desk = await Setup.StartLoggedInAsync(backend, "DESK");
        Assert.Single(backend.Store.Everything("userDevices"));
    }

    /// <summary>
    /// Stub token service whose token is always an empty string, used for the no-token path.
    /// </summary>
    sealed class NoToken : IFcmTokenService
    {
        public Task<string> GetTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult("");
    }

    [Fact]
    public async Task NotificationOpensCommentsOrDetailsAfterTransportPull()
    {
        await using var backend = await BackendRun.StartAsync();
        var (app, boss, _) = await SignedInOnAndroidAsync(backend, "NOTIFY");
        using (app)
        {
            // made after the app's last pull: the notification's pull brings them
            var first = await boss.AddRequestAsync("Client A");
            var second = await boss.AddRequestAsync("Client B");
            await boss.Send("POST", "api/TransportComments", new { transportRequestId = first, content = "Truck is late" });
            await boss.Send("POST", "api/TransportComments", new { transportRequestId = first, content = "Arrived at gate 3" });

            // A comment_added event opens the comments page of the named request; back from there
            // lands on that request's details.
            await app.Do($"push module=transport entityId={first} eventType=comment_added");
            Assert.True(await app.UntilPage<TransportRequestCommentsPage>());
            await app.UntilShown("Truck is late", "Arrived at gate 3");
            await app.Do("back");
            Assert.True(await app.UntilPage<TransportRequestDetailsPage>());
            await app.UntilShown("Client A");

            await boss.Send("PUT", $"api/TransportRequests/{second}/status", new { status = "ordered" });
            // Leaves the details page first. A status_changed event for the second request then
            // opens its details, showing the status set just above.
            await app.Do("back", $"push module=transport entityId={second} eventType=status_changed");
            Assert.True(await app.UntilPage<TransportRequestDetailsPage>());
            await app.UntilShown("Client B", "Ordered");
        }
    }

    [Fact]
    public async Task NotificationWaitsForSignInAndIgnoresWhatItCannotOpen()
    {
        await using var backend = await BackendRun.StartAsync();
        var (app, boss, _) = await SignedInOnAndroidAsync(backend, "PENDING");
        using (app)
        {
            var request = await boss.AddRequestAsync("Client A");
            // Each notification is unusable: a module other than transport, an id no request has,
            // an event type the app does not open, and no event type at all. None may move the app
            // off the home page.
            foreach (var wrong in new[] { "module=tickets eventType=status_changed entityId=" + request,
                         "module=transport eventType=status_changed entityId=no-such-request",
                         "module=transport eventType=archived entityId=" + request, "module=transport entityId=" + request })
                await app.Do("push " + wrong);
            await app.Until(() => true);
            Assert.IsType<HomeLauncherPage>(app.Page);

            await app.Do("tap ⋮");
            Assert.True(await app.UntilDialog("Menu"));
            await app.Do("answer Log out");
            Assert.True(await app.UntilPage<LoginPage>());
            // Arrives while logged out, so the app stays on LoginPage and holds the notification
            // until ivan signs in. At that point it opens the request's details.
            await app.Do($"push module=transport entityId={request} eventType=request_updated");
            Assert.IsType<LoginPage>(app.Page);

            await app.Do("type EntryUsername ivan", "type EntryPassword Secret123!");
            await app.TapText("\"Login\"");
            Assert.True(await app.UntilPage<TransportRequestDetailsPage>());
            await app.UntilShown("Client A");
        }
    }
}
