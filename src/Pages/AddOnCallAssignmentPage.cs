/*
 * A MAUI page for creating, editing or deleting an on-call assignment, which links a user to a
 * role, an optional factory and a start and end time. Both constructors wire the control events
 * and set create-mode defaults. The edit constructor also stores a row, and its values are applied
 * only after OnAppearing has loaded users and factories into the pickers. Picker indexes map
 * directly onto the _users and _factories lists, so those lists must stay in the same order as the
 * picker items. Saving converts local times to UTC, checks the local database for overlaps, calls
 * the API, resyncs and pops the page.
 */
using Fennorio.Data;
using Fennorio.Models;
using Fennorio.Resources.Strings;
using Fennorio.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Fennorio.Pages;

public partial class AddOnCallAssignmentPage : ContentPage
{
    /// <summary>
    /// Null in create mode. When set, the page works in edit mode: Delete is shown and Save sends
    /// an update for this row's AssignmentId.
    /// </summary>
    private readonly OnCallAssignmentRowViewModel? _editRow;
    /// <summary>
    /// Kept in the same order as PickerUser.Items, because PickerUser.SelectedIndex is used
    /// directly as an index into this list.
    /// </summary>
    private List<UserPickerItem> _users = [];
    /// <summary>
    /// Kept in the same order as PickerFactory.Items, because PickerFactory.SelectedIndex is used
    /// directly as an index into this list.
    /// </summary>
    private List<(string Id, string Code, string Name)> _factories = [];
    public AddOnCallAssignmentPage()
    {
        InitializeComponent();

        ButtonCancel.Clicked += OnCancelClicked;
        ButtonSave.Clicked += OnSaveClicked;
        ButtonDelete.Clicked += OnDeleteClicked;
        CheckBoxNoEndDate.CheckedChanged += OnNoEndDateCheckedChanged;
        PickerRole.SelectedIndexChanged += OnRoleChanged;

        InitializeDefaults();
    }

    /// <summary>
    /// Runs the parameterless constructor first, so handlers and create defaults exist before the
    /// row is stored.
    /// </summary>
    public AddOnCallAssignmentPage(OnCallAssignmentRowViewModel editRow)
        : this()
    {
        _editRow = editRow;
    }

    /// <summary>
    /// Runs on every appearance. Reloading the pickers clears their items and selections, so edit
    /// values are reapplied afterwards, because they depend on the freshly loaded lists.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadPickersAsync();
        if (_editRow is not null)
        {
            ApplyEditValues();
        }
    }

    private void InitializeDefaults()
    {
        PageHeaderLabel.Text = AppResources.AddOnCallAssignmentTitle;
        FormModeLabel.Text = AppResources.AddOnCallAssignmentCreateDescription;
        var now = DateTime.Now;
        DatePickerStart.Date = now.Date;
        TimePickerStart.Time = now.TimeOfDay;
        DatePickerEnd.Date = now.Date;
        TimePickerEnd.Time = now.TimeOfDay;
    }

    /// <summary>
    /// After ConfigureAwait(false) the code may resume off the UI thread, so the picker items are
    /// filled inside InvokeOnMainThreadAsync.
    /// </summary>
    private async Task LoadPickersAsync()
    {
        _users = await App.Db.GetUsersForPickerAsync(includeDeleted: false).ConfigureAwait(false);
        _factories = await App.Db.GetFactoriesAsync().ConfigureAwait(false);

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            PickerUser.Items.Clear();
            PickerFactory.Items.Clear();

            foreach (var user in _users)
            {
                PickerUser.Items.Add(GetUserDisplayText(user));
            }

            foreach (var factory in _factories)
            {
                PickerFactory.Items.Add(GetFactoryDisplayText(factory));
            }
        });
    }

    private void ApplyEditValues()
    {
        if (_editRow is null)
        {
            return;
        }

        ButtonDelete.IsVisible = true;
        Title = AppResources.AddOnCallAssignmentEditTitle;
        PageHeaderLabel.Text = AppResources.AddOnCallAssignmentEditTitle;
        FormModeLabel.Text = AppResources.AddOnCallAssignmentEditTitle;

        // IndexOf is an exact, case-sensitive text match, and -1 leaves no role selected. Setting
        // SelectedIndex also raises OnRoleChanged.
        PickerRole.SelectedIndex = PickerRole.Items.IndexOf(_editRow.Role);

        // Users are loaded without deleted ones, so an assignment whose user is absent gets index
        // -1 and shows no selection.
        PickerUser.SelectedIndex = _users.FindIndex(x => x.Id == _editRow.UserId);

        if (string.Equals(_editRow.Role, "Global", StringComparison.OrdinalIgnoreCase))
        {
            PickerFactory.SelectedIndex = -1;
            PickerFactory.IsEnabled = false;
        }
        else
        {
            PickerFactory.SelectedIndex = _factories.FindIndex(x => x.Id == _editRow.FactoryId);
        }

        // Stored UTC times are shown in local time, e.g. 08:00 UTC displays as 10:00 in a UTC+2
        // zone.
        var localStart = _editRow.StartAtUtc.ToLocalTime();
        DatePickerStart.Date = localStart.Date;
        TimePickerStart.Time = localStart.TimeOfDay;

        if (_editRow.EndAtUtc.HasValue)
        {
            var localEnd = _editRow.EndAtUtc.Value.ToLocalTime();
            // CheckedChanged fires only when the value actually changes, so the end pickers are
            // enabled explicitly as well as through the handler.
            CheckBoxNoEndDate.IsChecked = false;
            DatePickerEnd.Date = localEnd.Date;
            TimePickerEnd.Time = localEnd.TimeOfDay;
            DatePickerEnd.IsEnabled = true;
            TimePickerEnd.IsEnabled = true;
        }
        else
        {
            CheckBoxNoEndDate.IsChecked = true;
            DatePickerEnd.IsEnabled = false;
            TimePickerEnd.IsEnabled = false;
        }
    }

    /// <summary>
    /// Global assignments carry no factory, so the factory picker is cleared and locked. Any other
    /// role, or no selection, re-enables it.
    /// </summary>
    private void OnRoleChanged(object? sender, EventArgs e)
    {
        var selectedRole = PickerRole.SelectedIndex >= 0 ? PickerRole.Items[PickerRole.SelectedIndex] : null;
        var isGlobal = string.Equals(selectedRole, "Global", StringComparison.OrdinalIgnoreCase);
        PickerFactory.IsEnabled = !isGlobal;
        if (isGlobal)
        {
            PickerFactory.SelectedIndex = -1;
        }
    }

    /// <summary>
    /// Falls back from DisplayName to Username to Id, and finally to "---" when Id is null. Blank
    /// or whitespace names are skipped.
    /// </summary>
    private static string GetUserDisplayText(UserPickerItem user)
    {
        if (!string.IsNullOrWhiteSpace(user.DisplayName))
        {
            return user.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(user.Username))
        {
            return user.Username;
        }

        return user.Id ?? "---";
    }

    /// <summary>
    /// Example: Name "North", Code "N1" gives "North (N1)". A blank code shows the name alone.
    /// </summary>
    private static string GetFactoryDisplayText((string Id, string Code, string Name) factory)
    {
        if (!string.IsNullOrWhiteSpace(factory.Code))
        {
            return $"{factory.Name} ({factory.Code})";
        }

        return factory.Name;
    }
    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var selectedRole = PickerRole.SelectedIndex >= 0
            ? PickerRole.Items[PickerRole.SelectedIndex]
            : null;
        // The bounds check against _users yields null instead of throwing if the picker and the
        // list ever differ in length.
        var selectedUser = PickerUser.SelectedIndex >= 0 && PickerUser.SelectedIndex < _users.Count
            ? _users[PickerUser.SelectedIndex]
            : null;
        // The cast to a nullable tuple lets the conditional produce null when no factory is
        // selected.
        var selectedFactory = PickerFactory.SelectedIndex >= 0 && PickerFactory.SelectedIndex < _factories.Count
            ? (ValueTuple<string, string, string>?)_factories[PickerFactory.SelectedIndex]
            : null;

        if (string.IsNullOrWhiteSpace(selectedRole) || selectedUser is null)
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.AddOnCallAssignmentRoleUserRequired, AppResources.CommonOk);
            return;
        }

        // A factory picked before the role became Global is discarded here, so Global is always
        // saved without a factory.
        if (string.Equals(selectedRole, "Global", StringComparison.OrdinalIgnoreCase))
        {
            selectedFactory = null;
        }

        // The date picker value sits at midnight, so adding the time of day gives the full local
        // moment, e.g. midnight plus 14:30 is 14:30 that day.
        var localStart = DatePickerStart.Date!.Value + TimePickerStart.Time!.Value;
        DateTime? localEnd = null;
        // An end time is used only when the checkbox is unchecked and both end pickers have
        // values. Otherwise the end stays null, meaning open-ended.
        if (!CheckBoxNoEndDate.IsChecked
            && DatePickerEnd.Date.HasValue
            && TimePickerEnd.Time.HasValue)
        {
            localEnd = DatePickerEnd.Date.Value + TimePickerEnd.Time.Value;
        }

        var startUtc = localStart.ToUniversalTime();
        var endUtc = localEnd?.ToUniversalTime();
        // The edited assignment's id is passed so the row is not reported as conflicting with
        // itself. Global passes a null factory id.
        if (await App.Db.OnCallRangeConflictExistsAsync(selectedRole, selectedFactory?.Item1, startUtc, endUtc, _editRow?.AssignmentId))
        {
            await DisplayAlertAsync(AppResources.AddOnCallAssignmentConflictTitle, AppResources.AddOnCallAssignmentConflictMessage, AppResources.CommonOk);
            return;
        }

        try
        {
            if (_editRow is null)
            {
                // A new ClientLocalId is generated on every create call.
                await App.Api.CreateOnCallAssignmentAsync(new ApiClient.CreateOnCallAssignmentRequest
                {
                    ClientLocalId = Guid.NewGuid().ToString(),
                    FactoryId = selectedFactory?.Item1,
                    UserId = selectedUser.Id,
                    Role = selectedRole,
                    StartAtUtc = startUtc,
                    EndAtUtc = endUtc
                });
                // Syncing after the API call refreshes local assignment data before the page
                // closes.
                await App.Sync.SyncOnCallAssignmentsAsync();
                await DisplayAlertAsync(AppResources.CommonOk, AppResources.AddOnCallAssignmentCreatedMessage, AppResources.CommonOk);
            }
            else
            {
                await App.Api.UpdateOnCallAssignmentAsync(_editRow.AssignmentId, new ApiClient.UpdateOnCallAssignmentRequest
                {
                    FactoryId = selectedFactory?.Item1,
                    UserId = selectedUser.Id,
                    Role = selectedRole,
                    StartAtUtc = startUtc,
                    EndAtUtc = endUtc
                });
                await App.Sync.SyncOnCallAssignmentsAsync();
                await DisplayAlertAsync(AppResources.CommonOk, AppResources.AddOnCallAssignmentUpdatedMessage, AppResources.CommonOk);
            }

            await Shell.Current.Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            // Only this one server message about end not after start is replaced with localized
            // text. Other errors are shown unchanged. No end-before-start check is made before the
            // API call.
            if (message.Contains("EndAtUtc must be greater than StartAtUtc", StringComparison.OrdinalIgnoreCase))
            {
                message = AppResources.AddOnCallAssignmentInvalidEndDateMessage;
            }

            await DisplayAlertAsync(AppResources.CommonError, message, AppResources.CommonOk);
            await App.Log.ErrorAsync(ex, "AddOnCallAssignmentPage.OnSaveClicked failed.");
        }
    }

    /// <summary>
    /// Same fallback chain as GetUserDisplayText, but a null user also yields "---".
    /// </summary>
    private static string GetUserDisplayTextSafe(UserPickerItem? user)
    {
        if (user is null)
        {
            return "---";
        }

        if (!string.IsNullOrWhiteSpace(user.DisplayName))
        {
            return user.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(user.Username))
        {
            return user.Username;
        }

        return user.Id ?? "---";
    }

    /// <summary>
    /// Same format as GetFactoryDisplayText, but a null factory yields "---".
    /// </summary>
    private static string GetFactoryDisplayTextSafe((string Id, string Code, string Name)? factory)
    {
        if (factory is null)
        {
            return "---";
        }

        if (!string.IsNullOrWhiteSpace(factory.Value.Code))
        {
            return $"{factory.Value.Name} ({factory.Value.Code})";
        }

        return factory.Value.Name;
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await Shell.Current.Navigation.PopAsync();
    }

    /// <summary>
    /// e.Value is true when "no end date" is checked, which disables both end pickers.
    /// </summary>
    private void OnNoEndDateCheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        var enableEnd = !e.Value;
        DatePickerEnd.IsEnabled = enableEnd;
        TimePickerEnd.IsEnabled = enableEnd;
    }

    /// <summary>
    /// Acts only in edit mode. DisplayAlertAsync returns true for Yes, and declining leaves the
    /// page untouched.
    /// </summary>
    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (_editRow is null)
        {
            return;
        }

        var confirmed = await DisplayAlertAsync(
            AppResources.Confirmation,
            AppResources.AddOnCallAssignmentDeleteConfirmMessage,
            AppResources.Yes,
            AppResources.Cancel);
        if (!confirmed)
        {
            return;
        }

        // Deletes on the server, then syncs. On failure the page stays open, shows the raw error
        // message and logs the exception.
        try
        {
            await App.Api.DeleteOnCallAssignmentAsync(_editRow.AssignmentId);
            await App.Sync.SyncOnCallAssignmentsAsync();
            await DisplayAlertAsync(AppResources.CommonOk, AppResources.AddOnCallAssignmentDeletedMessage, AppResources.CommonOk);
            await Shell.Current.Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
            await App.Log.ErrorAsync(ex, "AddOnCallAssignmentPage.OnDeleteClicked failed.");
        }
    }
}
