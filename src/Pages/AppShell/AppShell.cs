/*
 * Hosts the app's top-level shell: the constructor registers push-navigation routes and subscribes
 * once to a sync monitor's update and backend-status events. Each time the shell appears it starts
 * that monitor, loads the active user's name and role from the local database, records the
 * version, platform and a persisted device identifier, and pings the backend to colour a status
 * dot. The monitor is stopped when the shell disappears, so Start and Stop follow appearance. The
 * bindable properties raise change notifications only on a real change, and the shell binds to
 * itself. A three-dots menu opens settings or transport templates, or logs out, clearing local
 * state whatever the backend logout does.
 */
using System.Text.Json;
using Fennorio.Pages;
using Fennorio.Pages.EmTicketPages;
using Fennorio.Pages.Transport;
using Fennorio.Services;
using static Fennorio.Services.ApiClient;
using Fennorio.Services.Sync;

namespace Fennorio;

public partial class AppShell : Shell
{
    private string _currentUserName = string.Empty;
    private readonly CheckOnlineService _checkOnlineService;
    /// <summary>
    /// Created with the shell and exposed through the DesktopSyncMonitor property; its event
    /// handlers are attached in the constructor, while Start and Stop are tied to OnAppearing and
    /// OnDisappearing.
    /// </summary>
    private readonly DesktopSyncMonitor _desktopSyncMonitor = new();
    private bool _isSupervisor;
    private bool _isAdmin;
    private string _appVersion = string.Empty;
    private string _appPlatform = string.Empty;
    private string _deviceId = string.Empty;

    public DesktopSyncMonitor DesktopSyncMonitor => _desktopSyncMonitor;
    public bool IsSupervisor
    {
        get => _isSupervisor;
        private set
        {
            // The equality guard skips OnPropertyChanged when the same value is assigned again, as
            // happens when OnAppearing sets the same role on every appearance; the other setters
            // follow the same pattern.
            if (_isSupervisor == value)
            {
                return;
            }

            _isSupervisor = value;
            OnPropertyChanged(nameof(IsSupervisor));
        }
    }

    public bool IsAdmin
    {
        get => _isAdmin;
        private set
        {
            if (_isAdmin == value)
            {
                return;
            }

            _isAdmin = value;
            OnPropertyChanged(nameof(IsAdmin));
        }
    }

    public string AppVersion
    {
        get => _appVersion;
        private set
        {
            if (_appVersion == value)
            {
                return;
            }

            _appVersion = value;
            OnPropertyChanged(nameof(AppVersion));
        }
    }

    public string AppPlatform
    {
        get => _appPlatform;
        private set
        {
            if (_appPlatform == value)
            {
                return;
            }

            _appPlatform = value;
            OnPropertyChanged(nameof(AppPlatform));
        }
    }

    public string DeviceId
    {
        get => _deviceId;
        private set
        {
            if (_deviceId == value)
            {
                return;
            }

            _deviceId = value;
            OnPropertyChanged(nameof(DeviceId));
        }
    }

    public AppShell()
    {
        InitializeComponent();
        // The shell is its own binding context, so bindings on it resolve against IsSupervisor,
        // CurrentUserName, AppVersion and the other properties here.
        BindingContext = this;
        _checkOnlineService = new CheckOnlineService();

        // Handlers are attached once per shell instance rather than in OnAppearing, so repeated
        // appearances don't stack duplicate handlers.
        _desktopSyncMonitor.UpdateAvailable += OnUpdateAvailable;
        _desktopSyncMonitor.BackendStatusChanged += OnBackendStatusChanged;

        // Each route is registered once per shell instance, after which the page type can be
        // reached by its name through Shell navigation.
        Routing.RegisterRoute(nameof(SubmitTicketPage), typeof(SubmitTicketPage));
        Routing.RegisterRoute(nameof(TicketDetailsPage), typeof(TicketDetailsPage));
        Routing.RegisterRoute(nameof(EmTicketPage), typeof(Pages.EmTicketPages.EmTicketPage));
        Routing.RegisterRoute(nameof(TransportRequestsPage), typeof(TransportRequestsPage));
        Routing.RegisterRoute(nameof(CreateTransportRequestPage), typeof(CreateTransportRequestPage));
        Routing.RegisterRoute(nameof(TransportRequestDetailsPage), typeof(TransportRequestDetailsPage));
        Routing.RegisterRoute(nameof(TransportRequestCommentsPage), typeof(TransportRequestCommentsPage));
        Routing.RegisterRoute(nameof(EditTransportRequestPage), typeof(EditTransportRequestPage));
        Routing.RegisterRoute(nameof(TransportReportsPage), typeof(TransportReportsPage));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await App.Log!.InfoAsync("AppShell.OnAppearing started.");

        // The monitor is started before the database and network awaits, so it runs while the rest
        // of the setup is still in progress.
        _desktopSyncMonitor.Start();

        CurrentUserName = await App.Db!.GetActiveUserDisplayNameAsync();
        var currentRole = await App.Db!.GetActiveUserRoleAsync();
        // Admin also counts as supervisor. The role is trimmed and compared case-insensitively, so
        // " admin " gives true. A null role makes the ?. chain yield null, which compares unequal
        // to both strings and gives false.
        IsSupervisor = string.Equals(currentRole?.Trim(), "Supervisor", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(currentRole?.Trim(), "Admin", System.StringComparison.OrdinalIgnoreCase);

        AppVersion = AppInfo.VersionString;
        AppPlatform = DeviceInfo.Platform.ToString();

        // The device id is created once and kept in Preferences, so it stays the same across
        // launches. A stored value that is empty or only whitespace counts as missing and is
        // replaced. Format "N" gives 32 hex digits with no hyphens.
        var deviceId = Preferences.Get("device_id", string.Empty);
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            deviceId = Guid.NewGuid().ToString("N");
            Preferences.Set("device_id", deviceId);
        }

        DeviceId = deviceId;
        // The returned task is discarded, so push registration runs alongside the backend ping
        // below instead of delaying it.
        _ = Fennorio.Services.Notifications.PushNotificationsPlatform.OnSignedInAsync(deviceId);

        await RefreshBackendStatusAsync();
    }

    protected override void OnDisappearing()
    {
        // Stop is called before the base handler, mirroring Start in OnAppearing.
        _desktopSyncMonitor.Stop();
        base.OnDisappearing();
    }

    public string CurrentUserName
    {
        get => _currentUserName;
        private set
        {
            if (_currentUserName == value)
                return;

            _currentUserName = value;
            OnPropertyChanged(nameof(CurrentUserName));
        }
    }

    /// <summary>
    /// The value is read from environment.json on every get and is not cached. A missing file,
    /// malformed JSON, a missing "environment" property or a non-string value all end in false,
    /// either through the early return or through the catch. For example,
    /// {"environment":"Development"} gives true.
    /// </summary>
    public bool IsDevelopmentMode
    {
        get
        {
            try
            {
                var envPath = Path.Combine(FileSystem.AppDataDirectory, "environment.json");
                if (!File.Exists(envPath))
                    return false;

                using var doc = JsonDocument.Parse(File.ReadAllText(envPath));
                var env = doc.RootElement.GetProperty("environment").GetString();
                return env?.Equals("development", StringComparison.OrdinalIgnoreCase) == true;
            }
            catch
            {
                return false;
            }
        }
    }

    private void OnBackendStatusChanged(bool isOnline)
    {
        // The colour change is posted to the main thread because UI elements must be updated
        // there, whichever thread raises the event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            BackendStatusDot.Color = isOnline ? Colors.Green : Colors.Red;
        });
    }

    private async void OnUpdateAvailable(AppUpdateCheckResult update)
    {
        // Errors from the dialogs, the download or the logging are caught and logged here, because
        // the async void handler has no caller to observe them.
        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var installUpdate = await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.NewVersionAvailable,
                    $"{Fennorio.Resources.Strings.AppResources.CurrentVersion}: {update.CurrentVersion}\n{Fennorio.Resources.Strings.AppResources.NewVersion}: {update.LatestVersion}\n\n{Fennorio.Resources.Strings.AppResources.InstallUpdateQuestion}",
                    Fennorio.Resources.Strings.AppResources.Install,
                    Fennorio.Resources.Strings.AppResources.Cancel);

                // Declining only writes a log entry; no download starts.
                if (!installUpdate)
                {
                    await App.Log!.InfoAsync($"App update declined by user. Version={update.LatestVersion}.");

                    return;
                }

                await App.Log!.InfoAsync($"App update accepted by user. Version={update.LatestVersion}.");

                var installer = new AppUpdateService();
                // CancellationToken.None means this download cannot be cancelled from here. Only a
                // failed result is shown to the user; a successful result shows nothing further in
                // this method.
                var result = await installer.DownloadUpdateZipAsync(update, CancellationToken.None);
                if (!result.Success)
                {
                    await App.Log!.InfoAsync($"App update installation failed. Error={result.ErrorMessage}");

                    await DisplayAlertAsync(
                        Fennorio.Resources.Strings.AppResources.Update,
                        $"{Fennorio.Resources.Strings.AppResources.UpdateInstallFailed}\n\n{result.ErrorMessage}",
                        Fennorio.Resources.Strings.AppResources.OK);
                }
            });
        }
        catch (Exception ex)
        {
            await App.Log!.ErrorAsync(ex, "AppShell.OnUpdateAvailable failed.");
        }
    }

    /// <summary>
    /// The method both colours the dot and returns the ping result, so callers can also act on
    /// connectivity. The token passed to PingAsync is cancelled after 9 seconds.
    /// </summary>
    public async Task<bool> RefreshBackendStatusAsync()
    {
        await App.Log!.InfoAsync("AppShell.RefreshBackendStatusAsync started.");

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(9));
        var hasBackendConnection = await _checkOnlineService.PingAsync(cts.Token);

        await App.Log!.InfoAsync($"AppShell.RefreshBackendStatusAsync ping result={hasBackendConnection}.");

        // The main-thread update is awaited, so the dot is already set when the following log line
        // is written and the value is returned.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            BackendStatusDot.Color = hasBackendConnection ? Colors.Green : Colors.Red;
        });

        await App.Log!.InfoAsync($"AppShell.RefreshBackendStatusAsync dot set to {(hasBackendConnection ? "Green" : "Red")}.");

        return hasBackendConnection;
    }

    private async void OnHomeClicked(object sender, EventArgs e)
    {
        // The "//" prefix makes this an absolute Shell route, which navigates to HomeLauncherPage
        // as a root rather than pushing it onto the current stack.
        await Shell.Current.GoToAsync("//HomeLauncherPage");
    }

    private async void OnMenuDotsClicked(object sender, EventArgs e)
    {
        var settingsText = Fennorio.Resources.Strings.AppResources.Settings;
        var additionalButton1Text = Fennorio.Resources.Strings.AppResources.AdditionalButton1;
        var templatesText = Fennorio.Resources.Strings.AppResources.TransportTemplates;
        var logoutText = Fennorio.Resources.Strings.AppResources.Logout;
        var cancelText = Fennorio.Resources.Strings.AppResources.Cancel;

        // Passing null for the destruction button shows no destructive option. The returned value
        // is the text of the chosen button, so the branches below compare it against the same
        // localized strings.
        var selectedAction = await DisplayActionSheetAsync(
            Fennorio.Resources.Strings.AppResources.Menu,
            cancelText,
            null,
            settingsText,
            templatesText,
            logoutText);

        // A dismissed sheet yields null or empty, which is handled like Cancel.
        if (string.IsNullOrWhiteSpace(selectedAction) || selectedAction == cancelText)
        {
            return;
        }

        if (selectedAction == settingsText)
        {
            // The page receives the name and supervisor flag as they stand when it is pushed, not
            // live-bound values.
            await Shell.Current.Navigation.PushAsync(new Pages.SettingsPage(CurrentUserName, IsSupervisor));
            return;
        }

        if (selectedAction == additionalButton1Text)
        {
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.Menu, Fennorio.Resources.Strings.AppResources.AdditionalButton1Placeholder, Fennorio.Resources.Strings.AppResources.OK);
            return;
        }

        if (selectedAction == templatesText)
        {
            await Shell.Current.Navigation.PushAsync(new Pages.Transport.TransportTemplatesPage());
            return;
        }

        if (selectedAction == logoutText)
        {
            try
            {
                var companyId = await App.Db!.GetActiveCompanyIdAsync();
                var refreshToken = await App.Db!.GetActiveRefreshTokenAsync();

                // Revoking the backend session needs both the company id and the refresh token. If
                // either is missing, only the local logout in finally runs.
                if (!string.IsNullOrWhiteSpace(companyId) && !string.IsNullOrWhiteSpace(refreshToken))
                {
                    await App.Api!.LogoutAsync(new LogoutRequest
                    {
                        CompanyId = companyId,
                        RefreshToken = refreshToken
                    }, CancellationToken.None);

                    await App.Log!.InfoAsync("AppShell logout: backend session revoked.");
                }
                else
                {
                    await App.Log!.InfoAsync("AppShell logout: backend logout skipped because session data is missing.");
                }
            }
            catch (Exception ex)
            {
                await App.Log!.ErrorAsync(ex, "AppShell logout: backend logout failed; continuing with local logout.");
            }
            finally
            {
                // This runs whether the backend call succeeded, was skipped or threw. The API
                // client's bearer token is set to null first, then the local session is logged
                // out, and then the window's root page is replaced.
                App.Api!.SetBearerToken(null);
                await App.Db!.LogoutAsync();

                // When the shell is not attached to a window, the page swap is skipped and only
                // the token and database logout take effect.
                if (Window != null)
                {
                    Window.Page = new NavigationPage(new LoginPage());
                }
            }
        }
    }
}
