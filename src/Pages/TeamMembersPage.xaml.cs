/*
 * Shows and edits the membership of one team. Each time the page appears, it syncs team members
 * from the server into the local database, then lists them as rows that pair each member with a
 * user's display text. Adding lets the user pick someone from the locally synced users and creates
 * the membership through the API. Tapping a row offers removal through the API. After either edit
 * the page resyncs and rebuilds the list from the local database, and LabelStatus shows each step
 * in turn.
 */
using static Fennorio.Services.ApiClient;
using Fennorio.Services.Sync;
using Fennorio.Models;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class TeamMembersPage : ContentPage
{
    private readonly string _teamId;
    private readonly string _teamName;
    /// <summary>
    /// Built once in the constructor from App.Api and App.Db, and shared by every handler on this
    /// page.
    /// </summary>
    private readonly SyncService _sync;

    public TeamMembersPage(string teamId, string teamName)
    {
        InitializeComponent();
        _teamId = teamId;
        _teamName = teamName;
        _sync = new SyncService(App.Api, App.Db);
        LabelTitle.Text = string.Format(AppResources.TeamMembersTeamFormat, _teamName);
        LabelTeamId.Text = "TeamId: " + _teamId;
        ButtonAddMember.Clicked += OnAddMemberClicked;
    }

    /// <summary>
    /// The members sync runs here and again inside RefreshAsync. RefreshAsync catches its own
    /// errors, so this catch mostly receives failures from the first sync.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await EnsureTeamMembersSyncedAsync();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            LabelStatus.Text = AppResources.TeamMembersFailed;
            await App.Log.ErrorAsync(ex, "TeamMembersPage.OnAppearing failed.");
            await DisplayAlertAsync(AppResources.TeamsTeamMembers, ex.Message, AppResources.OK);
        }
    }

    private async Task EnsureTeamMembersSyncedAsync()
    {
        LabelStatus.Text = AppResources.TeamMembersSyncingMembers;
        await _sync.SyncTeamMembersAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            LabelStatus.Text = AppResources.TeamMembersSyncingFromServer;
            // The value returned by the sync is shown only in the status text. The list itself is
            // read back from the local database below.
            var syncedMemberCount = await _sync.SyncTeamMembersAsync(CancellationToken.None);
            LabelStatus.Text = string.Format(AppResources.TeamMembersSyncedLoadingFormat, syncedMemberCount);
            var local = await App.Db.GetTeamMembersByTeamIdAsync(_teamId);
            var users = await App.Db.GetUsersForPickerAsync();
            // ToDictionary throws if two users share an Id. The catch below turns that into a
            // status message and an alert.
            var userMap = users.ToDictionary(u => u.Id, u => u.DisplayText);
            var rows = local
                .Select(x =>
                {
                    userMap.TryGetValue(x.UserId, out var display);
                    // Falls back to the raw id when the user is missing from the map or has a
                    // blank display text. For example, a member whose UserId "u7" has no local
                    // user is shown as "u7".
                    display = string.IsNullOrWhiteSpace(display) ? x.UserId : display;
                    return new MemberRow
                    {
                        TeamMemberId = x.Id,
                        UserId = x.UserId,
                        Text = display
                    };
                })
                .ToList();
            // Assigning a new list replaces every item rather than updating rows in place.
            MembersList.ItemsSource = rows;
            LabelStatus.Text = string.Format(AppResources.TeamMembersCountFormat, rows.Count);
        }
        catch (Exception ex)
        {
            LabelStatus.Text = AppResources.TeamMembersFailed;
            await App.Log.ErrorAsync(ex, "TeamMembersPage.RefreshAsync failed.");
            await DisplayAlertAsync(AppResources.TeamsTeamMembers, ex.Message, AppResources.OK);
        }
    }

    private async void OnAddMemberClicked(object? sender, EventArgs e)
    {
        try
        {
            // Users, teams and members are synced before the picker so that it offers current
            // users.
            LabelStatus.Text = AppResources.TeamMembersSyncingData;
            await _sync.SyncUsersAsync();
            await _sync.SyncTeamsAsync();
            await EnsureTeamMembersSyncedAsync();

            var users = await App.Db.GetUsersForPickerAsync();
            if (users == null || users.Count == 0)
            {
                await DisplayAlertAsync(AppResources.TeamMembersAddMember, AppResources.TeamMembersNoUsersFound, AppResources.OK);
                return;
            }

            // Display texts are de-duplicated and sorted. If two users share a text, only one
            // entry appears, and the lookup below resolves it to the first matching user.
            var options = users
                .Select(u => u.DisplayText)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
            var cancelAction = AppResources.Cancel;
            var chosen = await DisplayActionSheetAsync(AppResources.TeamMembersSelectUser, cancelAction, null, options);
            // The sheet returns null or the cancel text when dismissed, so both end the add
            // without a server call.
            if (string.IsNullOrWhiteSpace(chosen) || chosen == cancelAction) return;
            var user = users.FirstOrDefault(u => u.DisplayText == chosen);
            if (user is null || string.IsNullOrWhiteSpace(user.Id)) return;

            // The button is disabled only from here on, but the finally block re-enables it on
            // every path, including the early returns above.
            ButtonAddMember.IsEnabled = false;
            LabelStatus.Text = AppResources.TeamMembersAddingOnServer;
            await App.Api.CreateTeamMemberAsync(new CreateTeamMemberRequest
            {
                TeamId = _teamId,
                UserId = user.Id
            });
            await EnsureTeamMembersSyncedAsync();
            await RefreshAsync();
            LabelStatus.Text = AppResources.TeamMembersAdded;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TeamMembersPage.OnAddMemberClicked failed.");
            await DisplayAlertAsync(AppResources.TeamMembersAddMember, ex.Message, AppResources.OK);
        }
        finally
        {
            ButtonAddMember.IsEnabled = true;
        }
    }

    private async void MembersList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (sender is CollectionView cv)
            {
                // Clearing the selection raises this event again with an empty selection, which
                // the check below ignores. It also lets the same row be tapped again.
                cv.SelectedItem = null;
            }

            if (e.CurrentSelection == null || e.CurrentSelection.Count == 0) return;
            if (e.CurrentSelection[0] is not MemberRow row) return;
            var cancelAction = AppResources.Cancel;
            var removeFromTeamAction = AppResources.TeamMembersRemoveFromTeam;
            var action = await DisplayActionSheetAsync(row.Text, cancelAction, null, removeFromTeamAction);
            if (action != removeFromTeamAction) return;
            LabelStatus.Text = AppResources.TeamMembersRemovingOnServer;
            // The membership is removed by team id and user id, not by the row's TeamMemberId.
            await App.Api.DeleteTeamMemberAsync(_teamId, row.UserId);
            await EnsureTeamMembersSyncedAsync();
            await RefreshAsync();
            LabelStatus.Text = AppResources.TeamMembersRemoved;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TeamMembersPage.MembersList_SelectionChanged failed.");
            await DisplayAlertAsync(AppResources.TeamsTeamMembers, ex.Message, AppResources.OK);
        }
    }
}
