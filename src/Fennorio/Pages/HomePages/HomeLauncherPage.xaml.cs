/*
 * Shows the home launcher: a label with the active company name and a list of menu modules, where
 * transport rows carry card counts for the current session. On each appearance the page subscribes
 * to the sync monitor's TransportChanged event, which it drops again on disappearing. On first
 * appearance only, it loads the company name. It then runs a transport sync if a transport module
 * exists, and finally reloads the modules. Transport events, app resume and pull-to-refresh all
 * reuse LoadModulesAsync. Control updates go through MainThread because awaits use
 * ConfigureAwait(false) and may resume off the UI thread.
 */
using Fennorio.Models;
using Fennorio.Resources.Strings;
using System;

namespace Fennorio.Pages.HomePages;

public partial class HomeLauncherPage : ContentPage
{
    /// <summary>
    /// Minimum gap between manual refreshes; for example, a pull at 12:00:03 after one that started
    /// at 12:00:00 is ignored because 3s is less than 5s.
    /// </summary>
    private static readonly TimeSpan ManualRefreshCooldown = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Guards the company name load so it runs once per page instance, not on every return to the
    /// page.
    /// </summary>
    private bool _loadedOnce;
    private bool _isManualRefreshRunning;
    /// <summary>
    /// MinValue makes the first pull always pass the cooldown check.
    /// </summary>
    private DateTime _lastManualRefreshAtUtc = DateTime.MinValue;

    public HomeLauncherPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (Shell.Current is AppShell appShell)
        {
            // Removing before adding keeps repeated appearances from stacking duplicate handlers.
            appShell.DesktopSyncMonitor.TransportChanged -= OnTransportChanged;
            appShell.DesktopSyncMonitor.TransportChanged += OnTransportChanged;
        }

        if (!_loadedOnce)
        {
            _loadedOnce = true;
            await LoadCompanyNameAsync().ConfigureAwait(false);
        }

        try
        {
            // The list is fetched here only to decide whether to sync; LoadModulesAsync fetches it
            // again afterwards.
            List<AppMenuModuleRow> modules = await App.Db.GetAppMenuModulesAsync().ConfigureAwait(false);
            // The match ignores case, so a code of "Transport" also triggers the sync.
            bool hasTransport = modules.Exists(module =>
                string.Equals(module.Code, "transport", StringComparison.OrdinalIgnoreCase));

            if (hasTransport)
            {
                await Services.Sync.SyncBootstrapper
                    .RunTransportIfChangedAsync(CancellationToken.None)
                    .ConfigureAwait(false);
            }
            else
            {
                await App.Log.InfoAsync("HomeLauncherPage: Transport access not available. Transport domain check skipped.")
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A failed sync check is only logged, and execution still reaches the module reload
            // below.
            await App.Log.ErrorAsync(ex, "HomeLauncherPage: Transport domain check failed.")
                .ConfigureAwait(false);
        }

        await LoadModulesAsync().ConfigureAwait(false);
    }

    protected override void OnDisappearing()
    {
        if (Shell.Current is AppShell appShell)
        {
            // Without this, a hidden page would keep reloading its modules on every transport
            // change.
            appShell.DesktopSyncMonitor.TransportChanged -= OnTransportChanged;
        }

        base.OnDisappearing();
    }

    /// <summary>
    /// The handler is async void, so it catches everything to keep exceptions from escaping into
    /// the event source.
    /// </summary>
    private async void OnTransportChanged(object? sender, EventArgs e)
    {
        try
        {
            await App.Log.InfoAsync("HomeLauncherPage: TransportChanged received. Reloading modules.")
                .ConfigureAwait(false);

            await LoadModulesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "HomeLauncherPage: TransportChanged UI refresh failed.")
                .ConfigureAwait(false);
        }
    }

    private async Task LoadCompanyNameAsync()
    {
        try
        {
            string? activeCompanyName = await App.Db.GetActiveCompanyNameAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // A null, empty or whitespace name falls back to the no-data text.
                CompanyNameLabel.Text = string.IsNullOrWhiteSpace(activeCompanyName)
                    ? $"{AppResources.HomeCompanyLabel}: {AppResources.HomeCompanyNoData}"
                    : $"{AppResources.HomeCompanyLabel}: {activeCompanyName}";
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On failure the label still gets the no-data text rather than keeping its designer
            // value.
            await App.Log.ErrorAsync(ex, "HomeLauncherPage.LoadCompanyNameAsync failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                CompanyNameLabel.Text = $"{AppResources.HomeCompanyLabel}: {AppResources.HomeCompanyNoData}";
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fetches the modules and the session card counts, stamps the counts onto every row whose code
    /// is transport, then binds the list and toggles between the list and the empty-state label.
    /// </summary>
    private async Task LoadModulesAsync()
    {
        try
        {
            List<AppMenuModuleRow> modules = await App.Db.GetAppMenuModulesAsync().ConfigureAwait(false);
            (int newCount, int orderedCount, int loadedCount) = await App.Db.GetCardsCountsForCurrentSessionAsync().ConfigureAwait(false);

            if (modules is not null)
            {
                foreach (AppMenuModuleRow module in modules)
                {
                    if (string.Equals(module.Code, "transport", StringComparison.OrdinalIgnoreCase))
                    {
                        module.TransportNewCount = newCount;
                        module.TransportOrderedCount = orderedCount;
                        module.TransportLoadedCount = loadedCount;
                    }
                }
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ModulesCollection.ItemsSource = modules;

                // A null or empty list shows the empty-state label instead of the collection.
                bool hasData = modules is not null && modules.Count > 0;
                ModulesCollection.IsVisible = hasData;
                EmptyStateLabel.IsVisible = !hasData;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "HomeLauncherPage.LoadModulesAsync failed.").ConfigureAwait(false);

            // The error path overwrites the empty-state text with the load-error text and then
            // shows an alert.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                ModulesCollection.IsVisible = false;
                EmptyStateLabel.IsVisible = true;
                EmptyStateLabel.Text = AppResources.HomeModulesLoadErrorState;

                await DisplayAlertAsync(
                    AppResources.CommonError,
                    AppResources.HomeModulesLoadErrorMessage,
                    AppResources.CommonOk);
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reloads only the modules; the company name and the transport sync are not repeated.
    /// </summary>
    internal async Task ReloadAfterAppResumeAsync()
    {
        await LoadModulesAsync();
    }

    private async void OnRefreshRequested(object? sender, EventArgs e)
    {
        // The RefreshView is needed so the finally block can stop its spinner.
        if (sender is not RefreshView refreshView)
            return;

        try
        {
            // Early returns inside the try still run the finally block, which clears the refresh
            // indicator.
            if (_isManualRefreshRunning)
                return;

            DateTime nowUtc = DateTime.UtcNow;
            if (nowUtc - _lastManualRefreshAtUtc < ManualRefreshCooldown)
                return;

            _isManualRefreshRunning = true;
            // The timestamp is taken before the sync, so a refresh that fails still starts the
            // cooldown.
            _lastManualRefreshAtUtc = nowUtc;

            // A full sync pass runs first so the reloaded modules and counts reflect fresh data.
            await Services.Sync.SyncBootstrapper.RunOnceAsync(CancellationToken.None);
            await LoadModulesAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "HomeLauncherPage: manual refresh failed.");

            // The exception message is appended to the localized failure text.
            await DisplayAlertAsync(
                AppResources.CommonError,
                AppResources.HomeRefreshFailed + " " + ex.Message,
                AppResources.CommonOk);
        }
        finally
        {
            _isManualRefreshRunning = false;
            refreshView.IsRefreshing = false;
        }
    }

    private async void OnModuleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is not AppMenuModuleRow module)
            return;

        await OpenModuleAsync(module);
    }

    private async Task OpenModuleAsync(AppMenuModuleRow module)
    {
        // Normalizes the code, so " Transport " becomes "transport" and a null code becomes empty,
        // which falls to the default branch.
        string moduleCode = (module.Code ?? string.Empty).Trim().ToLowerInvariant();

        try
        {
            switch (moduleCode)
            {
                case "emergencies":
                    // Emergencies needs confirmation; choosing Cancel returns without navigating.
                    bool shouldContinueEmergencies = await DisplayAlertAsync(
                        AppResources.HomeEmergenciesWarningTitle,
                        AppResources.HomeEmergenciesWarningMessage,
                        AppResources.Continue,
                        AppResources.Cancel);

                    if (!shouldContinueEmergencies)
                        return;

                    await Shell.Current.GoToAsync("EmTicketPage");
                    return;

                case "transport":
                    await Shell.Current.GoToAsync("TransportRequestsPage");
                    return;

                case "administration":
                    await DisplayAlertAsync(
                        AppResources.Administration,
                        AppResources.HomeAdministrationNotReady,
                        AppResources.CommonOk);
                    return;

                // Any unrecognized or empty code shows the module's name with a missing-navigation
                // message.
                default:
                    await DisplayAlertAsync(
                        AppResources.HomeModuleTitle,
                        AppResources.HomeModuleNavigationMissing + " " + module.Name,
                        AppResources.CommonOk);
                    return;
            }
        }
        catch (Exception ex)
        {
            // Navigation failures are logged with the normalized code and reported through a
            // generic alert.
            await App.Log.ErrorAsync(ex, "HomeLauncherPage navigation failed. moduleCode=" + moduleCode);

            await DisplayAlertAsync(
                AppResources.CommonError,
                AppResources.HomeModuleOpenFailed,
                AppResources.CommonOk);
        }
    }
}
