/*
 * Lets an operator view and change which app modules a selected user may open, along with that
 * user's transport role. The editing area appears on Windows and Mac desktop builds, or on any
 * platform when the active user's role is Admin. In that mode, OnAppearing loads rows from the
 * local database through LoadAccessAsync. Saving compares the edited rows with the server's
 * current grants, creates or deletes grants through App.Api, reconciles the transport user record,
 * then syncs local data and reloads. SetBusy disables the three buttons while a load or save runs.
 */
using Microsoft.Maui.Devices;
using Fennorio.Models;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class UserAppModulesPage : ContentPage
{
    private readonly UserListItem _user;
    /// <summary>
    /// Rows bound to the collection view and edited in place. Each load replaces the list, and save
    /// reads it. It starts empty, so a save before any load changes no grants.
    /// </summary>
    private List<UserAppModuleAccessRow> _items = [];

    public UserAppModulesPage(UserListItem user)
    {
        InitializeComponent();
        _user = user;

        // Sets the first visibility from the platform alone; OnAppearing may widen it once the
        // active user's role is known.
        ConfigurePlatformView();
        ApplyUserHeader();

        ButtonRefresh.Clicked += OnRefreshClicked;
        ButtonSave.Clicked += OnSaveClicked;
        ButtonBack.Clicked += OnBackClicked;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            var role = await App.Db.GetActiveUserRoleAsync();
            var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            // An Admin role counts as desktop mode too, so an Admin on a phone also sees the
            // editing area and triggers a load.
            var isDesktopMode = DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                                DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ||
                                isAdmin;

            DesktopContent.IsVisible = isDesktopMode;
            NonDesktopContent.IsVisible = !isDesktopMode;
            ApplyUserHeader();

            if (isDesktopMode)
            {
                await LoadAccessAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UserAppModulesPage.OnAppearing failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    private void ConfigurePlatformView()
    {
        var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
                        DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;
        DesktopContent.IsVisible = isDesktop;
        NonDesktopContent.IsVisible = !isDesktop;
    }

    private void ApplyUserHeader()
    {
        var displayName = !string.IsNullOrWhiteSpace(_user.DisplayName)
            ? _user.DisplayName
            : _user.Username;
        SelectedUserLabel.Text = string.Format(AppResources.UserAppModulesSelectedUserFormat, displayName);
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await LoadAccessAsync();
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Validation runs before any API call: if transport access is granted without a role,
        // nothing is sent to the server.
        var transportItem = _items.FirstOrDefault(x => string.Equals(x.ModuleCode, "transport", StringComparison.OrdinalIgnoreCase));
        if (transportItem?.HasAccess == true && string.IsNullOrWhiteSpace(transportItem.TransportRole))
        {
            await DisplayAlertAsync(AppResources.Error, AppResources.UserAppModulesTransportRoleRequired, AppResources.OK);
            return;
        }

        SetBusy(true);
        try
        {
            // Deleted rows are fetched as well, but the filter below keeps only this user's
            // undeleted rows with CanView. A deleted or view-less row therefore counts as no
            // access, and granting access creates a new row.
            var currentRows = await App.Api.GetUserAppModulesAsync(includeDeleted: true);
            // GroupBy keeps one row per module if the server returns several, and removing access
            // deletes only that first row.
            var activeByModuleId = currentRows
                .Where(x => x.UserId == _user.Id && x.DeletedAtUtc is null && x.CanView)
                .GroupBy(x => x.AppModuleId)
                .ToDictionary(g => g.Key, g => g.First());

            // For example, a checked module with no active row is created, an unchecked module
            // with an active row is deleted, and any module whose state already matches sends no
            // request.
            foreach (var item in _items)
            {
                var hasExisting = activeByModuleId.ContainsKey(item.AppModuleId);
                if (item.HasAccess && !hasExisting)
                {
                    await App.Api.CreateUserAppModuleAsync(_user.Id, item.AppModuleId, canView: true, canAdmin: false);
                }
                else if (!item.HasAccess && hasExisting)
                {
                    var existing = activeByModuleId[item.AppModuleId];
                    await App.Api.DeleteUserAppModuleAsync(existing.Id);
                }
            }

            if (transportItem != null)
            {
                var currentTransport = await App.Api.GetTransportUserByUserIdAsync(_user.Id);
                if (transportItem.HasAccess)
                {
                    if (currentTransport == null)
                    {
                        await App.Api.CreateTransportUserAsync(_user.Id, transportItem.TransportRole);
                    }
                    else if (!string.Equals(currentTransport.Role, transportItem.TransportRole, StringComparison.OrdinalIgnoreCase))
                    {
                        await App.Api.UpdateTransportUserAsync(currentTransport.Id, transportItem.TransportRole);
                    }
                }
                else if (currentTransport != null)
                {
                    await App.Api.DeleteTransportUserAsync(currentTransport.Id);
                }
            }

            // The syncs pull the server changes into the local database before LoadAccessAsync
            // reads it, so the reloaded list shows the saved state. Reordering these calls would
            // show stale rows.
            await App.Sync.SyncUserAppModulesAsync();
            await App.Sync.SyncTransportUsersAsync();
            await LoadAccessAsync();
            await DisplayAlertAsync(AppResources.Done, AppResources.UserAppModulesSavedMessage, AppResources.OK);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UserAppModulesPage.OnSaveClicked failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Pops only when there is something on the navigation stack.
        if (Navigation?.NavigationStack?.Count > 0)
        {
            await Navigation.PopAsync();
        }
    }

    private async Task LoadAccessAsync()
    {
        SetBusy(true);
        try
        {
            _items = await App.Db.ReadUserAppModuleAccessRowsAsync(_user.Id);
            foreach (var row in _items)
            {
                // Known module codes get localized names; any other code keeps the name read from
                // the database.
                row.ModuleName = row.ModuleCode.ToLowerInvariant() switch
                {
                    "emergencies" => AppResources.CreateCompanyModuleEmergencies,
                    "transport" => AppResources.CreateCompanyModuleTransport,
                    "administration" => AppResources.CreateCompanyModuleAdministration,
                    _ => row.ModuleName
                };
            }

            // The transport role comes from a separate local query and is attached only to the
            // transport row, if one exists.
            var transportRole = await App.Db.GetTransportRoleForUserAsync(_user.Id);
            var transportItem = _items.FirstOrDefault(x => string.Equals(x.ModuleCode, "transport", StringComparison.OrdinalIgnoreCase));
            if (transportItem != null)
            {
                transportItem.TransportRole = transportRole;
            }

            // Clearing ItemsSource before reassigning it makes the view rebuild its items from the
            // new list.
            AppModulesCollection.ItemsSource = null;
            AppModulesCollection.ItemsSource = _items;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UserAppModulesPage.LoadAccessAsync failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Disabling all three buttons keeps refresh, save and back from overlapping a running
    /// operation. During save, the inner load's finally re-enables the buttons before the saved
    /// message appears.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Busy.IsVisible = isBusy;
        Busy.IsRunning = isBusy;
        ButtonRefresh.IsEnabled = !isBusy;
        ButtonSave.IsEnabled = !isBusy;
        ButtonBack.IsEnabled = !isBusy;
    }
}
