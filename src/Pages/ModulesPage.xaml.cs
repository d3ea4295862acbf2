/*
 * Shows the module list to Supervisor and Admin users by syncing modules from the server into the
 * local database and then reading them back for display. OnAppearing checks the role, chooses the
 * desktop or non-desktop layout, and on the desktop layout runs RefreshAsync; that syncs, then
 * LoadModulesAsync rebuilds the cached rows and the line picker. The picker, the sort button and
 * the clear button all end in ApplyModuleFilter, which derives the visible list from _allModules,
 * the picker selection and _sortNameAscending. Tapping a row or the add button opens
 * CreateModulePage.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Fennorio.Models;
using Fennorio.Resources.Strings;
using Fennorio.Services;
using Fennorio.Services.Sync;

namespace Fennorio.Pages;

public partial class ModulesPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly SyncService _sync;

    /// <summary>
    /// True while LoadLineFilterAsync replaces the picker's items, so the SelectedIndexChanged
    /// events caused by that rebuild skip filtering; LoadModulesAsync applies the filter itself
    /// once the picker is ready.
    /// </summary>
    private bool _isLoadingLineFilter;

    private bool _sortNameAscending = true;
    /// <summary>
    /// Unfiltered rows from the local database; sorting and line filtering work on this cache
    /// without querying again.
    /// </summary>
    private List<ModuleRow> _allModules = new();

    public ModulesPage()
    {
        InitializeComponent();

        _api = App.Api;
        _sync = new SyncService(_api, App.Db);

        // Sets the first layout by platform alone; OnAppearing can switch it once the role is
        // known.
        ConfigurePlatformView();

        ButtonAddModule.Clicked += OnAddModuleClicked;
        ButtonRefresh.Clicked += OnRefreshClicked;
        ButtonSortName.Clicked += OnSortNameClicked;
        PickerLineFilter.SelectedIndexChanged += OnLineFilterChanged;
        ButtonClearLineFilter.Clicked += OnClearLineFilterClicked;

        UpdateSortButtonText();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            var role = await App.Db.GetActiveUserRoleAsync();
            // Only the exact strings "Supervisor" and "Admin" pass; any other role, including
            // null, gets an alert and the page is popped before anything loads.
            if (role != "Supervisor" && role != "Admin")
            {
                await DisplayAlertAsync(
                    AppResources.AccessDenied,
                    AppResources.ModulesAccessDeniedMessage,
                    AppResources.OK);

                await Shell.Current.Navigation.PopAsync();
                return;
            }

            var isDesktop =
                DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

            var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);

            // Admins get the desktop layout on every platform. For example, an Admin on Android
            // sees DesktopContent and a sync runs, while a Supervisor on Android sees
            // NonDesktopContent and nothing is synced or loaded.
            var useDesktopLayout = isDesktop || isAdmin;

            DesktopContent.IsVisible = useDesktopLayout;
            NonDesktopContent.IsVisible = !useDesktopLayout;

            if (useDesktopLayout)
            {
                await RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ModulesPage.OnAppearing access check failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    private void ConfigurePlatformView()
    {
        var isDesktop =
            DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
            DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

        DesktopContent.IsVisible = isDesktop;
        NonDesktopContent.IsVisible = !isDesktop;
    }

    /// <summary>
    /// Both status labels always show the same text.
    /// </summary>
    private void SetStatus(string text)
    {
        LabelStatus.Text = text;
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
        // Re-sorts the cached rows; no sync or database read happens.
        ApplyModuleFilter();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Controls stay disabled for the whole sync and load so no second refresh or filter
            // change can start; the finally block re-enables them even after a failure.
            ButtonAddModule.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            ButtonSortName.IsEnabled = false;
            PickerLineFilter.IsEnabled = false;
            ButtonClearLineFilter.IsEnabled = false;

            SetStatus(AppResources.ModulesSyncing);

            var modulesCount = await _sync.SyncModulesAsync(CancellationToken.None);

            // The count returned by the sync is shown only briefly; ApplyModuleFilter then
            // replaces it with the number of rows actually displayed.
            SetStatus(string.Format(AppResources.ModulesSyncedLoadingFormat, modulesCount));

            await LoadModulesAsync();
        }
        catch (Exception ex)
        {
            SetStatus(AppResources.ModulesSyncFailed);
            await App.Log.ErrorAsync(ex, "ModulesPage.RefreshAsync failed.");
            // Shows the full exception text, including the stack trace, where the other handlers
            // show only the message.
            await DisplayAlertAsync(AppResources.Modules, ex.ToString(), AppResources.OK);
        }
        finally
        {
            ButtonAddModule.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
            ButtonSortName.IsEnabled = true;
            PickerLineFilter.IsEnabled = true;
            ButtonClearLineFilter.IsEnabled = true;
        }
    }

    private async Task LoadModulesAsync()
    {
        try
        {
            var rows = await App.Db.GetModulesAsync();

            // Null LineId, Code, LineName and Description become empty strings so filter
            // comparisons and bindings never see null; Name is copied unchanged.
            _allModules = rows.Select(x => new ModuleRow
            {
                Id = x.Id,
                LineId = x.LineId ?? string.Empty,
                Code = x.Code ?? string.Empty,
                Name = x.Name,
                LineName = x.LineName ?? string.Empty,
                Description = x.Description ?? string.Empty
            }).ToList();

            // The picker is rebuilt before filtering so ApplyModuleFilter reads the restored line
            // selection.
            await LoadLineFilterAsync();
            ApplyModuleFilter();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ModulesPage.LoadModulesAsync failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    private async Task LoadLineFilterAsync()
    {
        try
        {
            _isLoadingLineFilter = true;

            var lines = await App.Db.GetLinesAsync();

            var items = new List<LineFilterItem>
            {
                new()
                {
                    // An empty Id marks the "all lines" entry; ApplyModuleFilter treats a blank Id
                    // as no filter.
                    Id = string.Empty,
                    Name = AppResources.AllLines
                }
            };

            items.AddRange(
                lines
                    .OrderBy(x => x.Name)
                    .Select(x => new LineFilterItem
                    {
                        Id = x.Id,
                        Name = string.IsNullOrWhiteSpace(x.Code)
                            ? x.Name
                            : $"{x.Name} ({x.Code})"
                    }));

            // The current selection is read before ItemsSource is replaced so the same line can be
            // found in the new list.
            var current = PickerLineFilter.SelectedItem as LineFilterItem;
            var selectedId = current?.Id ?? string.Empty;

            PickerLineFilter.ItemsSource = items;
            PickerLineFilter.ItemDisplayBinding = new Binding(nameof(LineFilterItem.Name));

            var selectedIndex = items.FindIndex(x => x.Id == selectedId);
            // On first load nothing is selected, so selectedId is empty and index 0, the all-lines
            // entry, is chosen. If the previously chosen line is gone after a sync, FindIndex
            // returns -1 and the picker also falls back to index 0.
            PickerLineFilter.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ModulesPage.LoadLineFilterAsync failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
        finally
        {
            // Cleared in finally so a failed load never leaves picker changes ignored.
            _isLoadingLineFilter = false;
        }
    }

    private void ApplyModuleFilter()
    {
        IEnumerable<ModuleRow> filtered = _allModules;

        var selectedItem = PickerLineFilter.SelectedItem as LineFilterItem;
        var selectedLineId = selectedItem?.Id ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(selectedLineId))
        {
            // Where and OrderBy are deferred; ToList below runs the query once.
            filtered = filtered.Where(x => x.LineId == selectedLineId);
        }

        filtered = _sortNameAscending
            ? filtered.OrderBy(x => x.Name)
            : filtered.OrderByDescending(x => x.Name);

        var list = filtered.ToList();
        ModulesList.ItemsSource = list;

        SetStatus(string.Format(AppResources.ModulesCountFormat, list.Count));
    }

    private void OnLineFilterChanged(object? sender, EventArgs e)
    {
        try
        {
            if (_isLoadingLineFilter)
            {
                return;
            }

            ApplyModuleFilter();
        }
        catch (Exception ex)
        {
            // This handler is synchronous, so logging and the alert are queued on the main thread
            // instead of being awaited here.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "ModulesPage.OnLineFilterChanged failed.");
                await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
            });
        }
    }

    private void OnClearLineFilterClicked(object? sender, EventArgs e)
    {
        try
        {
            // Before the first load the picker has no items, so there is nothing to reset.
            if (PickerLineFilter.ItemsSource is null)
            {
                return;
            }

            // Setting index 0 raises SelectedIndexChanged, which refilters through
            // OnLineFilterChanged.
            PickerLineFilter.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "ModulesPage.OnClearLineFilterClicked failed.");
                await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
            });
        }
    }

    private async void OnAddModuleClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.Navigation.PushAsync(new CreateModulePage());
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ModulesPage.OnAddModuleClicked failed.");
            await DisplayAlertAsync(AppResources.Modules, ex.Message, AppResources.OK);
        }
    }

    private async void ModulesList_SelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection.FirstOrDefault() is not ModuleRow selectedModule)
                return;

            // Clearing the selection lets the same row be tapped again. It also raises
            // SelectionChanged with an empty selection, which the type check above ends early.
            ModulesList.SelectedItem = null;

            await Shell.Current.Navigation.PushAsync(
                new CreateModulePage(selectedModule));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ModulesPage.ModulesList_SelectionChanged failed.");
            await DisplayAlertAsync(AppResources.Modules, ex.Message, AppResources.OK);
        }
    }

    /// <summary>
    /// Picker entry pairing a line Id with its display text, the Name bound through
    /// ItemDisplayBinding.
    /// </summary>
    private sealed class LineFilterItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
