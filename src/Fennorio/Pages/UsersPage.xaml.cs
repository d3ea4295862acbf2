/*
 * Shows the user list only to supervisors and admins; any other role gets an alert and the page is
 * popped. The constructor picks the layout by platform alone, and OnAppearing picks it again once
 * the role is known. Refreshing runs the user and user-module syncs and then reads the users into
 * the collection. Selecting a row opens CreateUserPage with that item, and the add button opens
 * CreateUserPage with no item.
 */
using System.Net.Http.Json;
using System.Threading;

using Microsoft.Maui.Devices;

using Fennorio.Models;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class UsersPage : ContentPage
{

    //  Constructors
    public UsersPage()
    {
        InitializeComponent();

        // This layout is provisional: OnAppearing overrides it once the role has been read.
        ConfigurePlatformView();

        ButtonAdd.Clicked += OnAddClicked;
        ButtonRefresh.Clicked += OnRefreshClicked;
    }

    //  Events
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            string Role = await App.Db.GetActiveUserRoleAsync();

            // Any other role, including an empty string, gets the alert; the return skips the
            // layout choice and the loading.
            if (Role != "Supervisor" && Role != "Admin")
            {
                await DisplayAlertAsync(AppResources.AccessDenied, AppResources.UsersAccessDeniedMessage, AppResources.OK);
                await Shell.Current.Navigation.PopAsync();
                return;
            }

            bool IsAdmin = string.Equals(Role, "Admin", StringComparison.OrdinalIgnoreCase);

            // Admins get the desktop layout on any platform. For example, a Supervisor on Android
            // sees NonDesktopContent and no users are loaded.
            bool useDesktopLayout =
                DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ||
                IsAdmin;

            DesktopContent.IsVisible = useDesktopLayout;
            NonDesktopContent.IsVisible = !useDesktopLayout;

            if (useDesktopLayout)
            {
                await RefreshUsersAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UsersPage.OnAppearing access check failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    private void ConfigurePlatformView()
    {
        bool IsDesktop =
            DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
            DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

        DesktopContent.IsVisible = IsDesktop;
        NonDesktopContent.IsVisible = !IsDesktop;
    }

    private async void OnAddClicked(object? sender, EventArgs e)
    {
        await Shell.Current.Navigation.PushAsync(new CreateUserPage());
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await RefreshUsersAsync();
    }

    private async Task LoadUsersAsync()
    {
        try
        {
            UsersCollection.ItemsSource = await App.Db.ReadUsersAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UsersPage.LoadUsersAsync failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    private async Task RefreshUsersAsync()
    {
        try
        {
            // Both syncs finish before the read. If either throws, LoadUsersAsync is skipped and
            // the error is shown.
            await App.Sync.SyncUsersAsync(CancellationToken.None);
            await App.Sync.SyncUserAppModulesAsync(CancellationToken.None);
            // LoadUsersAsync catches its own errors, so a read failure is reported there and not
            // again here.
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Failed to refresh users");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    private async void UsersCollection_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection.Count == 0)
            {
                return;
            }

            if (e.CurrentSelection[0] is not UserListItem Selected)
            {
                return;
            }

            // Clearing the selection lets the same row be tapped again. This assignment raises
            // SelectionChanged again with an empty selection, which the Count check returns from.
            UsersCollection.SelectedItem = null;

            await Shell.Current.Navigation.PushAsync(new CreateUserPage(Selected));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UsersPage.UsersCollection_SelectionChanged failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }
}
