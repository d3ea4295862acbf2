/*
 * Exercises the app's synchronisation with the backend across restarts and resume events. A boss
 * Server session changes server data, and app.Rows counts rows in the app's local database. The
 * tests cover start-up with a stored session: moving a database from the legacy location, pushing
 * queued offline changes and pulling new rows. They also cover logout and purge when the signed-in
 * user is deleted, dropping and restoring transport when access changes, and the periodic monitor
 * that updates counts and offers a new version.
 */
using System.Text.Json.Nodes;
using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Fennorio.Pages.Transport;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Xunit;

namespace Fennorio.Tests;

public class SyncTests
{
    [Fact]
    public async Task StartWithSessionMovesLegacyStoragePushesQueuesAndPulls()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "SYNC");
        var boss = await Server.AsAsync(backend, "SYNC");
        // Created before the first login, so the first pull must bring this request and the
        // ticket.
        var first = await boss.AddRequestAsync("First client");
        var ticket = await boss.Id("POST", "api/Tickets", new { title = "Pump leak", description = "Oil under pump 2" });
        var dataDir = AppRun.NewDataDir(backend.BaseUrl);

        using (var app = await AppRun.StartAsync(dataDir))
        {
            await Setup.LoginAsync(app, "SYNC");
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            Assert.True(await app.Until(() => app.Rows("transport_requests", $"server_id = '{first}'") == 1 &&
                app.Rows("tickets", $"id = '{ticket}'") == 1));
            // made while offline: they wait in both queues
            await App.Db.AddTicketNoteAsync(ticket, "Seal replaced");
            await App.Db.CreateTransportCommentLocalAsync(first, "Loaded at gate 2");
            // A comment of only whitespace is rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => App.Db.CreateTransportCommentLocalAsync(first, "  "));
        }

        // an earlier version kept the database beside the app folder
        File.Move(Path.Combine(dataDir, "Fennorio", "maintenance.db"), Path.Combine(dataDir, "maintenance.db"));
        var prefs = Path.Combine(dataDir, "Fennorio", "preferences.json");
        var json = JsonNode.Parse(File.ReadAllText(prefs))!.AsObject();
        // With this preference flag removed, the next start runs the legacy storage upgrade again.
        // The upgrade must find the database at the old location, and the session stored in it
        // lets the app start signed in.
        json.Remove("legacy_storage_upgrade_completed");
        File.WriteAllText(prefs, json.ToJsonString());
        // Server-side changes made while the app is closed, for the next start's pull to fetch.
        var second = await boss.AddRequestAsync("Second client");
        var third = await boss.AddRequestAsync("Third client");
        await boss.AddUserAsync("ivan", ["emergencies"]);

        using (var app = await AppRun.StartAsync(dataDir))
        {
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            Assert.False(File.Exists(Path.Combine(dataDir, "maintenance.db")));
            Assert.True(await app.Until(() =>
                backend.Store.Everything("notes").Any(n => Backend.Store.Str(n, "content") == "Seal replaced") &&
                backend.Store.Everything("transportComments").Any(c => Backend.Store.Str(c, "content") == "Loaded at gate 2")));
            Assert.True(await app.Until(() =>
                app.Rows("transport_requests", $"server_id IN ('{second}', '{third}')") == 2 &&
                app.Rows("users", "username = 'ivan'") == 1));
            // No undeleted sync_queue row with sync_state 0 is left once both pushes have gone
            // through.
            Assert.Equal(0, app.Rows("sync_queue", "sync_state = 0 AND deleted_at_utc IS NULL"));
        }
    }

    [Fact]
    public async Task DeletedSessionUserIsLoggedOutAndTenantPurgedOnResume()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "REVOKE");
        var boss = await Server.AsAsync(backend, "REVOKE");
        var ivan = await boss.AddUserAsync("ivan", ["emergencies", "transport"]);
        await boss.AddUserAsync("maria", ["emergencies"]);
        var request = await boss.AddRequestAsync("Client A");
        await boss.AddRequestAsync("Client B");
        var comment = await boss.Id("POST", "api/TransportComments", new { transportRequestId = request, content = "Photo of the load" });
        await boss.UploadAsync($"api/transport-comments/{comment}/attachments", "load.jpg");

        using var app = await Setup.StartLoggedInAsync(backend, "REVOKE", "ivan", platform: "Android");
        // Waits until the pull has brought the comment's uploaded attachment into the local
        // database.
        Assert.True(await app.Until(() => app.Rows("transport_attachments", $"company_id = '{boss.CompanyId}'") == 1));

        await app.Do("resume");                 // nothing changed: stays signed in
        Assert.IsType<HomeLauncherPage>(app.Page);

        // Deleting ivan on the server makes the next resume log out and purge the company's rows
        // from every listed table, sync_meta included.
        await boss.Send("DELETE", $"api/Users/{ivan}");
        await app.Do("resume");
        Assert.True(await app.UntilPage<LoginPage>());
        Assert.False(await App.Db.HasActiveSessionAsync());
        foreach (var table in new[] { "users", "transport_requests", "transport_comments", "transport_attachments", "sync_meta" })
            Assert.Equal(0, app.Rows(table, $"company_id = '{boss.CompanyId}'"));
    }

    [Fact]
    public async Task ResumeReloadsTransportAndLeavesItWhenAccessIsLost()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "ACCESS");
        var boss = await Server.AsAsync(backend, "ACCESS");
        var ivan = await boss.AddUserAsync("ivan", ["emergencies", "transport"]);
        await boss.AddRequestAsync("Client A");
        await boss.AddRequestAsync("Client B");

        using var app = await Setup.StartLoggedInAsync(backend, "ACCESS", "ivan", platform: "Android");
        // The home tile counts two new requests before the list is opened.
        await app.UntilShown("Transport – New: 2");
        await app.TapText("\"Transport\"");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        await app.UntilShown("Client A", "Client B");

        await boss.AddRequestAsync("Client C");
        // Resume reloads the open list, so the request added meanwhile appears without leaving the
        // page.
        await app.Do("resume");
        await app.UntilShown("Client C");
        Assert.IsType<TransportRequestsPage>(app.Page);

        // Once transport is revoked, resume returns to home, empties the local transport requests
        // and drops the Transport tile.
        await boss.RevokeModuleAsync(ivan, "transport");
        await app.Do("resume");
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        Assert.True(await app.Until(() => app.Rows("transport_requests") == 0));
        Assert.DoesNotContain("\"Transport\"", await app.UntilShown("Emergencies"));

        // access given back: the tile and the requests return on the next resume
        var transport = (string)(await boss.Send("GET", "api/AppModules"))!.AsArray().First(m => (string)m!["code"]! == "transport")!["id"]!;
        await boss.Send("POST", "api/UserAppModules", new { userId = ivan, appModuleId = transport, canView = true });
        await app.Do("resume");
        // Client A, B and C make the count three.
        await app.UntilShown("Transport – New: 3");
    }

    [Fact]
    public async Task MonitorFollowsBackendEveryMinuteAndOffersUpdate()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MONITOR");
        var boss = await Server.AsAsync(backend, "MONITOR");
        using var app = await Setup.StartLoggedInAsync(backend, "MONITOR");
        await app.UntilShown("Transport – New: 0");

        await boss.AddRequestAsync("Client A");
        await boss.AddRequestAsync("Client B");
        // No app action follows this, so the monitor must notice the new version on its own and
        // offer it in a dialog within the 80000 wait given to UntilDialog.
        backend.Store.UpdateVersion = "9.9.0";
        Assert.True(await app.UntilDialog("9.9.0", 80000));
        await app.Do("answer Cancel");
        await app.UntilShown("Transport – New: 2");
        // The two requests added above reach the home count, and the green dot shows the monitor
        // still reaches the backend.
        Assert.Equal(Colors.Green, Shell.Current.FindByName<BoxView>("BackendStatusDot").Color);
    }
}
