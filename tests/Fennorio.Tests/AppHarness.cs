using System.Text.RegularExpressions;
using Fennorio.Backend;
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

    public static async Task<AppRun> StartAsync(string dataDir, string platform = "WinUI")
    {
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

    /// <summary>The number that `show` gives the first element whose line holds <paramref name="text"/>.</summary>
    public async Task<int> Find(string text)
    {
        var shown = await Ui.Send("show");
        var line = shown.Split('\n').First(l => l.Contains(text));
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

    public Task<bool> UntilPage<T>(int timeoutMs = 15000) where T : Page => Until(() => HeadlessHost.CurrentPage is T, timeoutMs);

    public Task<bool> UntilDialog(string text, int timeoutMs = 15000) =>
        Until(() => { lock (HeadlessHost.Dialogs) return HeadlessHost.Dialogs.Any(d => $"{d.Title} {d.Message}".Contains(text)); }, timeoutMs);

    public void Dispose() => Ui.Dispose();
}

public static class Setup
{
    /// <summary>A company with an admin, made through the backend's one-step registration.</summary>
    public static async Task RegisterCompanyAsync(string baseUrl, string code, string user = "boss", string password = "Secret123!")
    {
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        var answer = await http.PostAsync("api/companies/register", new StringContent(
            $"{{\"code\":\"{code}\",\"name\":\"{code} Ltd\",\"adminUsername\":\"{user}\",\"adminPassword\":\"{password}\",\"adminDisplayName\":\"The Boss\"}}",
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
}
