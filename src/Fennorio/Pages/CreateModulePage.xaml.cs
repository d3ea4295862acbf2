/*
 * Drives one form page for creating a module or, when given a ModuleRow, editing or deleting it.
 * The page can be built for either mode; every time it appears, it reloads the line picker from
 * the local database and then, in edit mode, fills the form from the module. Saving reads the
 * form, sends a create or an update request through the API client, runs a module sync and pops
 * the page. Deleting follows the same API-then-sync path after a confirmation. While a request
 * runs, SetBusy locks the form.
 */
using Fennorio.Models;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Pages;

public partial class CreateModulePage : ContentPage
{
    #region Variables
    /// <summary>
    /// Set only by the edit constructor; whether it is null decides create versus edit mode
    /// throughout the page.
    /// </summary>
    private readonly ModuleRow? _editModule;
    /// <summary>
    /// Null means no line. Only the picker's change handler writes this, so the request takes
    /// whatever the picker last reported.
    /// </summary>
    private string? _selectedLineId;
    private List<LinePickerItem> _lines = new();
    #endregion
    #region Constructores y metodos
    public CreateModulePage()
    {
        InitializeComponent();
        InitializeCreateMode();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the create-mode texts are set first. The edit
    /// texts replace them later, in ApplyEditValues, once the lines have loaded.
    /// </summary>
    public CreateModulePage(ModuleRow editModule) : this()
    {
        _editModule = editModule;
    }

    /// <summary>
    /// Runs on every appearance, so the picker list is rebuilt and, in edit mode, the form is
    /// refilled from _editModule each time. Errors are caught here because an exception leaving an
    /// async void method could not be awaited by the caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            await LoadLinesAsync();

            // Must follow LoadLinesAsync, because ApplyEditValues looks up the module's line in
            // _lines.
            if (_editModule != null)
                ApplyEditValues();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateModulePage.OnAppearing failed.");
            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.CommonError,
                string.Format(Fennorio.Resources.Strings.AppResources.CreateModulePreparationFailedFormat, ex.Message),
                Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }

    private void InitializeCreateMode()
    {
        Title = Fennorio.Resources.Strings.AppResources.CreateModuleTitle;
        PageHeaderLabel.Text = Fennorio.Resources.Strings.AppResources.CreateModuleHeader;
        FormModeLabel.Text = Fennorio.Resources.Strings.AppResources.CreateModuleCreateMode;
        ButtonCreate.Text = Fennorio.Resources.Strings.AppResources.CreateModuleCreate;
    }

    private async Task LoadLinesAsync()
    {
        var lines = await App.Db.GetLinesAsync();
        // The first entry is a placeholder with an empty Id that stands for no line. Real lines
        // therefore start at index 1.
        _lines = new List<LinePickerItem>
        {
            new LinePickerItem
            {
                Id = string.Empty,
                Name = Fennorio.Resources.Strings.AppResources.CreateModuleNoLine
            }
        };
        // The label is Item4 alone when Item3 is blank. Otherwise Item3 is appended in brackets,
        // e.g. Item4 "Press", Item3 "P2" gives "Press (P2)".
        _lines.AddRange(lines.Select(l => new LinePickerItem
        {
            Id = l.Item1,
            Name = string.IsNullOrWhiteSpace(l.Item3) ? l.Item4 : $"{l.Item4} ({l.Item3})"
        }));

        PickerLine.ItemsSource = _lines;
        PickerLine.ItemDisplayBinding = new Binding(nameof(LinePickerItem.Name));
        // Detaching before attaching keeps a single subscription across repeated appearances.
        PickerLine.SelectedIndexChanged -= PickerLine_SelectedIndexChanged;
        PickerLine.SelectedIndexChanged += PickerLine_SelectedIndexChanged;

        // The handler is attached before this line, so choosing the placeholder here also sets
        // _selectedLineId to null. Edit mode skips this step and leaves the choice to
        // ApplyEditValues.
        if (PickerLine.SelectedIndex < 0 && _lines.Count > 0 && _editModule == null)
            PickerLine.SelectedIndex = 0;
    }

    private void PickerLine_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (PickerLine.SelectedItem is LinePickerItem item)
        {
            // A blank Id, which only the placeholder has, is turned back into null.
            _selectedLineId = string.IsNullOrWhiteSpace(item.Id) ? null : item.Id;
        }
        else
        {
            _selectedLineId = null;
        }
    }

    private void ApplyEditValues()
    {
        if (_editModule == null) return;

        Title = Fennorio.Resources.Strings.AppResources.CreateModuleEditTitle;
        PageHeaderLabel.Text = Fennorio.Resources.Strings.AppResources.CreateModuleEditTitle;
        FormModeLabel.Text = Fennorio.Resources.Strings.AppResources.CreateModuleEditTitle;
        ButtonCreate.Text = Fennorio.Resources.Strings.AppResources.Save;
        // The delete button becomes visible only here, so OnDeleteClicked is reachable only in
        // edit mode.
        ButtonDelete.IsVisible = true;

        EntryCode.Text = _editModule.Code;
        EntryName.Text = _editModule.Name;
        EditorDescription.Text = _editModule.Description;

        if (!string.IsNullOrWhiteSpace(_editModule.LineId))
        {
            var idx = _lines.FindIndex(x => x.Id == _editModule.LineId);
            // If the module's line is not in the loaded list, the picker falls back to the no-line
            // placeholder.
            PickerLine.SelectedIndex = idx >= 0 ? idx : 0;
        }
        else
        {
            PickerLine.SelectedIndex = 0;
        }
    }

    private async void OnCreateClicked(object? sender, EventArgs e)
    {
        // A blank code is sent as null rather than as an empty string; the description below is
        // handled the same way.
        var code = (EntryCode.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
            code = null;

        var name = (EntryName.Text ?? string.Empty).Trim();
        // Name is the only required field. The check returns before SetBusy, so the form stays
        // enabled.
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.CommonError,
                Fennorio.Resources.Strings.AppResources.CreateModuleNameRequired,
                Fennorio.Resources.Strings.AppResources.CommonOk);
            return;
        }

        var description = (EditorDescription.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(description))
            description = null;

        SetBusy(true);
        try
        {
            if (_editModule == null)
            {
                // This request is built the same way as the update one below. Both always send
                // IsTemplate false and StatusId null.
                var request = new CreateModuleRequest
                {
                    LineId = _selectedLineId,
                    Code = code,
                    Name = name,
                    Description = description,
                    IsTemplate = false,
                    StatusId = null
                };

                await App.Api.CreateModuleAsync(request, CancellationToken.None);
                // The sync runs after the API call succeeds, so the local copy reflects the change
                // before the page closes.
                await App.Sync.SyncModulesAsync(CancellationToken.None);

                await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.CommonOk,
                    Fennorio.Resources.Strings.AppResources.CreateModuleCreated,
                    Fennorio.Resources.Strings.AppResources.CommonOk);
            }
            else
            {
                var request = new CreateModuleRequest
                {
                    LineId = _selectedLineId,
                    Code = code,
                    Name = name,
                    Description = description,
                    IsTemplate = false,
                    StatusId = null
                };

                await App.Api.UpdateModuleAsync(_editModule.Id, request, CancellationToken.None);
                await App.Sync.SyncModulesAsync(CancellationToken.None);

                await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.CommonOk,
                    Fennorio.Resources.Strings.AppResources.CreateModuleUpdated,
                    Fennorio.Resources.Strings.AppResources.CommonOk);
            }

            // The page is only popped when the navigation stack has entries. On failure the catch
            // keeps the user on the page with the error message.
            if (Navigation?.NavigationStack?.Count > 0)
                await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateModulePage.OnCreateClicked failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
        finally
        {
            // The form is unlocked even after a failure, so the user can retry.
            SetBusy(false);
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (_editModule == null) return;

        // The prompt names the module. Pressing Cancel returns before anything is locked or sent.
        var confirm = await DisplayAlertAsync(
            Fennorio.Resources.Strings.AppResources.Confirmation,
            string.Format(Fennorio.Resources.Strings.AppResources.CreateModuleDeleteConfirmFormat, _editModule.Name),
            Fennorio.Resources.Strings.AppResources.Yes,
            Fennorio.Resources.Strings.AppResources.Cancel);

        if (!confirm) return;

        SetBusy(true);
        try
        {
            await App.Api.DeleteModuleAsync(_editModule.Id, CancellationToken.None);
            await App.Sync.SyncModulesAsync(CancellationToken.None);

            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.CommonOk,
                Fennorio.Resources.Strings.AppResources.CreateModuleDeleted,
                Fennorio.Resources.Strings.AppResources.CommonOk);

            if (Navigation?.NavigationStack?.Count > 0)
                await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateModulePage.OnDeleteClicked failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        if (Navigation?.NavigationStack?.Count > 0)
            await Navigation.PopAsync();
    }

    /// <summary>
    /// Disables all inputs and both buttons while a request is awaited, so values cannot change and
    /// actions cannot be repeated mid-call.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Busy.IsVisible = isBusy;
        Busy.IsRunning = isBusy;
        ButtonCreate.IsEnabled = !isBusy;
        ButtonDelete.IsEnabled = !isBusy;
        PickerLine.IsEnabled = !isBusy;
        EntryCode.IsEnabled = !isBusy;
        EntryName.IsEnabled = !isBusy;
        EditorDescription.IsEnabled = !isBusy;
    }

    /// <summary>
    /// A picker entry in which an empty Id means no line.
    /// </summary>
    private sealed class LinePickerItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
    #endregion
}
