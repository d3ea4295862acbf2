/*
 * Serves both for creating a new status and for editing an existing one; the mode depends on
 * whether a StatusRow was passed to the constructor. The parameterless constructor always applies
 * create-mode labels. The editing constructor chains to it, stores the row, and OnAppearing then
 * replaces those labels and fills the fields. Saving checks the four required fields, sends a
 * create or update request through App.Api, refreshes statuses through App.Sync, confirms and pops
 * the page. Deleting follows the same busy, refresh and pop sequence after a confirmation prompt.
 */
using Fennorio.Models;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Pages;

/// <summary>
/// Page de création ou modification d'un statut
/// </summary>
public partial class CreateStatusPage : ContentPage
{
	/// <summary>
	/// Null means create mode. It is set only by the editing constructor, and every handler
	/// branches on it.
	/// </summary>
	private readonly StatusRow? _editStatus;

	/// <summary>
	/// Initialise une nouvelle instance de <see cref="CreateStatusPage"/> en mode création.
	/// </summary>
	public CreateStatusPage()
	{
		InitializeComponent();
		InitializeCreateMode();
	}

	/// <summary>
	/// Initialise une nouvelle instance de <see cref="CreateStatusPage"/> en mode modification.
	/// </summary>
	public CreateStatusPage(StatusRow editStatus) : this()
	{
		// Assigned after this() has run, so the create-mode labels are already in place;
		// ApplyEditValues replaces them when the page appears.
		_editStatus = editStatus;
	}

	/// <summary>
	/// Gère l'apparition de la page
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		
		// Runs on every appearance, not only the first, so coming back to this page refills the
		// fields from the stored row and drops any unsaved typing.
		if (_editStatus != null)
		{
			ApplyEditValues();
		}
	}

	private void InitializeCreateMode()
	{
		Title = Fennorio.Resources.Strings.AppResources.CreateStatusTitle;
		PageHeaderLabel.Text = Fennorio.Resources.Strings.AppResources.CreateStatusHeader;
		FormModeLabel.Text = Fennorio.Resources.Strings.AppResources.CreateStatusCreateMode;
		ButtonCreate.Text = Fennorio.Resources.Strings.AppResources.CreateStatusCreate;
	}

	private void ApplyEditValues()
	{
		if (_editStatus == null) return;

		Title = Fennorio.Resources.Strings.AppResources.CreateStatusEditTitle;
		PageHeaderLabel.Text = Fennorio.Resources.Strings.AppResources.CreateStatusEditTitle;
		FormModeLabel.Text = Fennorio.Resources.Strings.AppResources.CreateStatusEditTitle;
		ButtonCreate.Text = Fennorio.Resources.Strings.AppResources.Save;
		// Only edit mode shows the delete button; OnDeleteClicked also returns early when no row
		// is stored.
		ButtonDelete.IsVisible = true;
		
		EntryEntityType.Text = _editStatus.EntityType;
		EntryScope.Text = _editStatus.Scope;
		EntryCode.Text = _editStatus.Code;
		EntryName.Text = _editStatus.Name;
		EditorDescription.Text = _editStatus.Description;
	}

	private async void OnCreateClicked(object? sender, EventArgs e)
	{
		// Validation des champs
		var entityType = (EntryEntityType.Text ?? string.Empty).Trim();
		// Required fields are checked in order: entity type, scope, code, name. The first empty
		// one shows its own alert and stops the save. For example, an entity type of "  " trims to
		// "" and fails here before scope is looked at.
		if (string.IsNullOrWhiteSpace(entityType))
		{
			await DisplayAlertAsync(
				Fennorio.Resources.Strings.AppResources.CommonError,
				Fennorio.Resources.Strings.AppResources.CreateStatusEntityTypeRequired,
				Fennorio.Resources.Strings.AppResources.CommonOk);
			return;
		}

		var scope = (EntryScope.Text ?? string.Empty).Trim();
		if (string.IsNullOrWhiteSpace(scope))
		{
			await DisplayAlertAsync(
				Fennorio.Resources.Strings.AppResources.CommonError,
				Fennorio.Resources.Strings.AppResources.CreateStatusScopeRequired,
				Fennorio.Resources.Strings.AppResources.CommonOk);
			return;
		}

		var code = (EntryCode.Text ?? string.Empty).Trim();
		if (string.IsNullOrWhiteSpace(code))
		{
			await DisplayAlertAsync(
				Fennorio.Resources.Strings.AppResources.CommonError,
				Fennorio.Resources.Strings.AppResources.CreateStatusCodeRequired,
				Fennorio.Resources.Strings.AppResources.CommonOk);
			return;
		}

		var name = (EntryName.Text ?? string.Empty).Trim();
		if (string.IsNullOrWhiteSpace(name))
		{
			await DisplayAlertAsync(
				Fennorio.Resources.Strings.AppResources.CommonError,
				Fennorio.Resources.Strings.AppResources.CreateStatusNameRequired,
				Fennorio.Resources.Strings.AppResources.CommonOk);
			return;
		}

		var description = (EditorDescription.Text ?? string.Empty).Trim();
		// Description is optional. Blank or whitespace-only input is sent as null rather than as
		// an empty string.
		if (string.IsNullOrWhiteSpace(description))
		{
			description = null;
		}

		// No control sets this, so every create and update request carries IsActive = true.
		var isActive = true;

		// Disables the buttons and fields until the finally block, so the form cannot be edited or
		// submitted again while the requests are pending.
		SetBusy(true);
		
		try
		{
			// Both branches build the same CreateStatusRequest; only the update passes the stored
			// row's Id.
			if (_editStatus == null)
			{
				// Mode création
				await App.Api.CreateStatusAsync(new CreateStatusRequest
				{
					EntityType = entityType,
					Scope = scope,
					Code = code,
					Name = name,
					Description = description,
					IsActive = isActive
				}, CancellationToken.None);

				// Rafraîchir la liste des statuts
				await App.Sync.SyncStatusesAsync(CancellationToken.None);

				await DisplayAlertAsync(
					Fennorio.Resources.Strings.AppResources.CommonOk,
					Fennorio.Resources.Strings.AppResources.CreateStatusCreated,
					Fennorio.Resources.Strings.AppResources.CommonOk);
			}
			else
			{
				// Mode modification
				await App.Api.UpdateStatusAsync(_editStatus.Id, new CreateStatusRequest
				{
					EntityType = entityType,
					Scope = scope,
					Code = code,
					Name = name,
					Description = description,
					IsActive = isActive
				}, CancellationToken.None);

				// Rafraîchir la liste des statuts
				await App.Sync.SyncStatusesAsync(CancellationToken.None);

				await DisplayAlertAsync(
					Fennorio.Resources.Strings.AppResources.CommonOk,
					Fennorio.Resources.Strings.AppResources.CreateStatusUpdated,
					Fennorio.Resources.Strings.AppResources.CommonOk);
			}

			// Revenir à la page précédente
			if (Navigation?.NavigationStack?.Count > 0)
			{
				// Guarded so a page outside any navigation stack is not popped. A null Navigation
				// makes the comparison false, and the ! only silences the nullable warning.
				await Navigation!.PopAsync();
			}
		}
		catch (Exception ex)
		{
			// A failure in the API call, the sync, the alert or the pop lands here. The page stays
			// open with the input intact, and the exception text is shown to the user.
			await App.Log.ErrorAsync(ex, "CreateStatusPage.OnCreateClicked failed.");
			await DisplayAlertAsync(
				Fennorio.Resources.Strings.AppResources.CommonError,
				ex.Message,
				Fennorio.Resources.Strings.AppResources.CommonOk);
		}
		finally
		{
			SetBusy(false);
		}
	}

	private async void OnDeleteClicked(object? sender, EventArgs e)
	{
		if (_editStatus == null) return;

		// The alert returns true only when the Yes button is chosen; Cancel or dismissal leaves
		// the status untouched.
		var confirmed = await DisplayAlertAsync(
			Fennorio.Resources.Strings.AppResources.Confirmation,
			string.Format(Fennorio.Resources.Strings.AppResources.CreateStatusDeleteConfirmFormat, _editStatus.Name),
			Fennorio.Resources.Strings.AppResources.Yes,
			Fennorio.Resources.Strings.AppResources.Cancel);

		if (!confirmed) return;

		SetBusy(true);
		
		try
		{
			// The status list is resynced only after the server delete succeeds; a failure skips
			// the sync and the pop.
			await App.Api.DeleteStatusAsync(_editStatus.Id, CancellationToken.None);

			// Rafraîchir la liste des statuts
			await App.Sync.SyncStatusesAsync(CancellationToken.None);

			await DisplayAlertAsync(
				Fennorio.Resources.Strings.AppResources.CommonOk,
				Fennorio.Resources.Strings.AppResources.CreateStatusDeleted,
				Fennorio.Resources.Strings.AppResources.CommonOk);

			// Revenir à la page précédente
			if (Navigation?.NavigationStack?.Count > 0)
			{
				await Navigation!.PopAsync();
			}
		}
		catch (Exception ex)
		{
			await App.Log.ErrorAsync(ex, "CreateStatusPage.OnDeleteClicked failed.");
			await DisplayAlertAsync(
				Fennorio.Resources.Strings.AppResources.CommonError,
				ex.Message,
				Fennorio.Resources.Strings.AppResources.CommonOk);
		}
		finally
		{
			SetBusy(false);
		}
	}

	private async void OnBackClicked(object? sender, EventArgs e)
	{
		if (Navigation?.NavigationStack?.Count > 0)
		{
			await Navigation!.PopAsync();
		}
	}

	/// <summary>
	/// Shows or hides the activity indicator and toggles every input together. ButtonDelete is
	/// toggled even in create mode, where it stays hidden.
	/// </summary>
	private void SetBusy(bool isBusy)
	{
		Busy.IsVisible = isBusy;
		Busy.IsRunning = isBusy;

		ButtonCreate.IsEnabled = !isBusy;
		ButtonDelete.IsEnabled = !isBusy;
		EntryEntityType.IsEnabled = !isBusy;
		EntryScope.IsEnabled = !isBusy;
		EntryCode.IsEnabled = !isBusy;
		EntryName.IsEnabled = !isBusy;
		EditorDescription.IsEnabled = !isBusy;
	}
}
