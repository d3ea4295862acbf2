/*
 * Edits one locally stored transport request. Each time the page appears it reads the row by id
 * from App.Db, fills the entries, date pickers and status radio buttons, and enables status
 * choices according to the active user's transport role. Save validates the input, checks the role
 * again and, for dispatchers, the allowed status step, then writes the fields and any status
 * change locally, runs transport sync and navigates back. Delete is for supervisors only: it
 * soft-deletes the row, pushes, and navigates back. The handlers share state: _originalStatus,
 * captured at load, is used by save and by the cancel-warning revert; _suppressStatusWarning mutes
 * that warning during programmatic check changes; and the two busy flags keep save and delete from
 * overlapping.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Fennorio.Models.Transport;
using Fennorio.Resources.Strings;
using Fennorio.Services.Sync;

namespace Fennorio.Pages.Transport;

[QueryProperty(nameof(LocalId), "localId")]
public partial class EditTransportRequestPage : ContentPage
{
    /// <summary>
    /// Filled by shell navigation through the "localId" query parameter. While it is empty,
    /// loading, saving and deleting all return early.
    /// </summary>
    private string _localId = "";
    /// <summary>
    /// The status as stored when the page loaded, or empty if the row's status was null. Save
    /// compares the selection to it to decide whether to write a status change and which dispatcher
    /// steps are allowed, and the cancel-warning revert re-checks the radio button that matches it.
    /// </summary>
    private string _originalStatus = "";
    /// <summary>
    /// While true, OnCancelledStatusCheckedChanged ignores events, so radio buttons checked from
    /// code during load or revert do not trigger the cancel warning.
    /// </summary>
    private bool _suppressStatusWarning;
    /// <summary>
    /// Both click handlers check both busy flags, so a save and a delete never run at the same
    /// time.
    /// </summary>
    private bool _isSaveRunning = false;
    private bool _isDeleteRunning = false;
    /// <summary>
    /// True once the loading date is meaningful, either because the row had one or because the user
    /// picked one. While false, save passes null instead of the picker's default date.
    /// </summary>
    private bool _loadingDateSet;
    private bool _requiredByDateSet;

    public string LocalId
    {
        get => _localId;
        set => _localId = value;
    }

    public EditTransportRequestPage()
    {
        InitializeComponent();
        // Any pick marks the date as chosen, so save will store it rather than null.
        LoadingDatePicker.DateSelected += (_, _) => _loadingDateSet = true;
        RequiredByDatePicker.DateSelected += (_, _) => _requiredByDateSet = true;
    }

    /// <summary>
    /// Runs each time the page appears, so the fields are refilled from the stored row every time
    /// the page is shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        await LoadLocalAsync();
    }

    /// <summary>
    /// Loads local transport request row and fills UI.
    /// </summary>
    private async Task LoadLocalAsync()
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        // If no row matches the id, the controls keep whatever values they already had and the
        // role-based enabling below is skipped.
        var row = await App.Db.GetTransportRequestByIdAsync(LocalId);
        if (row == null)
            return;

        RequestNoEntry.Text = row.RequestNo;
        ClientEntry.Text = row.Client;
        CarrierNameEntry.Text = row.CarrierName;
        LoadingAddressEntry.Text = row.LoadingAddress;

        // The flags follow the stored values, so an empty date stays null on save unless the user
        // picks one.
        _loadingDateSet = row.LoadingAtUtc.HasValue;
        _requiredByDateSet = row.RequiredByUtc.HasValue;

        // Only the date part is shown, so any time of day in the stored value is not kept when
        // saving.
        if (row.LoadingAtUtc.HasValue)
            LoadingDatePicker.Date = row.LoadingAtUtc.Value.Date;

        if (row.RequiredByUtc.HasValue)
            RequiredByDatePicker.Date = row.RequiredByUtc.Value.Date;

        UnloadingAddressEntry.Text = row.UnloadingAddress;
        MaterialEntry.Text = row.Material;
        // Formatted with the current culture, so the first attempt in TryParseDecimal reads it
        // back unchanged.
        QuantityEntry.Text = row.QuantityKg?.ToString(CultureInfo.CurrentCulture);
        DriverNameEntry.Text = row.DriverName;
        TruckTextEntry.Text = row.TruckText;
        FreightPriceEntry.Text = row.FreightPrice?.ToString(CultureInfo.CurrentCulture);
        NoteEditor.Text = row.Note;
        RequestedByEntry.Text = string.IsNullOrWhiteSpace(row.RequestedByName)
            ? AppResources.TransportUnknownUser
            : row.RequestedByName;
        AcceptedByEntry.Text = string.IsNullOrWhiteSpace(row.AcceptedByName)
            ? AppResources.TransportNotAcceptedYet
            : row.AcceptedByName;
        _originalStatus = row.Status ?? "";

        // Checking the buttons here would otherwise fire the cancel-warning handler for a row that
        // is already cancelled.
        _suppressStatusWarning = true;
        // Matching ignores case. A status that matches none of the five leaves every button
        // unchecked, and save will then ask the user to select one.
        NewStatusRadioButton.IsChecked = string.Equals(row.Status, "new", StringComparison.OrdinalIgnoreCase);
        OrderedStatusRadioButton.IsChecked = string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase);
        LoadedStatusRadioButton.IsChecked = string.Equals(row.Status, "loaded", StringComparison.OrdinalIgnoreCase);
        CompletedStatusRadioButton.IsChecked = string.Equals(row.Status, "completed", StringComparison.OrdinalIgnoreCase);
        CancelledStatusRadioButton.IsChecked = string.Equals(row.Status, "cancelled", StringComparison.OrdinalIgnoreCase);
        _suppressStatusWarning = false;

        // With no active user the role stays null, and the user is treated as neither dispatcher
        // nor supervisor.
        var userId = await App.Db.GetActiveUserIdAsync();
        string? role = null;
        if (!string.IsNullOrWhiteSpace(userId))
            role = await App.Db.GetTransportRoleForUserAsync(userId);

        var isDispatcher = string.Equals(role, "dispatcher", StringComparison.OrdinalIgnoreCase);
        var isSupervisor = string.Equals(role, "supervisor", StringComparison.OrdinalIgnoreCase);

        // Only dispatchers and supervisors can see the Cancelled option, and only supervisors can
        // see Delete.
        CancelledStatusRadioButton.IsVisible = isDispatcher || isSupervisor;
        DeleteButton.IsVisible = isSupervisor;

        // Supervisors may pick any status, including moving a request back to an earlier one.
        if (isSupervisor)
        {
            NewStatusRadioButton.IsEnabled = true;
            OrderedStatusRadioButton.IsEnabled = true;
            LoadedStatusRadioButton.IsEnabled = true;
            CompletedStatusRadioButton.IsEnabled = true;
            CancelledStatusRadioButton.IsEnabled = true;
            return;
        }

        // Any other role, or no role, sees the status read-only.
        if (!isDispatcher)
        {
            NewStatusRadioButton.IsEnabled = false;
            OrderedStatusRadioButton.IsEnabled = false;
            LoadedStatusRadioButton.IsEnabled = false;
            CompletedStatusRadioButton.IsEnabled = false;
            CancelledStatusRadioButton.IsEnabled = false;
            return;
        }

        // Dispatchers can only move forward. For example, from "ordered" the Loaded, Completed and
        // Cancelled buttons are enabled, and Ordered itself stays checked but disabled. From
        // "completed" or "cancelled" no button is enabled. These rules match the transition check
        // in OnSaveClicked.
        NewStatusRadioButton.IsEnabled = false;
        OrderedStatusRadioButton.IsEnabled = string.Equals(row.Status, "new", StringComparison.OrdinalIgnoreCase);
        LoadedStatusRadioButton.IsEnabled = string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase);
        CompletedStatusRadioButton.IsEnabled =
            string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(row.Status, "loaded", StringComparison.OrdinalIgnoreCase);
        CancelledStatusRadioButton.IsEnabled =
            string.Equals(row.Status, "new", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(row.Status, "loaded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks exactly the button that matches _originalStatus and unchecks the others.
    /// </summary>
    private void RestoreOriginalStatusSelection()
    {
        NewStatusRadioButton.IsChecked = string.Equals(_originalStatus, "new", StringComparison.OrdinalIgnoreCase);
        OrderedStatusRadioButton.IsChecked = string.Equals(_originalStatus, "ordered", StringComparison.OrdinalIgnoreCase);
        LoadedStatusRadioButton.IsChecked = string.Equals(_originalStatus, "loaded", StringComparison.OrdinalIgnoreCase);
        CompletedStatusRadioButton.IsChecked = string.Equals(_originalStatus, "completed", StringComparison.OrdinalIgnoreCase);
        CancelledStatusRadioButton.IsChecked = string.Equals(_originalStatus, "cancelled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks a dispatcher to confirm when the Cancelled button becomes checked, and puts the earlier
    /// selection back if they decline.
    /// </summary>
    private async void OnCancelledStatusCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Unchecking raises the event too (with Value false), and that case is ignored here.
        if (_suppressStatusWarning || !e.Value)
            return;

        var userId = await App.Db.GetActiveUserIdAsync();
        if (string.IsNullOrWhiteSpace(userId))
            return;

        var role = await App.Db.GetTransportRoleForUserAsync(userId);
        // Supervisors and other roles change to Cancelled without a prompt.
        if (!string.Equals(role, "dispatcher", StringComparison.OrdinalIgnoreCase))
            return;

        var proceed = await DisplayAlert(
            AppResources.Confirmation,
            AppResources.TransportCancelWarning,
            AppResources.Continue,
            AppResources.Cancel);

        // Choosing Continue keeps Cancelled selected.
        if (proceed)
            return;

        // Unchecking Cancelled and re-checking the original button raise more CheckedChanged
        // events, which the flag silences until the revert is done.
        _suppressStatusWarning = true;
        CancelledStatusRadioButton.IsChecked = false;
        RestoreOriginalStatusSelection();

        _suppressStatusWarning = false;
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (_isSaveRunning || _isDeleteRunning)
            return;

        if (_isSaveRunning)
            return;
        // Setting the flag and disabling the button before the first await keeps repeated taps
        // from starting a second save.
        _isSaveRunning = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Returning inside the try still runs the finally block, which re-enables the button.
            if (string.IsNullOrWhiteSpace(LocalId))
                return;

            // --- Validation ---

            var client = ClientEntry.Text?.Trim();
            // The client is trimmed and is the only required text field.
            if (string.IsNullOrWhiteSpace(client))
            {
                await DisplayAlert(AppResources.Validation, AppResources.TransportClientRequired, AppResources.OK);
                return;
            }

            // Quantity is optional: empty input stores null, while unparseable input stops the
            // save with an alert.
            decimal? quantityKg = null;
            if (!string.IsNullOrWhiteSpace(QuantityEntry.Text))
            {
                if (!TryParseDecimal(QuantityEntry.Text, out var qty))
                {
                    await DisplayAlert(AppResources.Validation, AppResources.TransportInvalidQuantity, AppResources.OK);
                    return;
                }
                quantityKg = qty;
            }

            // Freight price follows the same rule as quantity.
            decimal? freightPrice = null;
            if (!string.IsNullOrWhiteSpace(FreightPriceEntry.Text))
            {
                if (!TryParseDecimal(FreightPriceEntry.Text, out var price))
                {
                    await DisplayAlert(AppResources.Validation, AppResources.TransportInvalidFreight, AppResources.OK);
                    return;
                }
                freightPrice = price;
            }

            var selectedStatus = GetSelectedStatus();
            if (string.IsNullOrWhiteSpace(selectedStatus))
            {
                await DisplayAlert(AppResources.Validation, AppResources.TransportSelectStatus, AppResources.OK);
                return;
            }

            // The role is read again here instead of relying on how the controls were enabled at
            // load.
            var userId = await App.Db.GetActiveUserIdAsync();
            string? role = null;
            if (!string.IsNullOrWhiteSpace(userId))
                role = await App.Db.GetTransportRoleForUserAsync(userId);

            var isDispatcher = string.Equals(role, "dispatcher", StringComparison.OrdinalIgnoreCase);
            var isSupervisor = string.Equals(role, "supervisor", StringComparison.OrdinalIgnoreCase);

            if (!isDispatcher && !isSupervisor)
            {
                await DisplayAlert(AppResources.AccessDenied, AppResources.TransportEditNotAllowed, AppResources.OK);
                return;
            }

            // Allowed dispatcher steps are: keeping the same status, new to ordered or cancelled,
            // ordered to loaded, completed or cancelled, and loaded to completed or cancelled. For
            // example, a move from "loaded" back to "ordered" is rejected. Supervisors skip this
            // check entirely.
            if (isDispatcher)
            {
                var allowedDispatcherTransition =
                    string.Equals(selectedStatus, _originalStatus, StringComparison.OrdinalIgnoreCase) ||
                    (string.Equals(_originalStatus, "new", StringComparison.OrdinalIgnoreCase) &&
                     (string.Equals(selectedStatus, "ordered", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(selectedStatus, "cancelled", StringComparison.OrdinalIgnoreCase))) ||
                    (string.Equals(_originalStatus, "ordered", StringComparison.OrdinalIgnoreCase) &&
                     (string.Equals(selectedStatus, "loaded", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(selectedStatus, "completed", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(selectedStatus, "cancelled", StringComparison.OrdinalIgnoreCase))) ||
                    (string.Equals(_originalStatus, "loaded", StringComparison.OrdinalIgnoreCase) &&
                     (string.Equals(selectedStatus, "completed", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(selectedStatus, "cancelled", StringComparison.OrdinalIgnoreCase)));

                if (!allowedDispatcherTransition)
                {
                    await DisplayAlert(
                        AppResources.TransportInvalidStatusTitle,
                        AppResources.TransportOperatorStatusNotAllowed,
                        AppResources.OK);
                    return;
                }
            }

            // --- Local update ---

            try
            {
                // Text is trimmed and null stays null. A date is sent only if its flag is set.
                await App.Db.UpdateTransportRequestLocalAsync(
                    id: LocalId,
                    requestNo: RequestNoEntry.Text?.Trim(),
                    client: client,
                    carrierName: CarrierNameEntry.Text?.Trim(),
                    loadingAddress: LoadingAddressEntry.Text?.Trim(),
                    loadingAtUtc: _loadingDateSet ? LoadingDatePicker.Date : null,
                    requiredByUtc: _requiredByDateSet ? RequiredByDatePicker.Date : null,
                    unloadingAddress: UnloadingAddressEntry.Text?.Trim(),
                    material: MaterialEntry.Text?.Trim(),
                    quantityKg: quantityKg,
                    driverName: DriverNameEntry.Text?.Trim(),
                    truckText: TruckTextEntry.Text?.Trim(),
                    freightPrice: freightPrice,
                    note: NoteEditor.Text?.Trim());

                // The status is written only when it differs from the loaded status, ignoring
                // case, and is passed with no accepting user and no deferral.
                if (!string.Equals(selectedStatus, _originalStatus, StringComparison.OrdinalIgnoreCase))
                {
                    await App.Db.ChangeTransportRequestStatusLocalAsync(
                        id: LocalId,
                        status: selectedStatus,
                        acceptedByUserId: null,
                        deferredUntilUtc: null);
                }

                // --- Immediate sync ---
                await SyncBootstrapper.RunTransportRelatedSyncAsync(CancellationToken.None);
                // Navigates two levels back after a successful sync. If the sync throws, the local
                // update has already been written, and the error is logged and shown instead.
                await Shell.Current.GoToAsync("../..");
            }
            catch (Exception ex)
            {
                // The log entry includes the local id so the row can be found.
                await App.Log.ErrorAsync(ex, "EditTransportRequestPage: save failed. LocalId=" + LocalId);
                await DisplayAlert(AppResources.Error, AppResources.TransportSaveFailed + ex.Message, AppResources.OK);
            }
        }
        finally
        {
            // Runs on every path, including early validation returns, so the page never stays
            // locked.
            _isSaveRunning = false;
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the first checked button in the order new, ordered, loaded, completed, cancelled, or
    /// null if none is checked.
    /// </summary>
    private string? GetSelectedStatus()
    {
        if (NewStatusRadioButton.IsChecked)
            return "new";

        if (OrderedStatusRadioButton.IsChecked)
            return "ordered";

        if (LoadedStatusRadioButton.IsChecked)
            return "loaded";

        if (CompletedStatusRadioButton.IsChecked)
            return "completed";

        if (CancelledStatusRadioButton.IsChecked)
            return "cancelled";

        return null;
    }

    /// <summary>
    /// Parse decimal from UI input using current culture, with invariant fallback.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        // On failure value is 0.
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // The current culture is tried first, then the invariant culture. NumberStyles.Number
        // allows surrounding whitespace, a sign, group separators and a decimal point, but not
        // currency symbols or exponents. For example, under en-US "1,250.5" parses to 1250.5.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
               || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        if (_isDeleteRunning || _isSaveRunning)
            return;

        if (_isDeleteRunning)
            return;
        // Set before the first await, like the save flag, so a second tap cannot start another
        // delete.
        _isDeleteRunning = true;
        DeleteButton.IsEnabled = false;
        try
        {
            if (string.IsNullOrWhiteSpace(LocalId))
                return;

            var userId = await App.Db.GetActiveUserIdAsync();
            string? role = null;
            if (!string.IsNullOrWhiteSpace(userId))
                role = await App.Db.GetTransportRoleForUserAsync(userId);

            // The role is read again here, so a user who is not a supervisor is refused even
            // though the button is hidden from them.
            if (!string.Equals(role, "supervisor", StringComparison.OrdinalIgnoreCase))
            {
                await DisplayAlert(AppResources.AccessDenied, AppResources.TransportDeleteAdminOnly, AppResources.OK);
                return;
            }

            var confirmed = await DisplayAlert(AppResources.TransportDeleteTitle, AppResources.TransportDeleteConfirm, AppResources.Delete, AppResources.Cancel);
            if (!confirmed)
                return;

            // The row is soft-deleted locally, then only a transport push is run, not the full
            // transport sync used by save.
            await App.Db.SoftDeleteTransportRequestLocalAsync(LocalId);

            // --- Immediate sync ---
            await SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);
            await Shell.Current.GoToAsync("../..");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "EditTransportRequestPage: delete failed. LocalId=" + LocalId);
            await DisplayAlert(AppResources.Error, AppResources.TransportDeleteFailed + ex.Message, AppResources.OK);
        }
        finally
        {
            // Re-enables Delete on every path, including refusal, declined confirmation and
            // failure.
            _isDeleteRunning = false;
            DeleteButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Goes back one level without saving. Unsaved edits are dropped.
    /// </summary>
    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }
}
