/*
 * Shows a list of plants to supervisors and admins, with a factory filter and a name sort. Opening
 * the page checks the user's role. For the desktop layout it then syncs plants, reloads them from
 * the local database into a cached list and rebuilds the factory picker. Filtering and sorting are
 * re-applied to that cached list on each change without another load. `_isLoadingFactoryFilter`
 * stops the picker's change event from re-filtering while the picker is being rebuilt.
 */
using System.Collections;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Fennorio.Models;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class PlantsPage : ContentPage
{
    /// <summary>
    /// Sort direction for the Name column. `OnSortNameClicked` toggles it, and
    /// `UpdateSortButtonText` and `ApplyPlantFilter` read it.
    /// </summary>
    private bool _sortNameAscending = true;
    /// <summary>
    /// Every plant from the last load, before filtering or sorting. `ApplyPlantFilter` always
    /// starts from this list.
    /// </summary>
    private List<PlantRow> _allPlants = new();
    /// <summary>
    /// True only while `LoadFactoryFilterAsync` replaces the picker items and selection.
    /// `OnFactoryFilterChanged` then skips its re-filter.
    /// </summary>
    private bool _isLoadingFactoryFilter;

    public PlantsPage()
    {
        InitializeComponent();
        // Sets a first layout from the platform alone. `OnAppearing` may change it once the role
        // is known.
        ConfigurePlatformView();
        ButtonAddPlant.Clicked += OnAddPlantClicked;
        ButtonRefresh.Clicked += OnRefreshClicked;
        ButtonSortName.Clicked += OnSortNameClicked;
        PickerFactoryFilter.SelectedIndexChanged += OnFactoryFilterChanged;
        ButtonClearFactoryFilter.Clicked += OnClearFactoryFilterClicked;
        // Makes the button's arrow match the starting ascending order.
        UpdateSortButtonText();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            var role = await App.Db.GetActiveUserRoleAsync();

            // Only the exact strings "Supervisor" and "Admin" pass. Any other role, including
            // null, sees the alert and the page is popped.
            if (role != "Supervisor" && role != "Admin")
            {
                await DisplayAlertAsync(AppResources.AccessDenied, AppResources.PlantsAccessDeniedMessage, AppResources.CommonOk);
                await Shell.Current.Navigation.PopAsync();
                return;
            }

            var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            // Admins get the desktop layout on every platform. Other allowed users get it only on
            // WinUI or Mac Catalyst.
            var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                            DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ||
                            isAdmin;
            DesktopContent.IsVisible = isDesktop;
            NonDesktopContent.IsVisible = !isDesktop;

            if (isDesktop)
            {
                // Runs on every appearance, so returning from `CreatePlantPage` syncs and reloads
                // the list again.
                await RefreshPlantsAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "PlantsPage.OnAppearing access check failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private void ConfigurePlatformView()
    {
        var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                        DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;
        DesktopContent.IsVisible = isDesktop;
        NonDesktopContent.IsVisible = !isDesktop;
    }

    private void SetStatus(string text)
    {
        LabelStatus.Text = text;
        // Both status labels always show the same text.
        LabelStatusTop.Text = text;
    }

    private void UpdateSortButtonText()
    {
        ButtonSortName.Text = _sortNameAscending ? "↑" : "↓";
    }

    private async void OnAddPlantClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.Navigation.PushAsync(new CreatePlantPage());
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "PlantsPage.OnAddPlantClicked failed.");
            await DisplayAlertAsync(AppResources.Plants, ex.Message, AppResources.CommonOk);
        }
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await RefreshPlantsAsync();
    }

    private void OnSortNameClicked(object? sender, EventArgs e)
    {
        _sortNameAscending = !_sortNameAscending;
        UpdateSortButtonText();
        // Re-sorts the cached rows only. Nothing is fetched again.
        ApplyPlantFilter();
    }

    private async Task LoadPlantsAsync()
    {
        try
        {
            var plants = await App.Db.GetPlantsAsync();
            // Null factory id, code, factory name and description become empty strings. This lets
            // filtering and display compare them without null checks. `Name` is copied as is.
            _allPlants = plants.Select(x => new PlantRow
            {
                Id = x.Id,
                FactoryId = x.FactoryId ?? string.Empty,
                Code = x.Code ?? string.Empty,
                Name = x.Name,
                FactoryName = x.FactoryName ?? string.Empty,
                Description = x.Description ?? string.Empty
            }).ToList();

            // The picker is rebuilt before filtering, so `ApplyPlantFilter` reads the restored
            // selection and not a stale one.
            await LoadFactoryFilterAsync();
            ApplyPlantFilter();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "PlantsPage.LoadPlantsAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private async Task LoadFactoryFilterAsync()
    {
        try
        {
            _isLoadingFactoryFilter = true;

            var factories = await App.Db.GetFactoriesAsync();
            // The first entry has an empty id, which `ApplyPlantFilter` treats as no factory
            // filter.
            var items = new List<FactoryFilterItem>
            {
                new() { Id = string.Empty, Name = AppResources.AllFactories }
            };

            items.AddRange(factories
                .OrderBy(x => x.Name)
                .Select(x => new FactoryFilterItem
                {
                    Id = x.Id,
                    Name = string.IsNullOrWhiteSpace(x.Code)
                        ? x.Name
                        : $"{x.Name} ({x.Code})"
                }));

            // The current choice is read before `ItemsSource` is replaced, so it can be selected
            // again in the new list.
            var selected = PickerFactoryFilter.SelectedItem as FactoryFilterItem;
            var selectedId = selected?.Id ?? string.Empty;

            PickerFactoryFilter.ItemsSource = items;
            PickerFactoryFilter.ItemDisplayBinding = new Binding(nameof(FactoryFilterItem.Name));

            var selectedIndex = items.FindIndex(x => x.Id == selectedId);
            // If the chosen factory is no longer in the list, `FindIndex` gives -1 and the picker
            // falls back to index 0, the all-factories entry.
            PickerFactoryFilter.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "PlantsPage.LoadFactoryFilterAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
        finally
        {
            // Cleared even when loading fails, so later picker changes still re-filter.
            _isLoadingFactoryFilter = false;
        }
    }

    private void ApplyPlantFilter()
    {
        IEnumerable<PlantRow> query = _allPlants;
        var selected = PickerFactoryFilter.SelectedItem as FactoryFilterItem;
        var selectedFactoryId = selected?.Id ?? string.Empty;

        // An empty id, from the all-factories entry or from no selection yet, keeps every plant.
        if (!string.IsNullOrWhiteSpace(selectedFactoryId))
        {
            query = query.Where(x => x.FactoryId == selectedFactoryId);
        }

        query = _sortNameAscending
            ? query.OrderBy(x => x.Name)
            : query.OrderByDescending(x => x.Name);

        var list = query.ToList();
        PlantsList.ItemsSource = list;
        // The count is taken after filtering, so it shows only the rows now visible.
        SetStatus(string.Format(AppResources.PlantsCountFormat, list.Count));
    }

    private async Task RefreshPlantsAsync()
    {
        try
        {
            // The controls stay disabled during the sync and reload, so a second refresh or a
            // filter change can't run on a half-loaded list.
            ButtonAddPlant.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            ButtonSortName.IsEnabled = false;
            PickerFactoryFilter.IsEnabled = false;
            ButtonClearFactoryFilter.IsEnabled = false;
            SetStatus(AppResources.PlantsSyncing);
            await App.Sync.SyncPlantsAsync(CancellationToken.None);
            // `LoadPlantsAsync` handles its own errors, so the catch below mostly reports sync
            // failures.
            await LoadPlantsAsync();
        }
        catch (Exception ex)
        {
            SetStatus(AppResources.PlantsSyncFailed);
            await App.Log.ErrorAsync(ex, "PlantsPage.RefreshPlantsAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
        finally
        {
            // Always re-enabled, whether the sync worked or failed.
            ButtonAddPlant.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
            ButtonSortName.IsEnabled = true;
            PickerFactoryFilter.IsEnabled = true;
            ButtonClearFactoryFilter.IsEnabled = true;
        }
    }

    private void OnFactoryFilterChanged(object? sender, EventArgs e)
    {
        try
        {
            if (_isLoadingFactoryFilter)
            {
                return;
            }

            ApplyPlantFilter();
        }
        catch (Exception ex)
        {
            // The handler is synchronous, so the async logging and alert are queued on the main
            // thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "PlantsPage.OnFactoryFilterChanged failed.");
                await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
            });
        }
    }

    private void OnClearFactoryFilterClicked(object? sender, EventArgs e)
    {
        try
        {
            // Before the first load the picker has no items, so there is nothing to reset.
            if (PickerFactoryFilter.ItemsSource is null)
            {
                return;
            }

            // Selecting index 0 raises the picker's change event, and `OnFactoryFilterChanged`
            // then re-applies the filter.
            PickerFactoryFilter.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "PlantsPage.OnClearFactoryFilterClicked failed.");
                await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
            });
        }
    }

    private async void PlantsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Clearing the selection below raises this event again with an empty selection, and
            // this guard returns on it.
            if (e.CurrentSelection.FirstOrDefault() is not PlantRow selectedPlant)
            {
                return;
            }

            // Clearing the selection lets the same row be tapped again after returning from the
            // edit page.
            PlantsList.SelectedItem = null;
            await Shell.Current.Navigation.PushAsync(new CreatePlantPage(selectedPlant));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "PlantsPage.PlantsList_SelectionChanged failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    /// <summary>
    /// One picker entry. An empty `Id` stands for all factories, and `Name` is the text the picker
    /// shows.
    /// </summary>
    private sealed class FactoryFilterItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
