/*
 * Lets a Supervisor or Admin browse teams, filter them by factory and open pages to create or edit
 * a team or view its members. On appearing, the active user's role is checked, and any other role
 * sees an alert and the page is popped. RefreshAsync syncs teams through SyncService.
 * LoadTeamsAsync then reads them from the local database into _allTeams, rebuilds the factory
 * picker and calls ApplyTeamFilter, which filters and sorts the cached rows in memory. The
 * _isLoadingFactoryFilter flag stops picker changes made during a rebuild from running the filter
 * a second time.
 */
using Fennorio.Models;
using Fennorio.Resources.Strings;
using Fennorio.Services;

namespace Fennorio.Pages;

/// <summary>
/// Teams administration page for listing, creating, editing, and deleting teams.
/// </summary>
public partial class TeamsPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Fennorio.Services.Sync.SyncService _sync;
    /// <summary>
    /// Every team read from the local database, unfiltered; ApplyTeamFilter derives the visible
    /// list from it, so changing the factory filter needs no database read.
    /// </summary>
    private List<Models.TeamRow> _allTeams = new();
    /// <summary>
    /// True only while LoadFactoryFilterAsync replaces the picker's items and selection;
    /// OnFactoryFilterChanged returns early while it is set, and a finally block clears it even
    /// when loading fails.
    /// </summary>
    private bool _isLoadingFactoryFilter;

    public TeamsPage()
    {
        InitializeComponent();
        _api = App.Api;
        _sync = new Fennorio.Services.Sync.SyncService(_api, App.Db);

        // Sets an initial visibility from the platform alone; OnAppearing recomputes it once the
        // user's role is known.
        ConfigurePlatformView();

        ButtonAddTeam.Clicked += OnAddTeamClicked;
        ButtonRefresh.Clicked += OnRefreshClicked;
        TeamsList.SelectionChanged += TeamsList_SelectionChanged;
        PickerFactoryFilter.SelectedIndexChanged += OnFactoryFilterChanged;
        ButtonClearFactoryFilter.Clicked += OnClearFactoryFilterClicked;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            var role = await App.Db.GetActiveUserRoleAsync();
            // Only the exact strings Supervisor and Admin pass; any other value, including null,
            // shows the alert and leaves the page.
            if (role != "Supervisor" && role != "Admin")
            {
                await DisplayAlertAsync(
                    AppResources.AccessDenied,
                    AppResources.TeamsAccessDeniedMessage,
                    AppResources.OK);
                await Shell.Current.Navigation.PopAsync();
                return;
            }

            var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI
                            || DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;
            // Admins get the full view on any platform, while a Supervisor gets it only on Windows
            // or Mac Catalyst and otherwise sees the non-desktop notice with no data loaded.
            var isDesktopView = isDesktop || isAdmin;

            DesktopContent.IsVisible = isDesktopView;
            NonDesktopContent.IsVisible = !isDesktopView;

            // Syncing and loading on every appearance means returning from the create, edit or
            // members pages shows their changes.
            if (isDesktopView)
            {
                await RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            // A failure here shows the message but does not pop the page, leaving the visibility
            // set by ConfigurePlatformView.
            await App.Log.ErrorAsync(ex, "TeamsPage.OnAppearing access check failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    /// <summary>
    /// Shows desktop content on desktop platforms and the non-desktop notice elsewhere.
    /// </summary>
    private void ConfigurePlatformView()
    {
        var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI
                        || DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

        DesktopContent.IsVisible = isDesktop;
        NonDesktopContent.IsVisible = !isDesktop;
    }

    /// <summary>
    /// Updates status text in both status labels.
    /// </summary>
    /// <param name="text">Status text to display.</param>
    private void SetStatus(string text)
    {
        LabelStatus.Text = text;
        LabelStatusTop.Text = text;
    }

    /// <summary>
    /// Syncs and reloads the teams list.
    /// </summary>
    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Syncs teams from API and reloads local list.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            // Controls that start another load or change the filter are disabled during the sync,
            // and the finally block re-enables them whether or not it succeeds.
            ButtonAddTeam.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            PickerFactoryFilter.IsEnabled = false;
            ButtonClearFactoryFilter.IsEnabled = false;
            SetStatus(AppResources.TeamsSyncing);

            // The value the sync returns is formatted into the status, which ApplyTeamFilter later
            // replaces with the visible team count.
            var rows = await _sync.SyncTeamsAsync(CancellationToken.None);
            SetStatus(string.Format(AppResources.TeamsSyncedLoadingFormat, rows));

            await LoadTeamsAsync();
        }
        catch (Exception ex)
        {
            SetStatus(AppResources.TeamsSyncFailed);
            await App.Log.ErrorAsync(ex, "TeamsPage.RefreshAsync failed.");
            // The full exception text, including its stack trace, is shown rather than only the
            // message.
            await DisplayAlertAsync(AppResources.Teams, ex.ToString(), AppResources.OK);
        }
        finally
        {
            ButtonAddTeam.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
            PickerFactoryFilter.IsEnabled = true;
            ButtonClearFactoryFilter.IsEnabled = true;
        }
    }

    /// <summary>
    /// Loads teams from local database and binds the teams list.
    /// </summary>
    private async Task LoadTeamsAsync()
    {
        try
        {
            var rows = await App.Db.GetTeamsAsync();
            // Null Code and Description become empty strings so the list never binds null for
            // them; Id, FactoryId and Name are copied as they are.
            _allTeams = rows
                .Select(x => new TeamRow
                {
                    Id = x.Id,
                    FactoryId = x.FactoryId,
                    Code = x.Code ?? string.Empty,
                    Name = x.Name,
                    Description = x.Description ?? string.Empty
                })
                .ToList();

            // The picker is rebuilt before filtering so ApplyTeamFilter reads a selection that
            // matches the fresh factory list.
            await LoadFactoryFilterAsync();
            ApplyTeamFilter();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TeamsPage.LoadTeamsAsync failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
    }

    /// <summary>
    /// Loads factories and populates the status bar filter dropdown.
    /// </summary>
    private async Task LoadFactoryFilterAsync()
    {
        try
        {
            _isLoadingFactoryFilter = true;
            var factories = await App.Db.GetFactoriesAsync();
            var items = new List<FactoryFilterItem>
            {
                new FactoryFilterItem
                {
                    // An empty Id marks the entry that means no filter; ApplyTeamFilter treats an
                    // empty or blank Id as showing all teams.
                    Id = string.Empty,
                    Name = AppResources.AllFactories
                }
            };
            // Factories are sorted by name and labelled with their code in parentheses when one
            // exists, so a factory named North with code N1 shows as North (N1) and one with a
            // blank code shows as North.
            items.AddRange(factories
                .OrderBy(x => x.Name)
                .Select(x => new FactoryFilterItem
                {
                    Id = x.Id,
                    Name = string.IsNullOrWhiteSpace(x.Code) ? x.Name : $"{x.Name} ({x.Code})"
                }));

            // The current choice is read before ItemsSource is replaced so it can be restored by
            // Id afterwards.
            var previousSelection = PickerFactoryFilter.SelectedItem as FactoryFilterItem;
            var selectedId = previousSelection?.Id ?? string.Empty;

            PickerFactoryFilter.ItemsSource = items;
            PickerFactoryFilter.ItemDisplayBinding = new Binding(nameof(FactoryFilterItem.Name));

            // Selection is restored by Id rather than by index because the sorted list can shift;
            // if the factory is gone, FindIndex returns -1 and index 0, the all-factories entry,
            // is chosen.
            var indexToSelect = items.FindIndex(x => x.Id == selectedId);
            PickerFactoryFilter.SelectedIndex = indexToSelect >= 0 ? indexToSelect : 0;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TeamsPage.LoadFactoryFilterAsync failed.");
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
        }
        finally
        {
            _isLoadingFactoryFilter = false;
        }
    }

    /// <summary>
    /// Applies local factory filtering to the teams list and updates status text.
    /// </summary>
    private void ApplyTeamFilter()
    {
        IEnumerable<TeamRow> filtered = _allTeams;

        var selected = PickerFactoryFilter.SelectedItem as FactoryFilterItem;
        var selectedFactoryId = selected?.Id ?? string.Empty;
        // An empty or blank Id, from the all-factories entry or from no selection at all, skips
        // filtering.
        if (!string.IsNullOrWhiteSpace(selectedFactoryId))
        {
            // Matching is an exact, case-sensitive comparison against each team's FactoryId.
            filtered = filtered.Where(x => x.FactoryId == selectedFactoryId);
        }

        // Rows are sorted by name and materialized before binding, so the count in the status
        // equals the number of rows shown.
        var finalRows = filtered.OrderBy(x => x.Name).ToList();
        TeamsList.ItemsSource = finalRows;
        SetStatus(string.Format(AppResources.TeamsCountFormat, finalRows.Count));
    }

    private void OnFactoryFilterChanged(object? sender, EventArgs e)
    {
        try
        {
            // Selection changes raised while the picker is being rebuilt are ignored, because
            // LoadTeamsAsync applies the filter itself afterwards.
            if (_isLoadingFactoryFilter)
            {
                return;
            }

            ApplyTeamFilter();
        }
        catch (Exception ex)
        {
            // This handler is synchronous, so logging and the alert are posted to the main thread
            // as async work instead of being awaited here.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "TeamsPage.OnFactoryFilterChanged failed.");
                await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
            });
        }
    }

    private void OnClearFactoryFilterClicked(object? sender, EventArgs e)
    {
        try
        {
            // Before the first load the picker has no items, so the click does nothing.
            if (PickerFactoryFilter.ItemsSource is null)
            {
                return;
            }

            // Index 0 is the all-factories entry; setting it raises OnFactoryFilterChanged, which
            // refilters the list.
            PickerFactoryFilter.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "TeamsPage.OnClearFactoryFilterClicked failed.");
                await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.OK);
            });
        }
    }

    /// <summary>
    /// Opens the create team page.
    /// </summary>
    private async void OnAddTeamClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.Navigation.PushAsync(new CreateTeamPage());
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TeamsPage.OnAddTeamClicked failed.");
            await DisplayAlertAsync(AppResources.Teams, ex.Message, AppResources.OK);
        }
    }

    private async void TeamsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection.FirstOrDefault() is not TeamRow selectedTeam)
            {
                return;
            }

            // Reset selection so the same row can be tapped repeatedly.
            TeamsList.SelectedItem = null;

            var editTeamAction = AppResources.TeamsEditTeam;
            var teamMembersAction = AppResources.TeamsTeamMembers;

            // Cancel is the cancel button and null means no destructive button; the result is
            // compared with the same resource strings, so a cancel or dismiss matches neither
            // branch and nothing happens.
            var action = await DisplayActionSheetAsync(
                selectedTeam.Name,
                AppResources.Cancel,
                null,
                editTeamAction,
                teamMembersAction);

            if (action == editTeamAction)
            {
                await Shell.Current.Navigation.PushAsync(new CreateTeamPage(selectedTeam));
                return;
            }

            if (action == teamMembersAction)
            {
                // The members page receives only the team's Id and Name, not the row itself.
                await Shell.Current.Navigation.PushAsync(new TeamMembersPage(selectedTeam.Id, selectedTeam.Name));
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TeamsPage.TeamsList_SelectionChanged failed.");
            await DisplayAlertAsync(AppResources.Teams, ex.Message, AppResources.OK);
        }
    }

    /// <summary>
    /// Deletes a team after confirmation.
    /// </summary>
    private async Task TryDeleteTeamAsync(TeamRow team)
    {
        try
        {
            // Nothing changes unless the user confirms with Yes.
            var confirm = await DisplayAlertAsync(
                AppResources.Delete,
                string.Format(AppResources.TeamsDeleteConfirmFormat, team.Name),
                AppResources.Yes,
                AppResources.No);
            if (!confirm)
            {
                return;
            }

            SetStatus(AppResources.TeamsDeletingOnServer);
            ButtonAddTeam.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            PickerFactoryFilter.IsEnabled = false;
            ButtonClearFactoryFilter.IsEnabled = false;

            // The team is deleted on the server first, then RefreshAsync syncs and reloads so the
            // local list reflects the deletion.
            await App.Api.DeleteTeamAsync(team.Id, CancellationToken.None);
            await RefreshAsync();

            // This status replaces the team count that the reload set.
            SetStatus(AppResources.TeamsDeleted);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TeamsPage.TryDeleteTeamAsync failed.");
            await DisplayAlertAsync(AppResources.Teams, ex.Message, AppResources.OK);
        }
        finally
        {
            // The finally block runs on every exit, including a declined confirmation, so the
            // controls end up enabled either way.
            ButtonAddTeam.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
            PickerFactoryFilter.IsEnabled = true;
            ButtonClearFactoryFilter.IsEnabled = true;
        }
    }

    /// <summary>
    /// Picker entry pairing a factory Id with its display label; an empty Id marks the
    /// all-factories entry, and the picker binds to Name for display.
    /// </summary>
    private sealed class FactoryFilterItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
