using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Fennorio.Pages.Transport;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Xunit;

namespace Fennorio.Tests;

/// <summary>Calls to the backend stand-in as one user of a company (another person's hand on the data).</summary>
public sealed class Server(HttpClient http, string companyId)
{
    public string CompanyId { get; } = companyId;

    public static async Task<Server> AsAsync(string baseUrl, string company, string user = "boss", string password = "Secret123!")
    {
        var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        var login = await (await http.PostAsJsonAsync("api/auth/login", new { companyId = company, username = user, password }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
        http.DefaultRequestHeaders.Authorization = new("Bearer", (string)login!["token"]!);
        return new Server(http, (string)login["companyId"]!);
    }

    public async Task<JsonNode?> Send(string method, string path, object? body = null)
    {
        var answer = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path)
            { Content = body is null ? null : JsonContent.Create(body) });
        var text = await answer.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    public async Task UploadAsync(string path, string fileName)
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }), "files", fileName } };
        (await http.PostAsync(path, form)).EnsureSuccessStatusCode();
    }

    public async Task<string> Id(string method, string path, object? body = null) => (string)(await Send(method, path, body))!["id"]!;

    /// <summary>A user with a password, the given app modules and (with transport) a transport role; returns the id.</summary>
    public async Task<string> AddUserAsync(string username, params string[] modules)
    {
        var id = await Id("POST", "api/Users", new { username, displayName = username.ToUpperInvariant(), role = "Operator" });
        await Send("POST", $"api/Users/{id}/set-password", new { newPassword = "Secret123!" });
        foreach (var module in (await Send("GET", "api/AppModules"))!.AsArray().Where(m => modules.Contains((string)m!["code"]!)))
            await Send("POST", "api/UserAppModules", new { userId = id, appModuleId = (string)module!["id"]!, canView = true });
        if (modules.Contains("transport"))
            await Send("POST", "api/TransportUsers", new { userId = id, role = "requester" });
        return id;
    }

    public Task<string> AddRequestAsync(string client) =>
        Id("POST", "api/TransportRequests", new { client, material = "Steel", loadingAddress = "Sofia", unloadingAddress = "Plovdiv" });

    public async Task RevokeModuleAsync(string userId, string code)
    {
        var moduleId = (string)(await Send("GET", "api/AppModules"))!.AsArray().First(m => (string)m!["code"]! == code)!["id"]!;
        var row = (await Send("GET", "api/UserAppModules"))!.AsArray()
            .First(r => (string)r!["userId"]! == userId && (string)r["appModuleId"]! == moduleId && r["deletedAtUtc"] is null);
        await Send("DELETE", $"api/UserAppModules/{row!["id"]}");
    }

    /// <summary>SyncBootstrapper's queue workers are static and keep the App.Db of the first app in this process: dropped before a start.</summary>
    public static void DropQueueWorkers()
    {
        foreach (var name in new[] { "_worker", "_transportWorker" })
            typeof(Fennorio.Services.Sync.SyncBootstrapper).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
    }

    /// <summary>Rows of a table in the app's SQLite file.</summary>
    public static long Rows(AppRun app, string table, string where = "1=1")
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(app.DataDir, "Fennorio", "maintenance.db")};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {table} WHERE {where};";
        return (long)cmd.ExecuteScalar()!;
    }
}

public class SyncTests
{
    [Fact]
    public async Task StartWithSessionMovesLegacyStoragePushesQueuesAndPulls()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "SYNC");
        var boss = await Server.AsAsync(backend.BaseUrl, "SYNC");
        var first = await boss.AddRequestAsync("First client");
        var ticket = await boss.Id("POST", "api/Tickets", new { title = "Pump leak", description = "Oil under pump 2" });
        var dataDir = AppRun.NewDataDir(backend.BaseUrl);

        using (var app = await AppRun.StartAsync(dataDir))
        {
            await Setup.LoginAsync(app, "SYNC");
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            Assert.True(await app.Until(() => Server.Rows(app, "transport_requests", $"server_id = '{first}'") == 1 &&
                Server.Rows(app, "tickets", $"id = '{ticket}'") == 1));
            // made while offline: they wait in both queues
            await App.Db.AddTicketNoteAsync(ticket, "Seal replaced");
            await App.Db.CreateTransportCommentLocalAsync(first, "Loaded at gate 2");
            await Assert.ThrowsAsync<ArgumentException>(() => App.Db.CreateTransportCommentLocalAsync(first, "  "));
        }

        // an earlier version kept the database beside the app folder
        File.Move(Path.Combine(dataDir, "Fennorio", "maintenance.db"), Path.Combine(dataDir, "maintenance.db"));
        var prefs = Path.Combine(dataDir, "Fennorio", "preferences.json");
        var json = JsonNode.Parse(File.ReadAllText(prefs))!.AsObject();
        json.Remove("legacy_storage_upgrade_completed");
        File.WriteAllText(prefs, json.ToJsonString());
        var second = await boss.AddRequestAsync("Second client");
        var third = await boss.AddRequestAsync("Third client");
        await boss.AddUserAsync("ivan", "emergencies");

        Server.DropQueueWorkers();
        using (var app = await AppRun.StartAsync(dataDir))
        {
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            Assert.False(File.Exists(Path.Combine(dataDir, "maintenance.db")));
            Assert.True(await app.Until(() =>
                backend.Store.Everything("notes").Any(n => Backend.Store.Str(n, "content") == "Seal replaced") &&
                backend.Store.Everything("transportComments").Any(c => Backend.Store.Str(c, "content") == "Loaded at gate 2")));
            Assert.True(await app.Until(() =>
                Server.Rows(app, "transport_requests", $"server_id IN ('{second}', '{third}')") == 2 &&
                Server.Rows(app, "users", "username = 'ivan'") == 1));
            Assert.Equal(0, Server.Rows(app, "sync_queue", "sync_state = 0 AND deleted_at_utc IS NULL"));
        }
    }

    [Fact]
    public async Task DeletedSessionUserIsLoggedOutAndTenantPurgedOnResume()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "REVOKE");
        var boss = await Server.AsAsync(backend.BaseUrl, "REVOKE");
        var ivan = await boss.AddUserAsync("ivan", "emergencies", "transport");
        await boss.AddUserAsync("maria", "emergencies");
        var request = await boss.AddRequestAsync("Client A");
        await boss.AddRequestAsync("Client B");
        var comment = await boss.Id("POST", "api/TransportComments", new { transportRequestId = request, content = "Photo of the load" });
        await boss.UploadAsync($"api/transport-comments/{comment}/attachments", "load.jpg");

        using var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl), "Android");
        await Setup.LoginAsync(app, "REVOKE", "ivan");
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        Assert.True(await app.Until(() => Server.Rows(app, "transport_attachments", $"company_id = '{boss.CompanyId}'") == 1));

        await app.Do("resume");                 // nothing changed: stays signed in
        Assert.IsType<HomeLauncherPage>(app.Page);

        await boss.Send("DELETE", $"api/Users/{ivan}");
        await app.Do("resume");
        Assert.True(await app.UntilPage<LoginPage>());
        Assert.False(await App.Db.HasActiveSessionAsync());
        foreach (var table in new[] { "users", "transport_requests", "transport_comments", "transport_attachments", "sync_meta" })
            Assert.Equal(0, Server.Rows(app, table, $"company_id = '{boss.CompanyId}'"));
    }

    [Fact]
    public async Task ResumeReloadsTransportAndLeavesItWhenAccessIsLost()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "ACCESS");
        var boss = await Server.AsAsync(backend.BaseUrl, "ACCESS");
        var ivan = await boss.AddUserAsync("ivan", "emergencies", "transport");
        await boss.AddRequestAsync("Client A");
        await boss.AddRequestAsync("Client B");

        using var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl), "Android");
        await Setup.LoginAsync(app, "ACCESS", "ivan");
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        await app.UntilShown("Transport – New: 2");
        await app.TapText("\"Transport\"");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        await app.UntilShown("Client A", "Client B");

        await boss.AddRequestAsync("Client C");
        await app.Do("resume");
        await app.UntilShown("Client C");
        Assert.IsType<TransportRequestsPage>(app.Page);

        await boss.RevokeModuleAsync(ivan, "transport");
        await app.Do("resume");
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        Assert.True(await app.Until(() => Server.Rows(app, "transport_requests") == 0));
        Assert.DoesNotContain("\"Transport\"", await app.UntilShown("Emergencies"));

        // access given back: the tile and the requests return on the next resume
        var transport = (string)(await boss.Send("GET", "api/AppModules"))!.AsArray().First(m => (string)m!["code"]! == "transport")!["id"]!;
        await boss.Send("POST", "api/UserAppModules", new { userId = ivan, appModuleId = transport, canView = true });
        await app.Do("resume");
        await app.UntilShown("Transport – New: 3");
    }

    [Fact]
    public async Task MonitorFollowsBackendEveryMinuteAndOffersUpdate()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MONITOR");
        var boss = await Server.AsAsync(backend.BaseUrl, "MONITOR");
        using var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl));
        await Setup.LoginAsync(app, "MONITOR");
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        await app.UntilShown("Transport – New: 0");

        await boss.AddRequestAsync("Client A");
        await boss.AddRequestAsync("Client B");
        backend.Store.UpdateVersion = "9.9.0";
        Assert.True(await app.UntilDialog("9.9.0", 80000));
        await app.Do("answer Cancel");
        await app.UntilShown("Transport – New: 2");
        Assert.Equal(Colors.Green, Shell.Current.FindByName<BoxView>("BackendStatusDot").Color);
    }
}
