/*
 * Shows transport requests from the local database, filtered by a status tab and free-text search,
 * with two other modes: deleted requests, and a date-range search of completed ones. On appearing
 * it loads local rows, runs a push and a sync, reports any pending edit conflict, then reloads so
 * synced changes appear. Tab switches and search typing only refilter the cached _allRows array in
 * memory. The deleted and completed-date modes query the database and bind their results directly.
 * Manual refresh runs a sync guarded by a running flag and a five-minute cooldown.
 */
using System.Linq;
using System.Threading;
using Microsoft.Maui.Devices;
using Fennorio.Resources.Strings;
using Fennorio.Services.Sync;
using Fennorio.Services.Transport;

namespace Fennorio.Pages.Transport;

public partial class TransportRequestsPage : ContentPage
{
    /// <summary>
    /// Cache of the last loaded non-deleted rows (up to 200) that ApplyFilters refilters in memory;
    /// it starts empty, so filtering before the first load shows an empty list.
    /// </summary>
    private Fennorio.Models.Transport.TransportRequestRow[] _allRows = Array.Empty<Fennorio.Models.Transport.TransportRequestRow>();
    /// <summary>
    /// Tab currently shown, compared case-insensitively with each row's Status; switching to a
    /// different value clears the search text.
    /// </summary>
    private string _activeStatus = "new";
    /// <summary>
    /// While true, LoadLocalAsync loads deleted rows instead of refreshing _allRows; only
    /// ShowByStatus clears it, so resume and reappearing keep the deleted view.
    /// </summary>
    private bool _showDeletedOnly;
    private bool _isManualRefreshRunning;
    /// <summary>
    /// Lets the date pickers get their default range only on the first toggle, so later user
    /// choices are not overwritten.
    /// </summary>
    private bool _completedSearchDatesInitialized;
    private static readonly TimeSpan ManualRefreshCooldown = TimeSpan.FromSeconds(300);
    /// <summary>
    /// MinValue makes the first manual refresh pass the cooldown check, since now minus MinValue
    /// far exceeds five minutes.
    /// </summary>
    private DateTime _lastManualRefreshAtUtc = DateTime.MinValue;

    public TransportRequestsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sync errors are logged and swallowed so an offline device still shows local data. The
    /// conflict check comes after the sync because the sync may record a conflict, and the second
    /// load shows rows the sync brought in.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // 1. Аввал маълумоти локалиро зуд бор кун
        await LoadLocalAsync();

        // 2. Баъд синк (автоматик push + sync)
        try
        {
            // Neither call gets a cancellation token, so leaving the page does not stop them.
            await SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);
            await SyncBootstrapper.RunTransportIfChangedAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TransportRequestsPage: transport sync on appearing failed.");
            // Хабар намебарорем (APK-friendly — ҳангоми оффлайн беҳтар хомӯш бошад)
        }

        // 3. Агар conflict буд – хабар додан
        var conflict = TransportConflictState.Take();
        // When no editor name is recorded, a generic other-user text is shown instead.
        if (conflict is not null)
        {
            var editor = string.IsNullOrWhiteSpace(conflict.UpdatedByDisplayName)
                ? AppResources.TransportConflictOtherUser
                : conflict.UpdatedByDisplayName;
            await DisplayAlertAsync(
                AppResources.TransportConflictTitle,
                string.Format(AppResources.TransportConflictMessageFormat, editor),
                AppResources.CommonOk);
        }

        // 4. Сипас локалё дубора бор кун (то синк навро ворид кард бошад)
        await LoadLocalAsync();
    }

    /// <summary>
    /// In deleted mode the list is bound straight to up to 200 deleted rows, bypassing status and
    /// search filters; otherwise _allRows is replaced and the active tab's filter reapplied.
    /// </summary>
    private async Task LoadLocalAsync()
    {
        if (_showDeletedOnly)
        {
            var deletedRows = await App.Db.GetDeletedTransportRequestsAsync(200);
            TransportRequestsCollection.ItemsSource = deletedRows;
            return;
        }

        _allRows = await App.Db.GetTransportRequestListAsync(200);
        ShowByStatus(_activeStatus);
    }

    /// <summary>
    /// Пас аз баргаштани барнома ба пешзамина рӯйхати локалиро дубора бор мекунад.
    /// </summary>
    internal async Task ReloadAfterAppResumeAsync()
    {
        await LoadLocalAsync();
    }

    /// <summary>
    /// Always leaves deleted mode. On the completed tab the normal search bar is hidden and the
    /// date-search container and toggle are shown. Other tabs hide those and close the panel, while
    /// the completed tab keeps the panel open or closed as it was.
    /// </summary>
    private void ShowByStatus(string status)
    {
        _showDeletedOnly = false;
        var statusChanged = !string.Equals(_activeStatus, status, StringComparison.OrdinalIgnoreCase);
        if (statusChanged)
        {
            TransportSearchBar.Text = string.Empty;
        }

        _activeStatus = status;
        var showCompletedSearch = string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase);
        if (showCompletedSearch)
            TransportSearchBar.IsVisible = false;
        else if (statusChanged)
        {
            // Best-effort: avoid WinUI keyboard focus/caret errors from both SearchBar
            // and Entry when toggling visibility due to TextChanged on tab switch.
            TransportSearchBar.IsVisible = false;
            // Showing the bar again on the next dispatcher pass, after hiding it, is the
            // best-effort workaround described above.
            Dispatcher.Dispatch(() => TransportSearchBar.IsVisible = true);
        }
        else
        {
            TransportSearchBar.IsVisible = true;
        }

        CompletedSearchContainer.IsVisible = showCompletedSearch;
        CompletedSearchToggleButton.IsVisible = showCompletedSearch;
        if (!showCompletedSearch)
            CompletedSearchPanel.IsVisible = false;
        ApplyFilters();
        SetActiveFilter(status);
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyFilters();
    }

    private void OnTransportSearchButtonPressed(object? sender, EventArgs e)
    {
        TransportSearchBar.Unfocus();
    }

    /// <summary>
    /// Example: tab "ordered" and search " acme " trims to "acme"; a row with Status "Ordered" and
    /// Client "ACME Ltd" matches, since both comparisons ignore case. RequestNo is searched as
    /// text, so "12" also matches request 312.
    /// </summary>
    private void ApplyFilters()
    {
        var searchText = TransportSearchBar.Text?.Trim();

        var filtered = _allRows
            .Where(x => string.Equals(x.Status, _activeStatus, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            filtered = filtered.Where(x =>
                ContainsSearchText(x.RequestNo?.ToString(), searchText) ||
                ContainsSearchText(x.Client, searchText) ||
                ContainsSearchText(x.CarrierName, searchText) ||
                ContainsSearchText(x.LoadingAddress, searchText) ||
                ContainsSearchText(x.UnloadingAddress, searchText) ||
                ContainsSearchText(x.RequestedByName, searchText) ||
                ContainsSearchText(x.AcceptedByName, searchText));
        }

        TransportRequestsCollection.ItemsSource = filtered.ToArray();
    }

    /// <summary>
    /// Null or blank field values never match, so rows missing a field are judged only by their
    /// other fields.
    /// </summary>
    private static bool ContainsSearchText(string? value, string searchText)
        => !string.IsNullOrWhiteSpace(value) &&
           value.Contains(searchText, StringComparison.OrdinalIgnoreCase);

    private void OnNewClicked(object sender, EventArgs e)
    {
        ShowByStatus("new");
    }

    private void OnOrderedClicked(object sender, EventArgs e)
    {
        ShowByStatus("ordered");
    }

    private void OnLoadedClicked(object sender, EventArgs e)
    {
        ShowByStatus("loaded");
    }

    private void OnCompletedClicked(object sender, EventArgs e)
    {
        ShowByStatus("completed");
    }

    private void OnCancelledClicked(object sender, EventArgs e)
    {
        ShowByStatus("cancelled");
    }

    /// <summary>
    /// The choice is matched against the same resource strings used to build the sheet. A dismissed
    /// sheet or Cancel does nothing.
    /// </summary>
    private async void OnMoreClicked(object sender, EventArgs e)
    {
        var selected = await DisplayActionSheetAsync(
            AppResources.TransportMore,
            AppResources.Cancel,
            null,
            AppResources.TransportReports,
            AppResources.TransportStatusCancelled,
            AppResources.TransportDeleted);

        if (string.IsNullOrWhiteSpace(selected)
            || string.Equals(selected, AppResources.Cancel, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (string.Equals(selected, AppResources.TransportReports, StringComparison.OrdinalIgnoreCase))
        {
            OnReportsClicked(this, EventArgs.Empty);
            return;
        }

        if (string.Equals(selected, AppResources.TransportStatusCancelled, StringComparison.OrdinalIgnoreCase))
        {
            ShowByStatus("cancelled");
            return;
        }

        if (string.Equals(selected, AppResources.TransportDeleted, StringComparison.OrdinalIgnoreCase))
        {
            // The flag is set before LoadLocalAsync so that call loads deleted rows. The four tab
            // buttons are dimmed because no status tab is active.
            _showDeletedOnly = true;
            TransportSearchBar.IsVisible = false;
            CompletedSearchContainer.IsVisible = false;
            CompletedSearchToggleButton.IsVisible = false;
            CompletedSearchPanel.IsVisible = false;
            ButtonNew.Opacity = 0.6;
            ButtonOrdered.Opacity = 0.6;
            ButtonLoaded.Opacity = 0.6;
            ButtonCompleted.Opacity = 0.6;
            await LoadLocalAsync();
        }
    }

    private void OnCompletedSearchToggleClicked(object? sender, EventArgs e)
    {
        // Default range is today back 90 days.
        if (!_completedSearchDatesInitialized)
        {
            var today = DateTime.Today;
            CompletedToDatePicker.Date = today;
            CompletedFromDatePicker.Date = today.AddDays(-90);
            _completedSearchDatesInitialized = true;
        }

        CompletedSearchPanel.IsVisible = !CompletedSearchPanel.IsVisible;
    }

    /// <summary>
    /// Example: picking the same day for From and To gives midnight of that day and, as the
    /// exclusive end, the next midnight, so exactly one local day is searched. Both bounds are
    /// converted to UTC, and one tick is taken off the end to make an inclusive upper bound. The
    /// invalid-period alert appears only when To is earlier than From.
    /// </summary>
    private async void OnCompletedSearchClicked(object? sender, EventArgs e)
    {
        if (!CompletedFromDatePicker.Date.HasValue || !CompletedToDatePicker.Date.HasValue)
            return;

        var fromLocal = CompletedFromDatePicker.Date.Value;
        var toLocalExclusive = CompletedToDatePicker.Date.Value.AddDays(1);
        if (toLocalExclusive <= fromLocal)
        {
            await DisplayAlertAsync(
                AppResources.TransportReportInvalidPeriodTitle,
                AppResources.TransportReportInvalidPeriodMessage,
                AppResources.CommonOk);
            return;
        }

        var fromUtc = DateTime.SpecifyKind(fromLocal, DateTimeKind.Local).ToUniversalTime();
        var toUtcExclusive = DateTime.SpecifyKind(toLocalExclusive, DateTimeKind.Local).ToUniversalTime();
        var toInclusive = toUtcExclusive.AddTicks(-1);
        var searchText = CompletedSearchEntry.Text?.Trim();
        var rows = await App.Db.SearchCompletedTransportRequestsAsync(fromUtc, toInclusive, searchText, 200);
        TransportRequestsCollection.ItemsSource = rows;
    }

    /// <summary>
    /// All four buttons are dimmed first, then the matching one is made opaque; "cancelled" has no
    /// tab button here, so all stay dimmed.
    /// </summary>
    private void SetActiveFilter(string status)
    {
        ButtonNew.Opacity = 0.6;
        ButtonOrdered.Opacity = 0.6;
        ButtonLoaded.Opacity = 0.6;
        ButtonCompleted.Opacity = 0.6;

        switch (status)
        {
            case "new":
                ButtonNew.Opacity = 1.0;
                break;
            case "ordered":
                ButtonOrdered.Opacity = 1.0;
                break;
            case "loaded":
                ButtonLoaded.Opacity = 1.0;
                break;
            case "completed":
                ButtonCompleted.Opacity = 1.0;
                break;
        }
    }

    private async void OnCreateTransportRequestClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(CreateTransportRequestPage));
    }

    private async void OnReportsClicked(object? sender, EventArgs e)
    {
        // Reports open only on WinUI and MacCatalyst; every other platform gets a desktop-only
        // message instead.
        if (DeviceInfo.Platform != DevicePlatform.WinUI &&
            DeviceInfo.Platform != DevicePlatform.MacCatalyst)
        {
            await DisplayAlertAsync(
                AppResources.TransportReports,
                AppResources.TransportReportsDesktopOnly,
                AppResources.CommonOk);
            return;
        }

        await Shell.Current.GoToAsync(nameof(TransportReportsPage));
    }

    private async void OnTransportRequestSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = e.CurrentSelection.FirstOrDefault() as Fennorio.Models.Transport.TransportRequestRow;
        if (selected is null)
            return;

        // Clearing the selection lets the same row be tapped again; the handler then runs again
        // with an empty selection and returns at the null check.
        TransportRequestsCollection.SelectedItem = null;
        // The row's local Id is passed as the localId query parameter of the details route.
        await Shell.Current.GoToAsync($"{nameof(TransportRequestDetailsPage)}?localId={selected.Id}");
    }

    private async void OnWindowsRefreshClicked(object? sender, EventArgs e)
    {
        await RunManualRefreshAsync();
    }

    private async void OnRefreshRequested(object? sender, EventArgs e)
    {
        // The finally block stops the spinner even when the refresh is skipped by the cooldown or
        // the running flag, or when it fails.
        if (sender is not RefreshView rv) return;
        try
        {
            await RunManualRefreshAsync();
        }
        finally
        {
            rv.IsRefreshing = false;
        }
    }

    /// <summary>
    /// Skipped refreshes return silently. The running flag stops overlapping runs from the Windows
    /// button and pull-to-refresh.
    /// </summary>
    private async Task RunManualRefreshAsync()
    {
        if (_isManualRefreshRunning)
            return;

        var now = DateTime.UtcNow;
        if (now - _lastManualRefreshAtUtc < ManualRefreshCooldown)
            return;

        _isManualRefreshRunning = true;
        // The timestamp is recorded before the sync starts, so a failed refresh also starts the
        // five-minute cooldown.
        _lastManualRefreshAtUtc = now;
        try
        {
            await SyncBootstrapper.RunTransportRelatedSyncAsync(CancellationToken.None);
            await LoadLocalAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TransportRequestsPage: manual refresh failed.");
            // The exception message is added to the localized text so the user sees the cause.
            await DisplayAlertAsync(AppResources.CommonError, AppResources.TransportManualRefreshFailed + " " + ex.Message, AppResources.CommonOk);
        }
        finally
        {
            _isManualRefreshRunning = false;
        }
    }
}
