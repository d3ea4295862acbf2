/*
 * Shows the factory list to Supervisor and Admin users and sends anyone else back after an alert.
 * Each time the page appears, the role is read, the desktop or non-desktop panel is chosen, and if
 * the desktop panel shows, factories are synced through App.Sync and then reloaded from App.Db.
 * Sorting flips a name-order flag and reloads from App.Db without syncing again. Tapping the add
 * button or a row opens CreateFactoryPage, and a tapped row is passed to it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Fennorio.Models;
using Fennorio.Services;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class FactoriesPage : ContentPage
{
    /// <summary>
    /// Sort direction read by LoadFactoriesAsync. It starts ascending and each press of the sort
    /// button flips it.
    /// </summary>
    private bool _sortNameAscending = true;

    public FactoriesPage()
    {
        InitializeComponent();
        // Chooses panels by platform alone. OnAppearing later chooses again using the role as
        // well.
        ConfigurePlatformView();

        ButtonAddFactory.Clicked += OnAddFactoryClicked;
        ButtonRefresh.Clicked += OnRefreshClicked;
        ButtonSortName.Clicked += OnSortNameClicked;
        UpdateSortButtonText();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var role = await App.Db.GetActiveUserRoleAsync();
            // Only the exact strings "Supervisor" and "Admin" pass. Any other role, including
            // null, gets an alert and this page is popped.
            if (role != "Supervisor" && role != "Admin")
            {
                await DisplayAlertAsync(AppResources.AccessDenied, AppResources.FactoriesAccessDeniedMessage, AppResources.CommonOk);
                await Shell.Current.Navigation.PopAsync();
                return;
            }

            var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                            DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;
            var showDesktopFeaturesForAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            // Example: a Supervisor on Android gets the non-desktop panel and no sync, while an
            // Admin on Android gets the desktop panel.
            var showDesktopContent = isDesktop || showDesktopFeaturesForAdmin;

            DesktopContent.IsVisible = showDesktopContent;
            NonDesktopContent.IsVisible = !showDesktopContent;

            // Sync and load run only when the desktop panel is visible, so the list is not filled
            // otherwise.
            if (showDesktopContent)
                await RefreshFactoriesAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "FactoriesPage.OnAppearing access check failed.");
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

    /// <summary>
    /// The same text goes to both status labels.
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

    private async void OnAddFactoryClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.Navigation.PushAsync(new CreateFactoryPage());
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "FactoriesPage.OnAddFactoryClicked failed.");
            await DisplayAlertAsync(AppResources.Factories, ex.Message, AppResources.CommonOk);
        }
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await RefreshFactoriesAsync();
    }

    private async void OnSortNameClicked(object? sender, EventArgs e)
    {
        _sortNameAscending = !_sortNameAscending;
        UpdateSortButtonText();
        // Re-reads the rows and applies the new order without a sync.
        await LoadFactoriesAsync();
    }

    private async Task LoadFactoriesAsync()
    {
        try
        {
            var rows = await App.Db.GetFactoriesWithDescriptionAsync();
            // Item1 to Item4 become id, code, name and description. A null code becomes an empty
            // string, and the other values are kept as returned.
            var list = rows.Select(x => new FactoryRow
            {
                Id = x.Item1,
                Code = x.Item2 ?? string.Empty,
                Name = x.Item3,
                Description = x.Item4
            });

            // Name order uses the default string comparer.
            list = _sortNameAscending
                ? list.OrderBy(x => x.Name)
                : list.OrderByDescending(x => x.Name);

            FactoriesList.ItemsSource = list.ToList();
            // The count is taken from the list just assigned, so it matches the rows shown.
            SetStatus(string.Format(AppResources.FactoriesCountFormat, FactoriesList.ItemsSource.Cast<FactoryRow>().Count()));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "FactoriesPage.LoadFactoriesAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private async Task RefreshFactoriesAsync()
    {
        try
        {
            // Disabling the buttons keeps another refresh, sort or add from starting while the
            // sync runs. The finally block turns them back on even when the sync fails.
            ButtonAddFactory.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            ButtonSortName.IsEnabled = false;
            SetStatus(AppResources.FactoriesSyncing);

            // The load runs only if the sync completes. If the sync throws, the status shows the
            // failure and the list keeps its previous rows.
            await App.Sync.SyncFactoriesAsync(CancellationToken.None);
            await LoadFactoriesAsync();
        }
        catch (Exception ex)
        {
            SetStatus(AppResources.FactoriesSyncFailed);
            await App.Log.ErrorAsync(ex, "FactoriesPage.RefreshFactoriesAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
        finally
        {
            ButtonAddFactory.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
            ButtonSortName.IsEnabled = true;
        }
    }

    private async void FactoriesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection.FirstOrDefault() is not FactoryRow selected)
                return;

            // Clearing the selection lets the same row be tapped again. The SelectionChanged event
            // this raises returns early because nothing is selected.
            FactoriesList.SelectedItem = null;
            await Shell.Current.Navigation.PushAsync(new CreateFactoryPage(selected));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "FactoriesPage.FactoriesList_SelectionChanged failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }
}
