/*
 * Sets up the app at launch and keeps its session state current. The constructor picks a UI
 * culture and creates the logger. It makes sure a settings file exists in the app data folder and
 * reads it to choose the API base address, then builds the shared static database, API and sync
 * services. CreateWindow shows a placeholder page and starts an async routine that prepares
 * storage, checks the stored session with the backend, and swaps in either the shell or the login
 * page. Each time the window resumes with an active session, it rechecks authentication, then
 * security, transport access and transport data in that order; any step can end the check early.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Fennorio.Data;
using Fennorio.Models;
using Fennorio.Pages;
using Fennorio.Services;
using Fennorio.Services.Sync;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;
using System.Globalization;
using Fennorio.Resources.Strings;

namespace Fennorio;

public partial class App : Microsoft.Maui.Controls.Application
{
    /// <summary>
    /// Shared services assigned once in the constructor. Until it runs they hold null despite the
    /// non-null declaration.
    /// </summary>
    public static DatabaseService Db { get; private set; } = null!;
    public static ApiClient Api { get; private set; } = null!;
    public static SyncService Sync { get; private set; } = null!;
    public static SyncOrchestrator Orchestrator { get; private set; } = null!;
    public static AppLogger Log { get; private set; } = null!;
    /// <summary>
    /// Derived from the chosen API base: trailing slashes are trimmed before "/updates/latest.json"
    /// is appended, so a base ending in "/" does not produce a double slash.
    /// </summary>
    public static string UpdateFeedUrl { get; private set; } = string.Empty;

    private const string LatestAndroidVersionUrl = "https://updates.example/downloads/android/latest.json";

    /// <summary>
    /// The one window made by CreateWindow. Every later page swap targets it, and the null checks
    /// cover calls made before it exists.
    /// </summary>
    private Window? _window;

    public App()
    {
        // A stored language preference wins. The system language is used only when nothing usable
        // is stored.
        var cultureCode = Microsoft.Maui.Storage.Preferences.Default.Get<string?>("app_language", null);
        if (string.IsNullOrWhiteSpace(cultureCode))
        {
            // Only "bg", "de" and "en" map to themselves. Any other system language, for example
            // "fr", falls back to "en".
            cultureCode = System.Globalization.CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName switch
                {
                    "bg" => "bg",
                    "de" => "de",
                    "en" => "en",
                    _ => "en"
                };
        }

        // A stored code is passed on unchecked. GetCultureInfo throws CultureNotFoundException for
        // a name it does not recognise, and that would fail the constructor.
        ApplyCulture(cultureCode);

        // Created before the settings file is read, so the catch below can log a read failure.
        Log = new AppLogger(5000, "app.log");

        var envPath = Path.Combine(FileSystem.AppDataDirectory, "environment.json");

        // Only the first launch writes the default file. An existing file is never overwritten, so
        // values edited into it persist.
        if (!File.Exists(envPath))
        {
            const string defaultEnv =
@"{
  ""environment"": ""production"",
  ""apiBaseUrl"": ""https://api.example""
}";
            File.WriteAllText(envPath, defaultEnv);
        }

        // Only constructed here. Storage upgrade and initialisation run later in
        // InitializeAndRouteAsync.
        Db = new DatabaseService();

        string environment = "production";
        string? apiBaseUrl = null;

        // Malformed JSON, or a property that is not a string, lands in the catch. GetString
        // returns null for a JSON null value but throws for numbers or objects. In that case
        // apiBaseUrl stays null.
        try
        {
            var raw = File.ReadAllText(envPath);
            using var doc = JsonDocument.Parse(raw);

            if (doc.RootElement.TryGetProperty("environment", out var envNode))
            {
                environment = envNode.GetString() ?? "production";
            }

            if (doc.RootElement.TryGetProperty("apiBaseUrl", out var apiBaseNode))
                apiBaseUrl = apiBaseNode.GetString();
        }
        catch (Exception ex)
        {
            environment = "production";
            // Not awaited because a constructor cannot await. The log write runs on its own.
            _ = Log.ErrorAsync(ex, "App: failed to read environment.json. Falling back to production.");
        }

        // Precedence is an explicit apiBaseUrl first, then the environment name. For example,
        // {"environment":"Development"} with no apiBaseUrl picks the development host because the
        // comparison ignores case. Any other name picks the production host.
        var apiBase = !string.IsNullOrWhiteSpace(apiBaseUrl)
            ? apiBaseUrl
            : string.Equals(environment, "development", StringComparison.OrdinalIgnoreCase)
            ? "https://dev.api.example"
            : "https://api.example";
        UpdateFeedUrl = apiBase.TrimEnd('/') + "/updates/latest.json";

        Api = new ApiClient(apiBase);
        _ = Log.InfoAsync($"App: environment={environment}; API={apiBase}");

        // Depends on Api and Db, so both must exist before this line.
        Sync = new SyncService(Api, Db);
        Orchestrator = new SyncOrchestrator(Sync, null);

        InitializeComponent();
    }

    /// <summary>
    /// The plain ContentPage is a placeholder until routing replaces it. The error fallback in
    /// InitializeAndRouteLoggedAsync checks for exactly this type. Startup is not awaited, so the
    /// window is returned at once.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        _window = new Window(new ContentPage());
        _window.Resumed += OnWindowResumed;
        _ = InitializeAndRouteLoggedAsync();
        return _window;
    }

    /// <summary>
    /// Catches any startup failure. The login page replaces the placeholder only if routing never
    /// set a real page. A shell or login page already in place is left as it is.
    /// </summary>
    private async Task InitializeAndRouteLoggedAsync()
    {
        try
        {
            await InitializeAndRouteAsync();
        }
        catch (Exception ex)
        {
            await Log.ErrorAsync(ex, "App: startup initialisation failed.");
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (_window?.Page is ContentPage)
                {
                    _window.Page = new NavigationPage(new LoginPage());
                }
            });
        }
    }

    /// <summary>
    /// An async void event handler, so an exception escaping it would not reach any caller. The
    /// outer try/catch turns every failure into a log entry.
    /// </summary>
    private async void OnWindowResumed(object? sender, EventArgs e)
    {
        try
        {
            if (!await Db.HasActiveSessionAsync())
            {
                return;
            }

            // When authentication fails, only the shell's backend status is refreshed, so the
            // marker checks below never run offline.
            if (!await Api.EnsureAuthenticatedAsync(CancellationToken.None))
            {
                if (_window?.Page is AppShell offlinePassiveShell)
                {
                    await offlinePassiveShell.RefreshBackendStatusAsync();
                }

                return;
            }

            if (_window?.Page is AppShell passiveShell)
            {
                await passiveShell.RefreshBackendStatusAsync();
            }

            // True means the current user is revoked and triggers a forced logout. Null is logged
            // as "unchanged".
            var securityResult = await SyncBootstrapper.RunSecurityIfChangedAsync(CancellationToken.None);
            await Log.InfoAsync("App: resumed; Security marker check result=" + (securityResult?.ToString() ?? "unchanged") + ".");
            if (securityResult == true)
            {
                await HandleSecurityRevokedUserAsync();
                return;
            }

            var transportAccessResult = await SyncBootstrapper.RunTransportAccessIfChangedAsync(CancellationToken.None);
            await Log.InfoAsync("App: resumed; Access marker check result=" + (transportAccessResult?.ToString() ?? "unchanged") + ".");
            // False means access was revoked. The app navigates back to the launcher on the UI
            // thread first, then purges the local transport data, and skips the transport data
            // check.
            if (transportAccessResult == false)
            {
                await Log.InfoAsync("App: resumed; Transport access revoked. Leaving Transport module.");
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (Shell.Current != null)
                    {
                        await Shell.Current.GoToAsync("//HomeLauncherPage");
                    }
                });

                await Db.PurgeTransportLocalAsync();
                await Log.InfoAsync("App: resumed; Transport module exited. Transport marker check skipped.");
                return;
            }

            // ConfigureAwait(false) lets the rest run off the UI thread. That is why page reloads
            // below are marshalled through InvokeOnMainThreadAsync.
            var modules = await Db.GetAppMenuModulesAsync().ConfigureAwait(false);
            var hasTransportAccess = modules.Exists(module =>
                string.Equals(module.Code, "transport", StringComparison.OrdinalIgnoreCase));

            if (!hasTransportAccess)
            {
                await Log.InfoAsync("App: resumed; Transport access not available. Transport marker check skipped.");
                return;
            }

            await Log.InfoAsync("App: resumed; Transport marker check started.");

            var changed = await SyncBootstrapper.RunTransportIfChangedAsync(CancellationToken.None);
            // Reloads when the transport data changed or access was just granted (true). Only
            // these three page types react. Any other current page is left alone.
            if (changed || transportAccessResult == true)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (Shell.Current?.CurrentPage is Fennorio.Pages.Transport.TransportRequestsPage transportRequestsPage)
                    {
                        await transportRequestsPage.ReloadAfterAppResumeAsync();
                    }
                    else if (Shell.Current?.CurrentPage is Fennorio.Pages.HomePages.HomeLauncherPage launcherPage)
                    {
                        await launcherPage.ReloadAfterAppResumeAsync();
                    }
                    else if (Shell.Current?.CurrentPage is Fennorio.Pages.Transport.TransportRequestCommentsPage commentsPage)
                    {
                        await commentsPage.ReloadAfterAppResumeAsync();
                    }
                });
            }

            await Log.InfoAsync("App: resumed; Transport marker check finished.");
        }
        catch (Exception ex)
        {
            await Log.ErrorAsync(ex, "App: Transport resume sync failed.");
        }
    }

    /// <summary>
    /// The company id is read before logging out because the purge after logout needs it. A blank
    /// id skips the purge, but the window still switches to the login page.
    /// </summary>
    internal async Task HandleSecurityRevokedUserAsync()
    {
        await Log.InfoAsync("App: resumed; Current user is security-revoked. Forced local logout started.");

        var companyId = await Db.GetActiveCompanyIdAsync().ConfigureAwait(false);

        Api.SetBearerToken(null);
        await Db.LogoutAsync().ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(companyId))
        {
            await Log.InfoAsync("App: resumed; Full local tenant purge started.");
            await Db.PurgeTenantLocalAsync(companyId).ConfigureAwait(false);
            await Log.InfoAsync("App: resumed; Full local tenant purge finished.");
        }
        else
        {
            await Log.InfoAsync("App: resumed; Full local tenant purge skipped because company_id is unavailable.");
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (_window != null)
            {
                _window.Page = new NavigationPage(new LoginPage());
            }
        });

        await Log.InfoAsync("App: resumed; Forced local logout finished.");
    }

    private async Task InitializeAndRouteAsync()
    {
        // The storage upgrade runs before InitializeAsync. Both must finish before any session or
        // token is read.
        await Db.RunLegacyStorageUpgradeIfNeededAsync().ConfigureAwait(false);
        await Db.InitializeAsync();

        var hasSession = await Db.HasActiveSessionAsync();
        var token = await Db.GetActiveAccessTokenAsync();

        await Log.InfoAsync($"LOG FILE = {Log.GetLogFilePath()}");
        await Log.InfoAsync($"START hasSession={hasSession} token={(string.IsNullOrWhiteSpace(token) ? "<null/empty>" : $"len={token.Length}")}");

        // The stored token is applied before EnsureAuthenticatedAsync so the check uses it. A null
        // or empty token is passed through as is.
        Api.SetBearerToken(token);
        var openAppShell = hasSession;
        var startStartupSync = false;

        if (hasSession)
        {
            bool authenticated = false;

            // An exception here is logged and treated like a failed check. Routing then depends on
            // LastRefreshFailure.
            try
            {
                authenticated = await Api.EnsureAuthenticatedAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Log.ErrorAsync(ex, "InitializeAndRouteAsync: authentication check failed.").ConfigureAwait(false);
            }

            if (authenticated)
            {
                bool? securityResult = null;

                try
                {
                    securityResult = await SyncBootstrapper.RunSecurityIfChangedAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    await Log.ErrorAsync(
                        ex,
                        "InitializeAndRouteAsync: security startup check unavailable; continuing with valid authenticated session.")
                        .ConfigureAwait(false);
                }

                await Log.InfoAsync("InitializeAndRouteAsync: security startup check result=" + (securityResult?.ToString() ?? "unchanged") + ".").ConfigureAwait(false);

                if (securityResult == true)
                {
                    await Log.InfoAsync("InitializeAndRouteAsync: current user is security-revoked.").ConfigureAwait(false);
                    await HandleSecurityRevokedUserAsync().ConfigureAwait(false);
                    return;
                }

                startStartupSync = true;
                await Log.InfoAsync("InitializeAndRouteAsync: authentication valid; startup sync allowed.").ConfigureAwait(false);
            }
            else if (Api.LastRefreshFailure == ApiClient.RefreshFailureKind.Unauthorized)
            {
                await Log.InfoAsync("InitializeAndRouteAsync: refresh rejected with 401; local logout started.").ConfigureAwait(false);

                Api.SetBearerToken(null);
                await Db.LogoutAsync().ConfigureAwait(false);
                hasSession = false;
                openAppShell = false;

                await Log.InfoAsync("InitializeAndRouteAsync: local logout finished; routing to LoginPage.").ConfigureAwait(false);
            }
            else
            {
                openAppShell = true;
                startStartupSync = false;
                await Log.InfoAsync(
                    "InitializeAndRouteAsync: authentication unavailable; " +
                    $"reason={Api.LastRefreshFailure}; continuing offline without startup sync.")
                    .ConfigureAwait(false);
            }
        }

        // The routing outcome is as follows. No session leads to login. Authenticated leads to the
        // shell plus a sync. A refresh 401 leads to login. Other failures lead to the shell
        // without a sync. A revoked user returned earlier after HandleSecurityRevokedUserAsync set
        // the login page.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (_window is null)
                return;

            _window.Page = openAppShell
                ? new AppShell()
                : new NavigationPage(new LoginPage());
        });

        if (startStartupSync)
        {
            try
            {
                // Runs on the thread pool so the sync does not delay startup. The token is read
                // again at this point rather than reused from the start. The outer catch only
                // covers scheduling the task, since failures inside it are caught within.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var accessToken = await Db.GetActiveAccessTokenAsync();

                        await SyncBootstrapper.TryRunOnceOnAppStartAsync(
                            hasSession: true,
                            token: accessToken,
                            ct: CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        await Log.ErrorAsync(ex, "SyncBootstrapper fire-and-forget failed on app start.");
                    }
                });
            }
            catch (Exception ex)
            {
                await Log.ErrorAsync(ex, "SyncBootstrapper start hook failed on app start.");
            }
        }
    }

    /// <summary>
    /// Sets both the defaults for threads created later and the current thread's cultures, so new
    /// and existing threads agree. AppResources.Culture makes resource lookups use the same
    /// culture.
    /// </summary>
    public static void ApplyCulture(string cultureCode)
    {
        var ci = System.Globalization.CultureInfo.GetCultureInfo(cultureCode);

        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
        System.Globalization.CultureInfo.CurrentCulture = ci;
        System.Globalization.CultureInfo.CurrentUICulture = ci;

        AppResources.Culture = ci;
    }

    private sealed class AndroidUpdateInfo
    {
        public string? Version { get; set; }
        public string? ApkUrl { get; set; }
    }
}
