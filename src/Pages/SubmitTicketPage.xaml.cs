/*
 * Drives a step-by-step form that records a breakdown ticket locally. The user picks a factory,
 * then a plant, a line and a module, each list read from App.Db and shown as generated buttons,
 * then adds an optional description and photo and submits. The selected ids and display names live
 * in fields that every handler shares; each pick clears everything below it, and ResetAll clears
 * it all. Database and file work runs with ConfigureAwait(false), so each UI change after it goes
 * back through MainThread. Submitting creates the local ticket, moves any photo into attachment
 * storage, offers a call to an on-call contact, then starts a background sync and navigates back.
 */
using Microsoft.Maui.Controls;
using Fennorio.Models;
using Fennorio.Services;
using Fennorio.Services.Sync;
using Fennorio.Services.Attachments;
using System.Linq;
using System.IO;

using Fennorio.Pages.EmTicketPages;

namespace Fennorio.Pages;

public partial class SubmitTicketPage : ContentPage
{
    /// <summary>
    /// Ids of the current picks, in the order factory, plant, line, module. A deeper id is set only
    /// after its parent, and a new pick at one level nulls every level below it. Any of them can
    /// still be null at submit, and they are passed to the ticket as they stand.
    /// </summary>
    private string? _selectedFactoryId;
    private string? _selectedPlantId;
    private string? _selectedLineId;
    private string? _selectedModuleId;

    /// <summary>
    /// Display texts matching the ids above. UpdateSelectionPath joins them into the selection
    /// label and leaves out null entries.
    /// </summary>
    private string? _selectedFactoryName;
    private string? _selectedPlantName;
    private string? _selectedLineName;
    private string? _selectedModuleName;

    /// <summary>
    /// Decides by itself whether submit attaches a photo. The path and metadata fields below may
    /// still hold an earlier pick while this is false, and are then ignored.
    /// </summary>
    private bool _photoRequired = false;
    private string? _selectedPhotoPath;
    private string? _selectedPhotoFileName;
    private string? _selectedPhotoContentType;
    /// <summary>
    /// Size reported by the compression step. It is shown in KB after integer division and stored
    /// on the attachment.
    /// </summary>
    private long _selectedPhotoSizeBytes;

    /// <summary>
    /// Makes OnAppearing load the factory list only on the first appearance, so returning to the
    /// page keeps the current picks.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Keeps OnSubmitClicked from starting a second run while one is still awaiting. It is cleared
    /// in that method's finally block.
    /// </summary>
    private bool _isSubmitting;
    private string? _savedTicketLocalId; // stored by a submit whose photo step failed; the retry completes it
    /// <summary>
    /// These helpers are created once per page instance; the resolver reads on-call numbers through
    /// App.Db.
    /// </summary>
    private readonly ImageCompressionService _imageCompressionService = new();
    private readonly OnCallResolver _onCallResolver = new(App.Db);
    private readonly CallService _callService = new();

    public SubmitTicketPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_loadedOnce)
            return;

        _loadedOnce = true;

        try
        {
            // After this await the method may continue off the UI thread, so the alert below is
            // sent through MainThread.
            await LoadFactoriesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage.LoadFactoriesAsync failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync("Грешка", "Не мога да заредя фабрики. Виж лог.", "OK"))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resets all state, reads the factories, sorts them by Name and rebuilds the first card with
    /// one button per factory, leaving only that card visible. Both the first appearance and the
    /// change-selection button call it.
    /// </summary>
    private async Task LoadFactoriesAsync()
    {
        ResetAll();

        var factories = await App.Db.GetFactoriesAsync().ConfigureAwait(false);

        // Sorting uses Name while the buttons show Display, so the order follows names even where
        // the display texts differ.
        var items = factories
            .Select(f => new SimplePickItem { Id = f.Id, Code = f.Code, Name = f.Name })
            .OrderBy(x => x.Name)
            .ToArray();

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            FactoriesPanel.Children.Clear();

            foreach (var item in items)
            {
                var button = CreateChoiceButton(item.Display);
                // Each button's handler captures its own item, because foreach creates a fresh
                // variable on every pass.
                button.Clicked += async (_, __) => await OnFactorySelectedAsync(item).ConfigureAwait(false);
                FactoriesPanel.Children.Add(button);
            }

            FactoriesCard.IsVisible = true;
            PlantsCard.IsVisible = false;
            LinesCard.IsVisible = false;
            ModulesCard.IsVisible = false;
            AfterModuleCard.IsVisible = false;

            UpdateSelectionPath();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the factory and drops any plant, line and module picked earlier. It switches to the
    /// plant card before querying, so old buttons from a previous factory are gone while the query
    /// runs. It then fills the card with the factory's plants, sorted by Name. Failures are logged
    /// and shown as an alert and are not rethrown, since the caller is a button event.
    /// </summary>
    private async Task OnFactorySelectedAsync(SimplePickItem factory)
    {
        try
        {
            _selectedFactoryId = factory.Id;
            _selectedFactoryName = factory.Display;
            _selectedPlantName = null;
            _selectedLineName = null;
            _selectedModuleName = null;

            _selectedPlantId = null;
            _selectedLineId = null;
            _selectedModuleId = null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                FactoriesCard.IsVisible = false;
                PlantsTitle.Text = $"2) Избери хале (Фабрика: {factory.Display})";
                PlantsPanel.Children.Clear();
                PlantsCard.IsVisible = true;

                LinesCard.IsVisible = false;
                LinesPanel.Children.Clear();

                ModulesCard.IsVisible = false;
                ModulesPanel.Children.Clear();

                AfterModuleCard.IsVisible = false;

                // The description and photo preview are cleared because they were entered for the
                // earlier location; _photoRequired and the photo path are left as they are here.
                DescriptionEditor.Text = string.Empty;
                SelectedPhotoPreview.Source = null;
                SelectedPhotoPreview.IsVisible = false;

                UpdateSelectionPath();
            }).ConfigureAwait(false);

            var plants = await App.Db.GetPlantsByFactoryAsync(factory.Id).ConfigureAwait(false);
            var ordered = plants.OrderBy(x => x.Name).ToArray();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Cleared again because the earlier pass and this one are separate UI jobs; this
                // keeps only the list just read in the panel.
                PlantsPanel.Children.Clear();

                foreach (var item in ordered)
                {
                    var button = CreateChoiceButton(item.Display);
                    button.Clicked += async (_, __) => await OnPlantSelectedAsync(item).ConfigureAwait(false);
                    PlantsPanel.Children.Add(button);
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnFactorySelectedAsync failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync("Грешка", "Грешка при избор на фабрика. Виж лог.", "OK"))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same pattern one level down: it keeps the factory, clears line and module, shows the line
    /// card and fills it with the plant's lines sorted by Name.
    /// </summary>
    private async Task OnPlantSelectedAsync(SimplePickItem plant)
    {
        try
        {
            _selectedPlantId = plant.Id;
            _selectedPlantName = plant.Display;
            _selectedLineName = null;
            _selectedModuleName = null;

            _selectedLineId = null;
            _selectedModuleId = null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                PlantsCard.IsVisible = false;
                LinesTitle.Text = $"3) Избери линия (Хале: {plant.Display})";
                LinesPanel.Children.Clear();
                LinesCard.IsVisible = true;

                ModulesCard.IsVisible = false;
                ModulesPanel.Children.Clear();

                AfterModuleCard.IsVisible = false;

                DescriptionEditor.Text = string.Empty;
                SelectedPhotoPreview.Source = null;
                SelectedPhotoPreview.IsVisible = false;

                UpdateSelectionPath();
            }).ConfigureAwait(false);

            var lines = await App.Db.GetLinesByPlantAsync(plant.Id).ConfigureAwait(false);
            var ordered = lines.OrderBy(x => x.Name).ToArray();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                LinesPanel.Children.Clear();

                foreach (var item in ordered)
                {
                    var button = CreateChoiceButton(item.Display);
                    button.Clicked += async (_, __) => await OnLineSelectedAsync(item).ConfigureAwait(false);
                    LinesPanel.Children.Add(button);
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnPlantSelectedAsync failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync("Грешка", "Грешка при избор на хале. Виж лог.", "OK"))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same pattern for lines: it keeps factory and plant, clears the module and lists the line's
    /// modules sorted by Name.
    /// </summary>
    private async Task OnLineSelectedAsync(SimplePickItem line)
    {
        try
        {
            _selectedLineId = line.Id;
            _selectedLineName = line.Display;
            _selectedModuleName = null;

            _selectedModuleId = null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                LinesCard.IsVisible = false;
                ModulesTitle.Text = $"4) Избери модул (Линия: {line.Display})";
                ModulesPanel.Children.Clear();
                ModulesCard.IsVisible = true;

                AfterModuleCard.IsVisible = false;

                DescriptionEditor.Text = string.Empty;
                SelectedPhotoPreview.Source = null;
                SelectedPhotoPreview.IsVisible = false;

                UpdateSelectionPath();
            }).ConfigureAwait(false);

            var modules = await App.Db.GetModulesByLineAsync(line.Id).ConfigureAwait(false);
            var ordered = modules.OrderBy(x => x.Name).ToArray();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ModulesPanel.Children.Clear();

                foreach (var item in ordered)
                {
                    var button = CreateChoiceButton(item.Display);
                    button.Clicked += async (_, __) => await OnModuleSelectedAsync(item).ConfigureAwait(false);
                    ModulesPanel.Children.Add(button);
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnLineSelectedAsync failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync("Грешка", "Грешка при избор на линия. Виж лог.", "OK"))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Final pick. It stores the module, hides the module card and opens the description/photo card
    /// with the no-photo button shown as active.
    /// </summary>
    private async Task OnModuleSelectedAsync(SimplePickItem module)
    {
        try
        {
            _selectedModuleId = module.Id;
            _selectedModuleName = module.Display;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ModulesCard.IsVisible = false;

                AfterModuleCard.IsVisible = true;

                // Every module pick resets to no photo. A photo chosen earlier stays in the fields
                // but is not attached unless the photo button is used again.
                _photoRequired = false;
                BtnPhoto.Opacity = 0.7;
                BtnNoPhoto.Opacity = 1.0;
                SelectedPhotoPreview.Source = null;
                SelectedPhotoPreview.IsVisible = false;

                UpdateSelectionPath();
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnModuleSelectedAsync failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync("Грешка", "Грешка при избор на модул. Виж лог.", "OK"))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lets the user pick one photo, compresses it for upload, stores the resulting file's path,
    /// name, content type and size, and switches the form to photo mode. A cancelled pick gives an
    /// empty result and leaves the earlier state unchanged. Errors show the inner exception's text,
    /// or the exception's own text when there is no inner one.
    /// </summary>
    private async void OnPhotoClicked(object? sender, EventArgs e)
    {
        try
        {
            var picked = await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions
            {
                SelectionLimit = 1
            });

            if (picked.Count == 0)
                return;

            var fileResult = picked[0];
            var prepared = await _imageCompressionService.CompressImageForUploadAsync(fileResult.FullPath)
                .ConfigureAwait(false);

            // These fields are set after ConfigureAwait(false), off the UI thread, and submit
            // reads them later; the preview and alert below are sent to the main thread.
            _selectedPhotoPath = prepared.FilePath;
            _selectedPhotoFileName = System.IO.Path.GetFileName(prepared.FilePath);
            _selectedPhotoContentType = prepared.ContentType;
            _selectedPhotoSizeBytes = prepared.FileSizeBytes;
            _photoRequired = true;

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                BtnPhoto.Opacity = 1.0;
                BtnNoPhoto.Opacity = 0.7;
                SelectedPhotoPreview.Source = ImageSource.FromFile(_selectedPhotoPath);
                SelectedPhotoPreview.IsVisible = true;

                // The size uses integer division: 250000 bytes gives 250000 / 1024 = 244 KB.
                await DisplayAlertAsync(
                    "Снимка",
                    $"Избрана е снимка:\n{_selectedPhotoFileName}\nРазмер: {_selectedPhotoSizeBytes / 1024} KB",
                    "OK");
            });
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnPhotoClicked failed.").ConfigureAwait(false);

            var realMessage = ex.InnerException?.ToString() ?? ex.ToString();

            await MainThread.InvokeOnMainThreadAsync(async () =>
                await DisplayAlertAsync(
                    "Грешка",
                    realMessage,
                    "OK"));
        }
    }

    /// <summary>
    /// Switches to no-photo mode and forgets the chosen file's metadata. The compressed file itself
    /// stays where it is.
    /// </summary>
    private void OnNoPhotoClicked(object? sender, EventArgs e)
    {
        _photoRequired = false;
        _selectedPhotoPath = null;
        _selectedPhotoFileName = null;
        _selectedPhotoContentType = null;
        _selectedPhotoSizeBytes = 0;
        BtnPhoto.Opacity = 0.7;
        BtnNoPhoto.Opacity = 1.0;
        SelectedPhotoPreview.Source = null;
        SelectedPhotoPreview.IsVisible = false;
    }

    /// <summary>
    /// Shortcut on the top button. It offers either going straight to the description/photo card
    /// without picking a location, or submitting at once. The cancel label or a dismissed sheet
    /// (null or empty result) does nothing.
    /// </summary>
    private async void OnTopSubmitClicked(object? sender, EventArgs e)
    {
		try
		{
			var choice = await DisplayActionSheetAsync(
				"Как искаш да подадеш аварията?",
				"Отказ",
				null,
				"Снимка/описание",
				"Пропусни");

			if (choice == "Отказ" || string.IsNullOrWhiteSpace(choice))
				return;

			if (choice == "Снимка/описание")
			{
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					FactoriesCard.IsVisible = false;
					PlantsCard.IsVisible = false;
					LinesCard.IsVisible = false;
					ModulesCard.IsVisible = false;

					AfterModuleCard.IsVisible = true;
					// Stays disabled until ResetAll enables it again.
					BtnTopSubmit.IsEnabled = false;

					_photoRequired = false;
					BtnPhoto.Opacity = 0.7;
					BtnNoPhoto.Opacity = 1.0;
					SelectedPhotoPreview.Source = null;
					SelectedPhotoPreview.IsVisible = false;
				});

				return;
			}

			if (choice == "Пропусни")
			{
				// Submits with whatever location is currently picked, possibly none. The call is
				// not awaited; OnSubmitClicked catches and reports its own errors.
				OnSubmitClicked(sender, e);
			}
		}
		catch (Exception ex)
		{
			await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnTopSubmitClicked failed.")
				.ConfigureAwait(false);

			await MainThread.InvokeOnMainThreadAsync(() =>
			    DisplayAlertAsync("Грешка", "Не успях да обработя избора. Виж лог.", "OK"))
				.ConfigureAwait(false);
		}
    }

    /// <summary>
    /// Saves the ticket locally and attaches the photo when photo mode is on. It then offers a call
    /// to an on-call contact, shows the local id, starts a background sync and navigates back.
    /// Early returns still pass through finally, so _isSubmitting is cleared on every path.
    /// </summary>
    private async void OnSubmitClicked(object? sender, EventArgs e)
    {
        if (_isSubmitting)
            return;

        _isSubmitting = true;

        try
        {
            var description = (DescriptionEditor.Text ?? string.Empty).Trim();
			var ticketTitle = "АВАРИЯ";

            // Photo mode without a chosen file stops the submit before anything is written.
            if (_photoRequired && string.IsNullOrWhiteSpace(_selectedPhotoPath))
            {
                await DisplayAlertAsync("Липсва снимка", "Избрано е „Снимка“, но няма избран файл.", "OK");
                return;
            }

            var userId = await App.Db.GetActiveUserIdAsync();
            if (string.IsNullOrWhiteSpace(userId))
            {
                await DisplayAlertAsync("Няма активна сесия", "Няма активна сесия. Моля влез отново.", "OK");
                return;
            }

            // On a retry after a failed photo step, the saved id is reused and no second ticket is
            // created. Otherwise a new ticket is created and its id kept in the field until the
            // photo step succeeds. Location ids may be null and are stored as given.
            var localId = _savedTicketLocalId ??= await App.Db.CreateTicketLocalAsync(
                factoryId: _selectedFactoryId,
                teamId: null,
                plantId: _selectedPlantId,
                lineId: _selectedLineId,
                moduleId: _selectedModuleId,
                issueTypeId: null,
                title: ticketTitle,
                description: description,
                status: (int)TicketStatusLocal.New,
                priority: 0,
                createdByUserId: userId,
                assignedToUserId: null);

            if (_photoRequired && !string.IsNullOrWhiteSpace(_selectedPhotoPath))
            {
                // One fresh id is used both in the storage path and as the attachment's local id,
                // so the file location and the record match.
                var attachmentLocalId = Guid.NewGuid().ToString();

                var companyId = await App.Db.GetActiveCompanyIdAsync();
                if (string.IsNullOrWhiteSpace(companyId))
                    throw new InvalidOperationException("Active company is required for Ticket attachment.");

                var fileName = Path.GetFileName(_selectedPhotoPath);
				// The target path is built from the company id, a tickets area, the attachment id
				// and the file name.
				var pendingPhysicalFilePath = AttachmentStoragePath.GetFilePath(
					companyId,
					"tickets",
					attachmentLocalId,
					fileName);

				var pendingPhysicalDir = Path.GetDirectoryName(pendingPhysicalFilePath);
				if (!string.IsNullOrWhiteSpace(pendingPhysicalDir))
					Directory.CreateDirectory(pendingPhysicalDir);

				// Moves rather than copies the compressed photo, so afterwards the file exists
				// only at the storage path.
				File.Move(_selectedPhotoPath, pendingPhysicalFilePath);

				try
				{
					await App.Db.CreateAttachmentLocalAsync(
						ticketId: localId,
						localPath: pendingPhysicalFilePath,
						fileName: fileName,
						mimeType: _selectedPhotoContentType,
						fileSize: _selectedPhotoSizeBytes,
						uploadedByUserId: null,
						attachmentLocalId: attachmentLocalId);
				}
				catch
				{
					// If the record can't be written, the file is moved back to _selectedPhotoPath
					// so a retry finds it there. The original error is then rethrown, and the
					// ticket id stays saved for that retry.
					try
					{
						if (File.Exists(pendingPhysicalFilePath))
							File.Move(pendingPhysicalFilePath, _selectedPhotoPath);
					}
					catch (Exception cleanupEx)
					{
						await App.Log.ErrorAsync(cleanupEx, "SubmitTicketPage attachment orphan cleanup failed.");
					}

					throw;
				}
			}

			// Reached only once the ticket and any attachment are stored. Clearing it makes the
			// next submit create a new ticket.
			_savedTicketLocalId = null;

			try
			{
				// The three role lookups use the selected factory id, which may be null.
				var combinatorResult = await _onCallResolver.ResolvePhoneAsync(_selectedFactoryId, "combinate");
				var electricianResult = await _onCallResolver.ResolvePhoneAsync(_selectedFactoryId, "electrician");
				var mechanicResult = await _onCallResolver.ResolvePhoneAsync(_selectedFactoryId, "mechanic");

				// Factory roles that have a number are offered; the global contact is looked up
				// only when none of the three has one. Example: with combinate and mechanic
				// numbers present and the electrician's empty, the sheet shows two options.
				var hasAnyPhone =
					!string.IsNullOrWhiteSpace(combinatorResult.PhoneNumber) ||
					!string.IsNullOrWhiteSpace(electricianResult.PhoneNumber) ||
					!string.IsNullOrWhiteSpace(mechanicResult.PhoneNumber);

				OnCallResolver.OnCallResolveResult? globalResult = null;
				string[] callOptions;

				if (hasAnyPhone)
				{
					callOptions = new[]
					{
						!string.IsNullOrWhiteSpace(combinatorResult.PhoneNumber) ? "Комбинатен" : null,
						!string.IsNullOrWhiteSpace(electricianResult.PhoneNumber) ? "Електротехник" : null,
						!string.IsNullOrWhiteSpace(mechanicResult.PhoneNumber) ? "Механик" : null
					}
					.Where(x => !string.IsNullOrWhiteSpace(x))
					.Cast<string>()
					.ToArray();
				}
				else
				{
					globalResult = await _onCallResolver.ResolvePhoneAsync(null, "global");

					callOptions = new[]
					{
						!string.IsNullOrWhiteSpace(globalResult.PhoneNumber) ? "Глобален отговорник" : null
					}
					.Where(x => !string.IsNullOrWhiteSpace(x))
					.Cast<string>()
					.ToArray();
				}

				if (callOptions.Length > 0)
				{
					var callChoice = await DisplayActionSheetAsync("Обаждане към дежурен", "Пропусни", null, callOptions);

					if (callChoice != "Пропусни")
					{
						// Maps the chosen label back to its number. globalResult stays null unless
						// the global lookup ran, hence the null-conditional.
						string? phoneNumber = callChoice switch
						{
							"Комбинатен" => combinatorResult.PhoneNumber,
							"Електротехник" => electricianResult.PhoneNumber,
							"Механик" => mechanicResult.PhoneNumber,
							"Глобален отговорник" => globalResult?.PhoneNumber,
							_ => null
						};

						if (!string.IsNullOrWhiteSpace(phoneNumber))
							await _callService.TryCallAsync(phoneNumber);
					}
				}
			}
			catch (Exception ex)
			{
				// Call failures are only logged, so the saved ticket is still reported and the
				// page still closes.
				await App.Log.ErrorAsync(ex, "OnCall call flow failed.");
			}

			// Tells the ticket list page to reload when it next appears.
			EmTicketPage.RequestReloadOnNextAppearing();

			await DisplayAlertAsync("OK", "Тикетът е записан локално.\nID: " + localId, "OK");

			// Sync runs detached on a worker thread and is not awaited. Its errors are logged
			// inside because nothing observes the task.
			_ = Task.Run(async () =>
			{
					try
					{
						await SyncBootstrapper
							.RunOnceAsync(CancellationToken.None)
							.ConfigureAwait(false);
					}
					catch (Exception syncEx)
					{
						await App.Log.ErrorAsync(syncEx, "Auto sync after ticket submit failed.")
							.ConfigureAwait(false);
					}
			});

			await MainThread.InvokeOnMainThreadAsync(async () =>
			{
				// Navigation failures are swallowed; the ticket is already saved.
				try { await Shell.Current.GoToAsync(".."); }
				catch { }
			});
		}
		catch (Exception ex)
		{
			// Reached on creation, photo or attachment failures. If the ticket was already
			// created, its id stays in _savedTicketLocalId for a retry.
			await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnSubmitClicked failed.");

			await DisplayAlertAsync("Грешка", "Не успях да запиша тикета. Виж лог.", "OK");
		}
		finally
		{
			_isSubmitting = false;
		}
    }

    /// <summary>
    /// Builds the label from the non-empty names in hierarchy order; for example, a factory and
    /// plant with no line or module gives just those two joined by a slash. With no names, a
    /// no-location text is shown. Must run on the UI thread.
    /// </summary>
    private void UpdateSelectionPath()
    {
        var parts = new[]
        {
            _selectedFactoryName,
            _selectedPlantName,
            _selectedLineName,
            _selectedModuleName
        }
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .ToArray();

        SelectionPathLabel.Text = parts.Length == 0
            ? "Избрано: Без локация"
            : "Избрано: " + string.Join(" / ", parts);

        UpdateChangeSelectionButtonVisibility();
    }

    private void UpdateChangeSelectionButtonVisibility()
    {
        // Based on the ids, not the names.
        var hasAnySelection =
            !string.IsNullOrWhiteSpace(_selectedFactoryId) ||
            !string.IsNullOrWhiteSpace(_selectedPlantId) ||
            !string.IsNullOrWhiteSpace(_selectedLineId) ||
            !string.IsNullOrWhiteSpace(_selectedModuleId);

        BtnChangeSelection.IsVisible = hasAnySelection;
    }

    /// <summary>
    /// Clears every pick and the photo state at once, then queues the UI reset on the main thread
    /// without waiting for it.
    /// </summary>
    private void ResetAll()
    {
        _selectedFactoryId = null;
        _selectedPlantId = null;
        _selectedLineId = null;
        _selectedModuleId = null;

        _selectedFactoryName = null;
        _selectedPlantName = null;
        _selectedLineName = null;
        _selectedModuleName = null;

        _photoRequired = false;
        _selectedPhotoPath = null;
		_selectedPhotoFileName = null;
		_selectedPhotoContentType = null;
		_selectedPhotoSizeBytes = 0;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            FactoriesPanel.Children.Clear();

            FactoriesCard.IsVisible = true;

            PlantsCard.IsVisible = false;
            PlantsPanel.Children.Clear();

            LinesCard.IsVisible = false;
            LinesPanel.Children.Clear();

            ModulesCard.IsVisible = false;
            ModulesPanel.Children.Clear();

            AfterModuleCard.IsVisible = false;

            DescriptionEditor.Text = string.Empty;
            SelectedPhotoPreview.Source = null;
            SelectedPhotoPreview.IsVisible = false;

            UpdateSelectionPath();
            BtnChangeSelection.IsVisible = false;
            BtnTopSubmit.IsEnabled = true;
        });
    }

    /// <summary>
    /// Every choice button gets these same fixed sizes.
    /// </summary>
    private static Button CreateChoiceButton(string text)
    {
        return new Button
        {
            Text = text,
            HeightRequest = 56,
            CornerRadius = 14,
            Padding = new Thickness(14, 10),
            HorizontalOptions = LayoutOptions.Fill,
            FontSize = 16
        };
    }

    /// <summary>
    /// Restarts the selection from the factory list, reading the factories from the database again.
    /// </summary>
    private async void OnChangeSelectionClicked(object? sender, EventArgs e)
    {
        try
        {
            await LoadFactoriesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage.OnChangeSelectionClicked failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync("Грешка", "Не успях да върна избора в начално състояние. Виж лог.", "OK"))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Goes back through Shell when one is current, otherwise pops the navigation stack. Failures
    /// are only logged.
    /// </summary>
    private async void OnBackClicked(object? sender, EventArgs e)
    {
        try
        {
            if (Shell.Current != null)
            {
                await Shell.Current.GoToAsync("..");
                return;
            }

            if (Navigation != null)
            {
                await Navigation.PopAsync();
                return;
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SubmitTicketPage back navigation failed.").ConfigureAwait(false);
        }
    }
}
