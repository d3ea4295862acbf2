/*
 * A page that creates a new line record or edits and deletes an existing one, depending on which
 * constructor built it. On appearing it fills the plant picker from App.Db, and in edit mode it
 * then copies the existing line's values into the form and selects the matching plant. The
 * picker's selection handler keeps _selectedPlantId in step with the picker. The save and delete
 * handlers read that id and the trimmed form text, call App.Api, resync lines through App.Sync,
 * confirm to the user and pop the page. SetBusy wraps each API call so the inputs and buttons are
 * disabled while a request runs.
 */
using Fennorio.Models;
using Fennorio.Resources.Strings;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Pages;

public partial class CreateLinePage : ContentPage
{
    /// <summary>
    /// Row shown in the plant picker. An empty Id marks the "no plant" row, which becomes a null
    /// plant id when it is selected.
    /// </summary>
    private sealed class PlantPickerItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Null in create mode. It is set only by the edit constructor, and it switches every handler
    /// below into edit behaviour.
    /// </summary>
    private readonly LineRow? _editLine;
    private List<PlantPickerItem> _plants = [];
    private string? _selectedPlantId;

    public CreateLinePage()
    {
        InitializeComponent();
        InitializeCreateMode();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so create-mode labels are applied and later
    /// replaced by ApplyEditValues once the page appears.
    /// </summary>
    public CreateLinePage(LineRow editLine)
        : this()
    {
        _editLine = editLine;
    }

    /// <summary>
    /// Because this is async void, no caller can observe an exception, so failures are logged and
    /// shown here. It runs on every appearance, so plants are reloaded and edit values are
    /// reapplied each time the page comes back into view.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await LoadPlantsAsync();
            if (_editLine is not null)
            {
                ApplyEditValues();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateLinePage.OnAppearing failed.");
            await DisplayAlertAsync(
                AppResources.CommonError,
                string.Format(AppResources.CreateLinePreparationFailedFormat, ex.Message),
                AppResources.CommonOk);
        }
    }

    private void InitializeCreateMode()
    {
        Title = AppResources.CreateLineTitle;
        PageHeaderLabel.Text = AppResources.CreateLineHeader;
        FormModeLabel.Text = AppResources.CreateLineCreateMode;
        ButtonCreate.Text = AppResources.CreateLineCreate;
    }

    private async Task LoadPlantsAsync()
    {
        var plants = await App.Db.GetPlantsAsync();
        // The sentinel "no plant" row is always at index 0. ApplyEditValues relies on that index
        // as its fallback.
        _plants =
        [
            new PlantPickerItem { Id = string.Empty, Name = AppResources.CreateLineNoPlant }
        ];
        // Builds the label from name and code. For example, name "Press" with code "P1" shows
        // "Press (P1)", and a blank code shows just "Press".
        _plants.AddRange(plants.Select(p => new PlantPickerItem
        {
            Id = p.Id,
            Name = string.IsNullOrWhiteSpace(p.Code) ? p.Name : $"{p.Name} ({p.Code})"
        }));

        PickerPlant.ItemsSource = _plants;
        PickerPlant.ItemDisplayBinding = new Binding(nameof(PlantPickerItem.Name));
        // Removing the handler before adding it keeps repeated OnAppearing calls from attaching it
        // more than once.
        PickerPlant.SelectedIndexChanged -= PickerPlant_SelectedIndexChanged;
        PickerPlant.SelectedIndexChanged += PickerPlant_SelectedIndexChanged;

        // Only create mode defaults to the "no plant" row here. Edit mode leaves the selection to
        // ApplyEditValues.
        if (PickerPlant.SelectedIndex < 0 && _plants.Count > 0 && _editLine is null)
        {
            PickerPlant.SelectedIndex = 0;
        }
    }

    private void PickerPlant_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (PickerPlant.SelectedItem is PlantPickerItem item)
        {
            // The blank sentinel Id maps to null, so the request sends no plant id.
            _selectedPlantId = string.IsNullOrWhiteSpace(item.Id) ? null : item.Id;
        }
        else
        {
            _selectedPlantId = null;
        }
    }

    private void ApplyEditValues()
    {
        if (_editLine is null)
        {
            return;
        }

        Title = AppResources.CreateLineEditTitle;
        PageHeaderLabel.Text = AppResources.CreateLineEditTitle;
        FormModeLabel.Text = AppResources.CreateLineEditTitle;
        ButtonCreate.Text = AppResources.Save;
        ButtonDelete.IsVisible = true;

        EntryCode.Text = _editLine.Code;
        EntryName.Text = _editLine.Name;
        EditorDescription.Text = _editLine.Description;

        // If the line's plant is missing from the loaded list, the picker falls back to index 0. A
        // save would then send a null plant id.
        if (!string.IsNullOrWhiteSpace(_editLine.PlantId))
        {
            var index = _plants.FindIndex(p => p.Id == _editLine.PlantId);
            PickerPlant.SelectedIndex = index >= 0 ? index : 0;
        }
        else
        {
            PickerPlant.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Name is required. Code and description are optional, and whitespace-only input becomes null,
    /// so "  " is sent as null rather than an empty string.
    /// </summary>
    private async void OnCreateClicked(object sender, EventArgs e)
    {
        var code = (EntryCode.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            code = null;
        }

        var name = (EntryName.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlertAsync(
                AppResources.CommonError,
                AppResources.CreateLineNameRequired,
                AppResources.CommonOk);
            return;
        }

        var description = (EditorDescription.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(description))
        {
            description = null;
        }

        SetBusy(true);
        try
        {
            if (_editLine is null)
            {
                // The create and update branches send the same request shape, with IsTemplate
                // fixed to false and StatusId to null.
                _ = await App.Api.CreateLineAsync(new CreateLineRequest
                {
                    PlantId = _selectedPlantId,
                    Code = code,
                    Name = name,
                    Description = description,
                    IsTemplate = false,
                    StatusId = null
                });
                // Lines are resynced after the server change and before the success message, so
                // whatever reads synced lines sees the new record.
                _ = await App.Sync.SyncLinesAsync();

                await DisplayAlertAsync(
                    AppResources.CommonOk,
                    AppResources.CreateLineCreated,
                    AppResources.CommonOk);
            }
            else
            {
                _ = await App.Api.UpdateLineAsync(_editLine.Id, new CreateLineRequest
                {
                    PlantId = _selectedPlantId,
                    Code = code,
                    Name = name,
                    Description = description,
                    IsTemplate = false,
                    StatusId = null
                });
                _ = await App.Sync.SyncLinesAsync();

                await DisplayAlertAsync(
                    AppResources.CommonOk,
                    AppResources.CreateLineUpdated,
                    AppResources.CommonOk);
            }

            // The page is popped only when the navigation stack has entries.
            if (Navigation?.NavigationStack?.Count > 0)
            {
                _ = await Navigation.PopAsync();
            }
        }
        catch (Exception ex)
        {
            // On failure the page stays open with the user's input intact. The finally block
            // re-enables the form in every outcome.
            await App.Log.ErrorAsync(ex, "CreateLinePage.OnCreateClicked failed.");
            await DisplayAlertAsync(
                AppResources.CommonError,
                ex.Message,
                AppResources.CommonOk);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The guard keeps delete to edit mode, which is the only mode where ApplyEditValues makes the
    /// delete button visible.
    /// </summary>
    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        if (_editLine is null)
        {
            return;
        }

        var confirmed = await DisplayAlertAsync(
            AppResources.Confirmation,
            string.Format(AppResources.CreateLineDeleteConfirmFormat, _editLine.Name),
            AppResources.Yes,
            AppResources.Cancel);
        // Declining the confirmation returns before SetBusy, so the form is left untouched.
        if (!confirmed)
        {
            return;
        }

        SetBusy(true);
        try
        {
            await App.Api.DeleteLineAsync(_editLine.Id);
            _ = await App.Sync.SyncLinesAsync();

            await DisplayAlertAsync(
                AppResources.CommonOk,
                AppResources.CreateLineDeleted,
                AppResources.CommonOk);

            if (Navigation?.NavigationStack?.Count > 0)
            {
                _ = await Navigation.PopAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateLinePage.OnDeleteClicked failed.");
            await DisplayAlertAsync(
                AppResources.CommonError,
                ex.Message,
                AppResources.CommonOk);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        if (Navigation?.NavigationStack?.Count > 0)
        {
            _ = await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Toggles the spinner and enables or disables every input and both buttons together.
    /// ButtonDelete is toggled even in create mode, where it stays hidden.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Busy.IsVisible = isBusy;
        Busy.IsRunning = isBusy;
        ButtonCreate.IsEnabled = !isBusy;
        ButtonDelete.IsEnabled = !isBusy;
        PickerPlant.IsEnabled = !isBusy;
        EntryCode.IsEnabled = !isBusy;
        EntryName.IsEnabled = !isBusy;
        EditorDescription.IsEnabled = !isBusy;
    }
}
