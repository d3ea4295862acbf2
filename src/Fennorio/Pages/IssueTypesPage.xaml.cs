/*
 * Shows the issue types to Supervisor and Admin users and lets them open a page to create or edit
 * one. OnAppearing checks the active role and leaves the page for any other role. It then picks
 * the desktop or non-desktop layout. Only the desktop layout syncs issue types from the API into
 * the local database and reloads them. The loaded rows are cached in _allIssueTypes, so the sort
 * toggle reorders that cache without another sync.
 */
using Fennorio.Models;
using Fennorio.Resources.Strings;
using Fennorio.Services;
using Fennorio.Services.Sync;

namespace Fennorio.Pages;

public partial class IssueTypesPage : ContentPage
{
    /// <summary>
    /// Assigned in the constructor; the null! initializer only satisfies nullability checks.
    /// </summary>
    private readonly ApiClient _api = null!;
    private readonly SyncService _sync = null!;
    /// <summary>
    /// Shared by UpdateSortButtonText and ApplySort, so the arrow and the list order always agree.
    /// </summary>
    private bool _sortNameAscending = true;
    /// <summary>
    /// Holds the rows from the last load in database order; ApplySort builds a sorted copy from it.
    /// </summary>
    private List<IssueTypeRow> _allIssueTypes = [];

    public IssueTypesPage()
    {
        InitializeComponent();

        _api = App.Api;
        _sync = new SyncService(_api, App.Db);
        // The first layout is chosen by platform alone; OnAppearing may later switch to desktop
        // for an Admin user.
        ConfigurePlatformView();
        ButtonAddIssueType.Clicked += OnAddIssueTypeClicked;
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
            // Only the exact strings "Supervisor" and "Admin" pass, so a null or differently cased
            // role is denied and the page is popped.
            if (role != "Supervisor" && role != "Admin")
            {
                await DisplayAlertAsync(
                    AppResources.AccessDenied,
                    AppResources.IssueTypesAccessDeniedMessage,
                    AppResources.CommonOk);
                await Shell.Current.Navigation.PopAsync();
                return;
            }

            var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);
            // An Admin gets the desktop layout on any platform, for example on Android.
            var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI
                || DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst
                || isAdmin;

            DesktopContent.IsVisible = isDesktop;
            NonDesktopContent.IsVisible = !isDesktop;

            // The non-desktop layout never syncs or loads, so its list stays empty.
            if (isDesktop)
            {
                await RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "IssueTypesPage.OnAppearing access check failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private void ConfigurePlatformView()
    {
        var isDesktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI
            || DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

        DesktopContent.IsVisible = isDesktop;
        NonDesktopContent.IsVisible = !isDesktop;
    }

    private void SetStatus(string text)
    {
        LabelStatus.Text = text;
        LabelStatusTop.Text = text;
    }

    private void UpdateSortButtonText()
    {
        // We're sorting by Name, so arrow only indicates direction.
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
        ApplySort();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Disabling the buttons keeps a second sync or sort from starting while this one runs;
            // the finally block turns them back on even after a failure.
            ButtonAddIssueType.IsEnabled = false;
            ButtonRefresh.IsEnabled = false;
            ButtonSortName.IsEnabled = false;
            SetStatus(AppResources.IssueTypesSyncing);

            var synced = await _sync.SyncIssueTypesAsync(CancellationToken.None);

            // This status is brief: ApplySort replaces it with the row count once loading
            // finishes.
            SetStatus(string.Format(AppResources.IssueTypesSyncedLoadingFormat, synced));
            await LoadIssueTypesAsync();
        }
        catch (Exception ex)
        {
            SetStatus(AppResources.IssueTypesSyncFailed);
            await App.Log.ErrorAsync(ex, "IssueTypesPage.RefreshAsync failed.");
            // Uses ex.ToString(), so the alert shows the stack trace, not just the message.
            await DisplayAlertAsync(AppResources.IssueTypes, ex.ToString(), AppResources.CommonOk);
        }
        finally
        {
            ButtonAddIssueType.IsEnabled = true;
            ButtonRefresh.IsEnabled = true;
            ButtonSortName.IsEnabled = true;
        }
    }

    private async Task LoadIssueTypesAsync()
    {
        try
        {
            var items = await App.Db.GetIssueTypesAsync();
            // Null Code and Description values become empty strings, so the rows never hold null
            // for them.
            _allIssueTypes = items.Select(x => new IssueTypeRow
            {
                Id = x.Id,
                Code = x.Code ?? string.Empty,
                Name = x.Name,
                Description = x.Description ?? string.Empty,
                Severity = x.Severity
            }).ToList();
            ApplySort();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "IssueTypesPage.LoadIssueTypesAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private void ApplySort()
    {
        // Sorts the cached rows by Name with the default string comparer, and a fresh list is
        // assigned each time so the view rebinds.
        IEnumerable<IssueTypeRow> ordered = _allIssueTypes;
        ordered = _sortNameAscending
            ? ordered.OrderBy(x => x.Name)
            : ordered.OrderByDescending(x => x.Name);

        var list = ordered.ToList();
        IssueTypesList.ItemsSource = list;
        SetStatus(string.Format(AppResources.IssueTypesCountFormat, list.Count));
    }

    private async void OnAddIssueTypeClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.Navigation.PushAsync(new CreateIssueTypePage());
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "IssueTypesPage.OnAddIssueTypeClicked failed.");
            await DisplayAlertAsync(AppResources.IssueTypes, ex.Message, AppResources.CommonOk);
        }
    }

    private async void IssueTypesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection.FirstOrDefault() is not IssueTypeRow row)
            {
                return;
            }

            // Clearing the selection lets the same row be tapped again; the resulting
            // empty-selection event stops at the type check above.
            IssueTypesList.SelectedItem = null;
            // Passes the tapped row to CreateIssueTypePage, unlike the add button, which opens it
            // with no row.
            await Shell.Current.Navigation.PushAsync(new CreateIssueTypePage(row));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "IssueTypesPage.IssueTypesList_SelectionChanged failed.");
            await DisplayAlertAsync(AppResources.IssueTypes, ex.Message, AppResources.CommonOk);
        }
    }
}
