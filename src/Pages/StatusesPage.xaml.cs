/*
 * Shows the company's statuses to Supervisor and Admin users and blocks everyone else. The
 * constructor sets a platform-based layout first, and OnAppearing then checks the role and may
 * change that layout. When the management view is shown, a refresh syncs statuses from the server
 * into the local database. It then reads the current company's rows back from that database and
 * binds them to the list. Tapping the add button or a row pushes CreateStatusPage, with the tapped
 * row passed in for a row.
 */
using Microsoft.Maui.Controls;
using Fennorio.Models;
using Fennorio.Services;
using Fennorio.Services.Sync;

namespace Fennorio.Pages;

public partial class StatusesPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly SyncService _sync;

    /// <summary>
    /// The user's role is not known yet here, so the layout set now only depends on the platform
    /// until OnAppearing recomputes it.
    /// </summary>
    public StatusesPage()
    {
        InitializeComponent();
        _api = App.Api;
        _sync = new SyncService(_api, App.Db);
        ConfigurePlatformView();
        ButtonAddStatus.Clicked += OnAddStatusClicked;
        ButtonRefresh.Clicked += OnRefreshClicked;
    }

    /// <summary>
    /// Runs on every appearance. Only the exact role strings "Supervisor" and "Admin" pass. Any
    /// other value, including null, shows an alert, pops the page and returns before the layout or
    /// data is touched.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var role = await App.Db.GetActiveUserRoleAsync();

            if (role != "Supervisor" && role != "Admin")
            {
                await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.AccessDenied, Fennorio.Resources.Strings.AppResources.StatusesAccessDeniedMessage, Fennorio.Resources.Strings.AppResources.CommonOk);
                await Shell.Current.Navigation.PopAsync();
                return;
            }

            var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            // Desktop platforms, or an Admin on any platform, get the management view. For
            // example, a Supervisor on Android gets NonDesktopContent and no sync runs.
            var showStatusManagement =
                DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ||
                isAdmin;
            DesktopContent.IsVisible = showStatusManagement;
            NonDesktopContent.IsVisible = !showStatusManagement;

            if (showStatusManagement)
            {
                await RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "StatusesPage.OnAppearing access check failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }

    /// <summary>
    /// The default is desktop only, so an Admin on a phone sees the non-desktop view until the role
    /// check in OnAppearing finishes.
    /// </summary>
    private void ConfigurePlatformView()
    {
        var showStatusManagement =
            DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
            DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

        DesktopContent.IsVisible = showStatusManagement;
        NonDesktopContent.IsVisible = !showStatusManagement;
    }

    /// <summary>
    /// Each layout has its own status label, so both are kept in step.
    /// </summary>
    private void SetStatus(string text)
    {
        LabelStatus.Text = text;
        LabelStatusTop.Text = text;
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// The buttons are disabled before the sync and re-enabled in finally, even on failure, so no
    /// second refresh or navigation can start while one is running. Local rows are read only after
    /// the sync succeeds.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            ButtonAddStatus.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            SetStatus(Fennorio.Resources.Strings.AppResources.StatusesSyncing);

            var syncedCount = await _sync.SyncStatusesAsync(CancellationToken.None);

            SetStatus(string.Format(Fennorio.Resources.Strings.AppResources.StatusesSyncedLoadingFormat, syncedCount));

            var companyId = await GetCompanyIdAsync();
            // A null Description becomes an empty string so the bound row always holds text.
            var rows = (await App.Db.GetStatusesAsync(companyId)).Select(x => new StatusRow
            {
                Id = x.Id,
                EntityType = x.EntityType,
                Scope = x.Scope,
                Code = x.Code,
                Name = x.Name,
                Description = x.Description ?? string.Empty,
                IsActive = x.IsActive
            }).ToList();

            StatusesList.ItemsSource = rows;

            SetStatus(string.Format(Fennorio.Resources.Strings.AppResources.StatusesCountFormat, rows.Count));
        }
        catch (Exception ex)
        {
            SetStatus(Fennorio.Resources.Strings.AppResources.StatusesSyncFailed);
            await App.Log.ErrorAsync(ex, "StatusesPage.RefreshAsync failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.Statuses, ex.ToString(), Fennorio.Resources.Strings.AppResources.CommonOk);
        }
        finally
        {
            ButtonAddStatus.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
        }
    }

    /// <summary>
    /// Takes the company from the most recently updated session row that is not deleted. If there
    /// is no row or the value is null, it returns "", and GetStatusesAsync is then queried with
    /// that empty id.
    /// </summary>
    private async Task<string> GetCompanyIdAsync()
    {
        using var conn = App.Db.OpenConnection();
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                                SELECT company_id
                                FROM session
                                WHERE deleted_at_utc IS NULL
                                ORDER BY updated_at_utc DESC
                                LIMIT 1;";

        var value = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        return value?.ToString() ?? "";
    }

    private async void OnAddStatusClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.Navigation.PushAsync(new CreateStatusPage());
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "StatusesPage.OnAddStatusClicked failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.Statuses, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }

    private async void StatusesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Clearing the selection below raises this event again with an empty selection, which
            // this null check ends. Clearing also lets the same row be tapped again after
            // returning.
            var row = e.CurrentSelection.OfType<StatusRow>().FirstOrDefault();
            if (row == null)
            {
                return;
            }

            StatusesList.SelectedItem = null;
            await Shell.Current.Navigation.PushAsync(new CreateStatusPage(row));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "StatusesPage.StatusesList_SelectionChanged failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.Statuses, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }
}
