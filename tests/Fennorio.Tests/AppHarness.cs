using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fennorio.Backend;
using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Xunit;

// The app keeps static state (App.Db, App.Api, Preferences): tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fennorio.Tests;

/// <summary>The backend stand-in in process on a free loopback port.</summary>
public sealed class BackendRun : IAsyncDisposable
{
    public WebApplication Web { get; private init; } = null!;
    public string BaseUrl { get; private init; } = "";
    public Store Store => Web.Services.GetRequiredService<Store>();

    public static async Task<BackendRun> StartAsync(params string[] args)
    {
        var (web, baseUrl) = await BackendHost.StartOnFreePortAsync(args);
        return new BackendRun { Web = web, BaseUrl = baseUrl };
    }

    /// <summary>The id of the company registered with the code.</summary>
    public string CompanyId(string code)
    {
        lock (Store.Gate)
            return Store.Str(Store.Everything("companies").First(c => Store.Str(c, "code") == code), "id")!;
    }

    /// <summary>A row written straight into the backend for the company (another user's change); returns its id.</summary>
    public string Insert(string code, string col, JsonObject doc)
    {
        lock (Store.Gate) return Store.Str(Store.Insert(col, CompanyId(code), doc), "id")!;
    }

    /// <summary>Copies of a collection's rows that are not deleted.</summary>
    public List<JsonObject> Docs(string col)
    {
        lock (Store.Gate) return Store.Everything(col).Where(d => !Store.IsDeleted(d)).Select(d => (JsonObject)d.DeepClone()).ToList();
    }

    public List<string> Names(string col, string field = "name") => Docs(col).Select(d => Store.Str(d, field)!).Order().ToList();

    public async ValueTask DisposeAsync()
    {
        await Web.StopAsync();
        await Web.DisposeAsync();
    }
}

/// <summary>The app started through the headless host as the program starts it, with its own data folder.</summary>
public sealed class AppRun : IDisposable
{
    public HeadlessSession Ui { get; private init; } = null!;
    public string DataDir { get; private init; } = "";

    public static string NewDataDir(string apiBaseUrl)
    {
        var dir = Path.Combine(Path.GetTempPath(), "fennorio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "Fennorio"));
        File.WriteAllText(Path.Combine(dir, "Fennorio", "environment.json"),
            "{\"environment\":\"development\",\"apiBaseUrl\":\"" + apiBaseUrl + "\"}");
        return dir;
    }

    /// <summary>SyncBootstrapper's queue workers are static and keep the App.Db of the first app in this process: dropped before a start.</summary>
    public static void DropQueueWorkers()
    {
        foreach (var name in new[] { "_worker", "_transportWorker" })
            typeof(Fennorio.Services.Sync.SyncBootstrapper).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
    }

    public static async Task<AppRun> StartAsync(string dataDir, string platform = "WinUI")
    {
        DropQueueWorkers();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
        var ui = HeadlessHost.Start(MauiProgram.CreateMauiApp(), new[] { "--platform", platform });
        var run = new AppRun { Ui = ui, DataDir = dataDir };
        await ui.Idle(300);
        return run;
    }

    public Page? Page => HeadlessHost.CurrentPage;

    /// <summary>Runs console commands one after another; returns what they printed.</summary>
    public async Task<string> Do(params string[] commands)
    {
        var output = "";
        foreach (var c in commands) output += await Ui.Send(c);
        return output;
    }

    /// <summary>The number that `show` gives the n-th (0-based) element whose line holds <paramref name="text"/>.</summary>
    public async Task<int> Find(string text, int n = 0)
    {
        var shown = await Ui.Send("show");
        var line = shown.Split('\n').Where(l => l.Contains(text)).ElementAt(n);
        return int.Parse(Regex.Match(line, @"^\s*(\d+)").Groups[1].Value);
    }

    public async Task TapText(string text) => await Ui.Send("tap " + await Find(text));

    /// <summary>Waits for background work (HTTP, SQLite) until the condition holds.</summary>
    public async Task<bool> Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until)
        {
            await Ui.Idle(100);
            if (await Ui.Invoke(condition)) return true;
            await Task.Delay(50);
        }
        return false;
    }

    /// <summary>Repeats `show` until its tree holds every text given; returns the last tree.</summary>
    public async Task<string> UntilShown(params string[] texts)
    {
        var shown = "";
        await Until(() => true);
        for (var i = 0; i < 100 && !texts.All(shown.Contains); i++)
        {
            if (i > 0) await Task.Delay(100);
            shown = await Ui.Send("show");
        }
        Assert.All(texts, t => Assert.Contains(t, shown));
        return shown;
    }

    public Task<bool> UntilPage<T>() where T : Page => Until(() => HeadlessHost.CurrentPage is T);

    public Task<bool> UntilDialog(string text, int timeoutMs = 15000) =>
        Until(() => { lock (HeadlessHost.Dialogs) return HeadlessHost.Dialogs.Any(d => $"{d.Title} {d.Message}".Contains(text)); }, timeoutMs);

    /// <summary>Waits for the open dialog, answers it; returns its title and message.</summary>
    public async Task<string> AlertAsync(string answer = "OK")
    {
        Assert.True(await Until(() => { lock (HeadlessHost.Dialogs) return HeadlessHost.Dialogs.Count > 0; }));
        string text;
        lock (HeadlessHost.Dialogs) text = $"{HeadlessHost.Dialogs[0].Title} | {HeadlessHost.Dialogs[0].Message}";
        await Do("answer " + answer);
        return text;
    }

    /// <summary>Rows of a table in the app's SQLite file.</summary>
    public long Rows(string table, string where = "1=1")
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(DataDir, "Fennorio", "maintenance.db")};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {table} WHERE {where};";
        return (long)cmd.ExecuteScalar()!;
    }

    public void Dispose() => Ui.Dispose();
}

public static class Setup
{
    /// <summary>A company with an admin, made through the backend's one-step registration.</summary>
    public static async Task RegisterCompanyAsync(string baseUrl, string code)
    {
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        var answer = await http.PostAsync("api/companies/register", new StringContent(
            $"{{\"code\":\"{code}\",\"name\":\"{code} Ltd\",\"adminUsername\":\"boss\",\"adminPassword\":\"Secret123!\",\"adminDisplayName\":\"The Boss\"}}",
            System.Text.Encoding.UTF8, "application/json"));
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>Logs in through LoginPage as a user would and waits for the shell's home page.</summary>
    public static async Task LoginAsync(AppRun app, string company, string user = "boss", string password = "Secret123!")
    {
        await app.TapText("Show login button");
        await app.Do($"type EntryCompanyId {company}", $"type EntryUsername {user}", $"type EntryPassword {password}");
        await app.TapText("\"Login\"");
    }

    /// <summary>Starts the app, logs in and waits for the home page.</summary>
    public static async Task<AppRun> StartLoggedInAsync(BackendRun backend, string company, string user = "boss", string password = "Secret123!", string platform = "WinUI")
    {
        var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl), platform);
        await LoginAsync(app, company, user, password);
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        return app;
    }

    public static async Task OpenSettingsAsync(AppRun app, string menu = "Menu", string settings = "Settings")
    {
        await app.Do("tap ⋮");
        Assert.True(await app.UntilDialog(menu));
        await app.Do("answer " + settings);
        Assert.True(await app.UntilPage<SettingsPage>());
    }

    /// <summary>Logs in (the company's admin unless another user is given) and opens ⋮ → Settings → Nomenclatures → the section's button.</summary>
    public static async Task<AppRun> OpenNomenclatureAsync(BackendRun backend, string company, string button, string platform = "WinUI", string user = "boss")
    {
        var app = await StartLoggedInAsync(backend, company, user, platform: platform);
        await OpenSettingsAsync(app);
        await app.TapText("\"Nomenclatures\"");
        if (platform == "Android") Assert.Contains("Mobile nomenclature editing", await app.AlertAsync("Continue"));
        Assert.True(await app.UntilPage<NomenclaturesPage>());
        await app.Do("tap " + button);
        return app;
    }

    public static async Task<bool> CanLoginAsync(BackendRun backend, string company, string user, string password)
    {
        using var http = new HttpClient { BaseAddress = new Uri(backend.BaseUrl) };
        var answer = await http.PostAsync("api/auth/login", new StringContent(
            $"{{\"companyId\":\"{company}\",\"username\":\"{user}\",\"password\":\"{password}\"}}", System.Text.Encoding.UTF8, "application/json"));
        return answer.IsSuccessStatusCode;
    }

    /// <summary>A small PNG on disk: what the user types when the host's photo picker asks for a file.</summary>
    public static string PhotoFile()
    {
        var path = Path.Combine(Path.GetTempPath(), "fennorio-tests", Guid.NewGuid().ToString("N") + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bmp = new SkiaSharp.SKBitmap(64, 48);
        bmp.Erase(SkiaSharp.SKColors.CornflowerBlue);
        using var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}

/// <summary>Calls to the backend stand-in as one user of a company (another person's hand on the data).</summary>
public sealed class Server(HttpClient http, string companyId)
{
    public string CompanyId { get; } = companyId;

    public static async Task<Server> AsAsync(BackendRun backend, string company)
    {
        var http = new HttpClient { BaseAddress = new Uri(backend.BaseUrl) };
        var login = await (await http.PostAsJsonAsync("api/auth/login", new { companyId = company, username = "boss", password = "Secret123!" }))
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
        using var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(Setup.PhotoFile())), "files", fileName } };
        (await http.PostAsync(path, form)).EnsureSuccessStatusCode();
    }

    public async Task<string> Id(string method, string path, object? body = null) => (string)(await Send(method, path, body))!["id"]!;

    /// <summary>A user with the password Secret123!, the given app modules and (with transport) a transport role; returns the id.</summary>
    public async Task<string> AddUserAsync(string username, string[] modules, string role = "Operator", string? email = null)
    {
        var id = await Id("POST", "api/Users", new { username, displayName = username.ToUpperInvariant(), role, email });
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
}
