/*
 * Shows the current and upcoming on-call assignments and lets the user open a page to add one or
 * to open a selected row. The constructor picks the layout from the platform alone, and
 * OnAppearing then picks it again with the active user's role. Rows are loaded only when the
 * desktop layout is shown. They are built off the UI thread, filtered to active or future entries,
 * sorted, and then bound on the main thread. A separate button reads the same data again and lists
 * who is on duty right now in an alert.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Fennorio.Data;
using Fennorio.Models;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class OnCallAssignmentsPage : ContentPage
{
    public OnCallAssignmentsPage()
    {
        InitializeComponent();
        ConfigurePlatformView();

        // Handlers are attached once here; the list's SelectionChanged handler is not attached in
        // this class.
        ButtonAddRow.Clicked += OnAddRowClicked;
        ButtonWhoIsOnDutyNow.Clicked += OnWhoIsOnDutyNowClicked;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        var role = await App.Db.GetActiveUserRoleAsync();
        var isAdmin = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase);

        var isDesktopPlatform =
            DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
            DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

        // An admin gets the desktop layout even on a phone, which overrides the platform-only
        // choice made in ConfigurePlatformView.
        var useDesktopLayout = isDesktopPlatform || isAdmin;

        DesktopContent.IsVisible = useDesktopLayout;
        NonDesktopContent.IsVisible = !useDesktopLayout;

        // The mobile layout never loads rows, so the list stays unbound there.
        if (!useDesktopLayout)
            return;

        await LoadRowsFromDatabaseAsync();
    }

    private async void OnWhoIsOnDutyNowClicked(object? sender, EventArgs e)
    {
        // This uses the same query arguments as LoadRowsFromDatabaseAsync, so both views start
        // from the same set of assignments.
        var assignments = await App.Db.GetOnCallAssignmentsAsync(null, null, false);
        var nowUtc = DateTime.UtcNow;

        // The window includes both ends and a null EndAtUtc means open-ended, so an assignment
        // whose end equals nowUtc still counts as active.
        var active = assignments
            .Where(x => x.StartAtUtc <= nowUtc && (!x.EndAtUtc.HasValue || x.EndAtUtc.Value >= nowUtc))
            .ToList();

        if (active.Count == 0)
        {
            await DisplayAlertAsync(
                AppResources.OnCallAssignmentsPageInfoTitle,
                AppResources.OnCallAssignmentsPageNoActiveMessage,
                AppResources.CommonOk);
            return;
        }

        var lines = new List<string>();
        foreach (var assignment in active)
        {
            var userName = GetUserName(assignment);
            // A blank factory shows as "Global" here, while the list shows "---" for the same
            // case.
            var factory = string.IsNullOrWhiteSpace(assignment.FactoryName) ? "Global" : assignment.FactoryName;
            lines.Add($"{assignment.Role} - {userName} ({factory})");
        }

        var message = string.Join("\n", lines);

        await DisplayAlertAsync(
            AppResources.OnCallAssignmentsPageCurrentOnDutyTitle,
            message,
            AppResources.CommonOk);
    }

    private void ConfigurePlatformView()
    {
        var isDesktopPlatform =
            DeviceInfo.Current.Platform == DevicePlatform.WinUI ||
            DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

        DesktopContent.IsVisible = isDesktopPlatform;
        NonDesktopContent.IsVisible = !isDesktopPlatform;
    }

    private async Task LoadRowsFromDatabaseAsync()
    {
        // ConfigureAwait(false) lets the rest of this method run off the UI thread, which is why
        // ItemsSource is set through MainThread below.
        var rowsDb = await App.Db.GetOnCallAssignmentsAsync(null, null, false).ConfigureAwait(false);
        var nowUtc = DateTime.UtcNow;
        var rows = new List<OnCallAssignmentRowViewModel>();

        foreach (var item in rowsDb)
        {
            var isActiveCurrent = item.StartAtUtc <= nowUtc && (!item.EndAtUtc.HasValue || item.EndAtUtc.Value >= nowUtc);
            var isFuture = item.StartAtUtc > nowUtc;
            // Past assignments are dropped. For example, one that started yesterday and ended an
            // hour ago is neither active nor future.
            if (!isActiveCurrent && !isFuture)
                continue;

            rows.Add(new OnCallAssignmentRowViewModel
            {
                AssignmentId = item.Id,
                Role = item.Role,
                UserId = item.UserId,
                UserName = GetUserName(item),
                FactoryId = item.FactoryId,
                FactoryName = string.IsNullOrWhiteSpace(item.FactoryName) ? "---" : item.FactoryName,
                StartAtUtc = item.StartAtUtc,
                EndAtUtc = item.EndAtUtc,
                StartText = FormatDateTime(item.StartAtUtc),
                EndText = item.EndAtUtc.HasValue ? FormatDateTime(item.EndAtUtc.Value) : "---"
            });
        }

        // Active rows get key 0 and future rows get key 1, so active rows come first. Within each
        // group, rows are ordered by ascending start time.
        rows = rows
            .OrderBy(x => x.StartAtUtc <= nowUtc && (!x.EndAtUtc.HasValue || x.EndAtUtc.Value >= nowUtc) ? 0 : 1)
            .ThenBy(x => x.StartAtUtc)
            .ToList();

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            AssignmentsList.ItemsSource = rows;
        });
    }

    private async void OnAddRowClicked(object? sender, EventArgs e)
    {
        await Shell.Current.Navigation.PushAsync(new AddOnCallAssignmentPage());
    }

    /// <summary>
    /// The display name is tried first, then the username, and the raw UserId is the last fallback.
    /// </summary>
    private static string GetUserName(OnCallAssignmentRow item)
    {
        if (!string.IsNullOrWhiteSpace(item.UserDisplayName))
            return item.UserDisplayName;
        if (!string.IsNullOrWhiteSpace(item.Username))
            return item.Username;
        return item.UserId;
    }

    private static string FormatDateTime(DateTime value)
    {
        // The stored UTC value is converted to device-local time and formatted with the invariant
        // culture, so the pattern gives the same 24-hour text in every locale.
        return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    private async void AssignmentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not OnCallAssignmentRowViewModel selected)
            return;

        // Clearing the selection lets a tap on the same row raise SelectionChanged again.
        AssignmentsList.SelectedItem = null;
        await Shell.Current.Navigation.PushAsync(new AddOnCallAssignmentPage(selected));
    }
}
