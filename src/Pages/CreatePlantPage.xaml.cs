/*
 * Creates or edits one plant record through a single form, with the factory picker filled from the
 * local database. Both constructors set create-mode labels, and the edit constructor also keeps
 * the row to edit. Each time the page appears it reloads the factories and then, in edit mode,
 * switches the labels and fills the form from that row. Save and delete call the remote API,
 * resync plants, confirm with an alert and pop back, and SetBusy locks the form while they run.
 * Failures are logged and shown as alerts rather than rethrown.
 */
using Microsoft.Maui.Controls;
using Fennorio.Models;
using Fennorio.Resources.Strings;
using static Fennorio.Services.ApiClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fennorio.Pages
{
    public partial class CreatePlantPage : ContentPage
    {
        /// <summary>
        /// Null means create mode. It is set only by the edit constructor, and every handler reads
        /// it to choose between create and update and to decide whether delete does anything.
        /// </summary>
        private readonly PlantRow? _editPlant;
        /// <summary>
        /// Rebuilt on each appearance with a "no factory" placeholder at index 0, which
        /// ApplyEditValues uses as its fallback selection.
        /// </summary>
        private List<FactoryPickerItem> _factories = new();

        public CreatePlantPage()
        {
            InitializeComponent();
            InitializeCreateMode();
        }

        /// <summary>
        /// Chains to this() first, so the labels start in create mode and are switched later in
        /// OnAppearing, after the factories are loaded.
        /// </summary>
        public CreatePlantPage(PlantRow editPlant) : this()
        {
            _editPlant = editPlant;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                // Factories must load before the edit values are applied, because ApplyEditValues
                // looks up the plant's factory index in _factories.
                await LoadFactoriesAsync();

                // This runs on every appearance, so coming back to the page re-applies the stored
                // row over any text the user typed.
                if (_editPlant is not null)
                {
                    ApplyEditValues();
                }
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "CreatePlantPage.OnAppearing failed.");
                await DisplayAlertAsync(AppResources.CommonError, string.Format(AppResources.CreatePlantPreparationFailedFormat, ex.Message), AppResources.CommonOk);
            }
        }

        private void InitializeCreateMode()
        {
            Title = AppResources.CreatePlantTitle;
            PageHeaderLabel.Text = AppResources.CreatePlantHeader;
            FormModeLabel.Text = AppResources.CreatePlantCreateMode;
            ButtonCreate.Text = AppResources.CreatePlantCreate;
        }

        private async Task LoadFactoriesAsync()
        {
            var factories = await App.Db.GetFactoriesAsync();

            // The placeholder's Id is empty, and OnCreateClicked turns a blank Id into a null
            // factory.
            _factories = [new FactoryPickerItem { Id = string.Empty, Name = AppResources.CreatePlantNoFactory }];
            // A factory named "North" with code "N1" is shown as "North (N1)". With a blank code
            // it is shown as just "North".
            _factories.AddRange(factories.Select(f => new FactoryPickerItem
            {
                Id = f.Id,
                Name = string.IsNullOrWhiteSpace(f.Code) ? f.Name : $"{f.Name} ({f.Code})"
            }));

            PickerFactory.ItemsSource = _factories;
            PickerFactory.ItemDisplayBinding = new Binding(nameof(FactoryPickerItem.Name));

            // If nothing is selected, the placeholder is chosen. The list always holds at least
            // that entry.
            if (PickerFactory.SelectedIndex < 0 && _factories.Count > 0)
            {
                PickerFactory.SelectedIndex = 0;
            }
        }

        private void ApplyEditValues()
        {
            if (_editPlant is null)
            {
                return;
            }

            Title = AppResources.CreatePlantEditTitle;
            PageHeaderLabel.Text = AppResources.CreatePlantEditTitle;
            FormModeLabel.Text = AppResources.CreatePlantEditTitle;
            ButtonCreate.Text = AppResources.Save;
            ButtonDelete.IsVisible = true;

            EntryCode.Text = _editPlant.Code;
            EntryName.Text = _editPlant.Name;
            EditorDescription.Text = _editPlant.Description;

            if (!string.IsNullOrWhiteSpace(_editPlant.FactoryId))
            {
                // A factory id missing from the list gives -1, which maps to the placeholder. The
                // plant would then be saved with no factory unless the user picks one.
                var index = _factories.FindIndex(x => x.Id == _editPlant.FactoryId);
                PickerFactory.SelectedIndex = index >= 0 ? index : 0;
            }
            else
            {
                PickerFactory.SelectedIndex = 0;
            }
        }

        private async void OnCreateClicked(object sender, EventArgs e)
        {
            var code = EntryCode.Text?.Trim() ?? string.Empty;
            // A blank code is sent as null rather than as an empty string, and null! only silences
            // the nullable warning. The description is handled the same way, while the name is
            // required.
            if (string.IsNullOrWhiteSpace(code)) code = null!;

            var name = EntryName.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.CreatePlantNameRequired, AppResources.CommonOk);
                return;
            }

            var description = EditorDescription.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(description)) description = null!;

            var selected = PickerFactory.SelectedItem as FactoryPickerItem;
            string? factoryId = null;
            // Both no selection and the placeholder selection leave factoryId null.
            if (selected is not null && !string.IsNullOrWhiteSpace(selected.Id))
            {
                factoryId = selected.Id;
            }

            // Locks the form for the whole request, and the finally block unlocks it again even
            // after an error.
            SetBusy(true);

            try
            {
                if (_editPlant is null)
                {
                    await App.Api.CreatePlantAsync(new CreatePlantRequest
                    {
                        FactoryId = factoryId,
                        Code = code,
                        Name = name,
                        Description = description,
                        IsTemplate = false,
                        StatusId = null
                    }, CancellationToken.None);

                    // The resync runs after the API call succeeds. If the resync throws, the plant
                    // already exists on the server, but the catch shows an error and the page
                    // stays open.
                    await App.Sync.SyncPlantsAsync(CancellationToken.None);

                    await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreatePlantCreated, AppResources.CommonOk);
                }
                else
                {
                    // The update reuses the create request shape, keyed by the stored row's Id.
                    // IsTemplate is always sent as false and StatusId as null.
                    await App.Api.UpdatePlantAsync(_editPlant.Id, new CreatePlantRequest
                    {
                        FactoryId = factoryId,
                        Code = code,
                        Name = name,
                        Description = description,
                        IsTemplate = false,
                        StatusId = null
                    }, CancellationToken.None);

                    await App.Sync.SyncPlantsAsync(CancellationToken.None);

                    await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreatePlantUpdated, AppResources.CommonOk);
                }

                // Go back
                if (Navigation?.NavigationStack?.Count > 0)
                {
                    // Pops only when the navigation stack has pages, so a page hosted without a
                    // stack simply stays.
                    await Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "CreatePlantPage.OnCreateClicked failed.");
                await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if (_editPlant is null)
            {
                return;
            }

            // Returns true only when the Yes button is tapped. Cancelling leaves everything
            // unchanged.
            var confirm = await DisplayAlertAsync(
                AppResources.Confirmation,
                string.Format(AppResources.CreatePlantDeleteConfirmFormat, _editPlant.Name),
                AppResources.Yes,
                AppResources.Cancel);

            if (!confirm)
            {
                return;
            }

            SetBusy(true);

            try
            {
                await App.Api.DeletePlantAsync(_editPlant.Id, CancellationToken.None);
                await App.Sync.SyncPlantsAsync(CancellationToken.None);

                await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreatePlantDeleted, AppResources.CommonOk);

                if (Navigation?.NavigationStack?.Count > 0)
                {
                    await Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "CreatePlantPage.OnDeleteClicked failed.");
                await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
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
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Shows the activity indicator and disables the inputs and both buttons while busy. The
        /// delete button is included even though it stays hidden in create mode.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            Busy.IsVisible = isBusy;
            Busy.IsRunning = isBusy;
            ButtonCreate.IsEnabled = !isBusy;
            ButtonDelete.IsEnabled = !isBusy;
            PickerFactory.IsEnabled = !isBusy;
            EntryCode.IsEnabled = !isBusy;
            EntryName.IsEnabled = !isBusy;
            EditorDescription.IsEnabled = !isBusy;
        }

        /// <summary>
        /// Picker entry whose Name is shown through ItemDisplayBinding. An empty Id marks the "no
        /// factory" choice.
        /// </summary>
        private sealed class FactoryPickerItem
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }
    }
}
