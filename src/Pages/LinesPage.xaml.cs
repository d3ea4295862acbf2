/*
 * Shows the lines stored in the local database, filtered by plant and sorted by name. OnAppearing
 * first reads the active user's role and leaves the page unless the role is Supervisor or Admin.
 * It then picks the desktop or non-desktop layout and, for the desktop layout, calls RefreshAsync.
 * RefreshAsync syncs lines through SyncService and then calls LoadLinesAsync, which reloads
 * _allLines and the plant picker and then calls ApplyLineFilter. Sort and filter changes only
 * re-run ApplyLineFilter over the cached _allLines, and tapping a row or the add button opens
 * CreateLinePage.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Fennorio.Services.Sync;
using Fennorio.Services;
using Fennorio.Models;

namespace Fennorio.Pages;

public partial class LinesPage : ContentPage
{
    /// <summary>
    /// One picker entry; the entry with an empty Id means all plants and turns off plant filtering
    /// in ApplyLineFilter.
    /// </summary>
    private sealed class PlantFilterItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    private readonly ApiClient _api;
    private readonly SyncService _sync;
    private bool _sortNameAscending = true;
    /// <summary>
    /// True while LoadPlantFilterAsync swaps the picker's items, so the SelectedIndexChanged events
    /// raised by that swap don't filter against a half-rebuilt picker; LoadLinesAsync applies the
    /// filter itself afterwards.
    /// </summary>
    private bool _isLoadingPlantFilter;
    /// <summary>
    /// Unfiltered rows from the last load, replaced as a whole by LoadLinesAsync; sorting and
    /// filtering read only this cache.
    /// </summary>
    private List<LineRow> _allLines = new();

    public LinesPage()
    {
        InitializeComponent();
        _api = App.Api;
        _sync = new SyncService(_api, App.Db);

        // Chooses the layout from the platform alone; OnAppearing sets it again once the role is
        // known, because admins get the desktop layout on any platform.
        ConfigurePlatformView();
        ButtonAddLine.Clicked += OnAddLineClicked;
        ButtonRefresh.Clicked += OnRefreshClicked;
        ButtonSortName.Clicked += OnSortNameClicked;
        PickerPlantFilter.SelectedIndexChanged += OnPlantFilterChanged;
        ButtonClearPlantFilter.Clicked += OnClearPlantFilterClicked;
        UpdateSortButtonText();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var role = await App.Db.GetActiveUserRoleAsync();
            // Only the exact strings "Supervisor" and "Admin" pass this check; any other value,
            // including null, shows the message and pops the page.
            if (role != "Supervisor" && role != "Admin")
            {
                await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.AccessDenied,
                    Fennorio.Resources.Strings.AppResources.LinesAccessDeniedMessage,
                    Fennorio.Resources.Strings.AppResources.CommonOk);
                await Shell.Current.Navigation.PopAsync();
                return;
            }

            var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            var isDesktopPlatform = Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI
                || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst;
            // For example, a Supervisor on Android gets the non-desktop content and no sync, while
            // an Admin on Android gets the desktop content and a refresh.
            var useDesktopLayout = isDesktopPlatform || isAdmin;

            DesktopContent.IsVisible = useDesktopLayout;
            NonDesktopContent.IsVisible = !useDesktopLayout;

            if (useDesktopLayout)
            {
                // Lines are synced and loaded only for the desktop layout; the non-desktop content
                // is shown without them.
                await RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "LinesPage.OnAppearing access check failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }

    private void ConfigurePlatformView()
    {
        var isDesktop = Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI
            || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst;
        DesktopContent.IsVisible = isDesktop;
        NonDesktopContent.IsVisible = !isDesktop;
    }

    private void SetStatus(string text)
    {
        LabelStatus.Text = text;
        // Writes the same text to both status labels so they stay in step.
        LabelStatusTop.Text = text;
    }

    private void UpdateSortButtonText()
    {
        ButtonSortName.Text = _sortNameAscending ? "↑" : "↓";
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private void OnSortNameClicked(object? sender, EventArgs e)
    {
        _sortNameAscending = !_sortNameAscending;
        UpdateSortButtonText();
        // Re-sorts the cached lines; this makes no database or network call.
        ApplyLineFilter();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Disabled during the sync so no second refresh, sort or filter change runs while
            // _allLines is being replaced; the finally block re-enables them even when the sync
            // fails.
            ButtonAddLine.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            ButtonSortName.IsEnabled = false;
            PickerPlantFilter.IsEnabled = false;
            ButtonClearPlantFilter.IsEnabled = false;
            SetStatus(Fennorio.Resources.Strings.AppResources.LinesSyncing);

            // Passing CancellationToken.None means the page gives no way to cancel the sync.
            var linesCount = await _sync.SyncLinesAsync(CancellationToken.None);
            // This synced-count message lasts only until ApplyLineFilter replaces it with the
            // filtered count.
            SetStatus(string.Format(Fennorio.Resources.Strings.AppResources.LinesSyncedLoadingFormat, linesCount));

            await LoadLinesAsync();
        }
        catch (Exception ex)
        {
            SetStatus(Fennorio.Resources.Strings.AppResources.LinesSyncFailed);
            await App.Log.ErrorAsync(ex, "LinesPage.RefreshAsync failed.");
            // Shows the full exception text, including the stack trace, where the other handlers
            // show only the message.
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.Lines, ex.ToString(), Fennorio.Resources.Strings.AppResources.CommonOk);
        }
        finally
        {
            ButtonAddLine.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
            ButtonSortName.IsEnabled = true;
            PickerPlantFilter.IsEnabled = true;
            ButtonClearPlantFilter.IsEnabled = true;
        }
    }

    private async Task LoadLinesAsync()
    {
        try
        {
            var rows = await App.Db.GetLinesAsync();
            // Null plant id, code, plant name and description become empty strings, so filter
            // comparisons and bindings see no nulls; Name is copied unchanged.
            _allLines = rows.Select(x => new LineRow
            {
                Id = x.Id,
                PlantId = x.PlantId ?? string.Empty,
                Code = x.Code ?? string.Empty,
                Name = x.Name,
                PlantName = x.PlantName ?? string.Empty,
                Description = x.Description ?? string.Empty
            }).ToList();

            // The picker is rebuilt before filtering so that ApplyLineFilter reads the restored
            // plant selection.
            await LoadPlantFilterAsync();
            ApplyLineFilter();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "LinesPage.LoadLinesAsync failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }

    private async Task LoadPlantFilterAsync()
    {
        try
        {
            _isLoadingPlantFilter = true;
            var plants = await App.Db.GetPlantsAsync();
            var items = new List<PlantFilterItem>
            {
                new PlantFilterItem { Id = string.Empty, Name = Fennorio.Resources.Strings.AppResources.AllPlants }
            };

            // Plants follow the fixed all-plants entry, ordered by name; a non-blank code is
            // appended, so Name "North" with Code "N1" shows as "North (N1)".
            items.AddRange(plants.OrderBy(x => x.Name).Select(x => new PlantFilterItem
            {
                Id = x.Id,
                Name = string.IsNullOrWhiteSpace(x.Code) ? x.Name : $"{x.Name} ({x.Code})"
            }));

            // The current choice is read before ItemsSource is replaced so that it can be matched
            // again by Id in the new list.
            var selectedItem = PickerPlantFilter.SelectedItem as PlantFilterItem;
            var selectedId = selectedItem?.Id ?? string.Empty;

            PickerPlantFilter.ItemsSource = items;
            PickerPlantFilter.ItemDisplayBinding = new Binding("Name");

            // If the previously chosen plant is no longer in the list, FindIndex returns -1 and
            // the picker falls back to index 0, all plants.
            var selectedIndex = items.FindIndex(x => x.Id == selectedId);
            PickerPlantFilter.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "LinesPage.LoadPlantFilterAsync failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
        finally
        {
            // Cleared in finally so a failed load does not leave later picker changes ignored.
            _isLoadingPlantFilter = false;
        }
    }

    private void ApplyLineFilter()
    {
        var query = _allLines.AsEnumerable();

        var selectedPlant = PickerPlantFilter.SelectedItem as PlantFilterItem;
        var selectedPlantId = selectedPlant?.Id ?? string.Empty;

        // An empty or whitespace Id, from the all-plants entry or from no selection, leaves every
        // line in the list.
        if (!string.IsNullOrWhiteSpace(selectedPlantId))
            query = query.Where(x => x.PlantId == selectedPlantId);

        query = _sortNameAscending
            ? query.OrderBy(x => x.Name)
            : query.OrderByDescending(x => x.Name);

        var filtered = query.ToList();
        // Each call gives the list a new List instance built from the filtered and sorted query.
        LinesList.ItemsSource = filtered;
        SetStatus(string.Format(Fennorio.Resources.Strings.AppResources.LinesCountFormat, filtered.Count));
    }

    private void OnPlantFilterChanged(object? sender, EventArgs e)
    {
        try
        {
            if (_isLoadingPlantFilter)
                return;

            ApplyLineFilter();
        }
        catch (Exception ex)
        {
            // The handler itself is synchronous, so logging and the alert are queued onto the main
            // thread to be awaited there.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "LinesPage.OnPlantFilterChanged failed.");
                await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
            });
        }
    }

    private void OnClearPlantFilterClicked(object? sender, EventArgs e)
    {
        try
        {
            // ItemsSource is null before the first load, so clearing does nothing then; otherwise
            // index 0 raises SelectedIndexChanged, which re-filters to all plants.
            if (PickerPlantFilter.ItemsSource is not System.Collections.IEnumerable)
                return;

            PickerPlantFilter.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "LinesPage.OnClearPlantFilterClicked failed.");
                await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
            });
        }
    }

    private async void OnAddLineClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.Navigation.PushAsync(new CreateLinePage());
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "LinesPage.OnAddLineClicked failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.Lines, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }

    private async void LinesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Ignores events with an empty selection, such as the one raised when the selection is
            // cleared below.
            if (e.CurrentSelection.FirstOrDefault() is not LineRow selected) return;

            // Clearing the selection lets the same row open again on a later tap; the
            // SelectionChanged event this raises stops at the guard above.
            LinesList.SelectedItem = null;
            // Passing the row opens CreateLinePage for that line, while the add button opens it
            // with no row.
            await Shell.Current.Navigation.PushAsync(new CreateLinePage(selected));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "LinesPage.LinesList_SelectionChanged failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.Lines, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }
}
