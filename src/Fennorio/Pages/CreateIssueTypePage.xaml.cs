/*
 * A MAUI page that both creates and edits an issue type. The parameterless constructor sets
 * create-mode labels and a severity of "0". The editing constructor chains to it and stores the
 * row, and OnAppearing then overwrites the labels and fields with that row and shows the delete
 * button. The save and delete handlers validate input, lock the form through SetBusy, call
 * App.Api, resync issue types through App.Sync, show a result alert and pop the page. Failures are
 * logged and shown as alerts.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Fennorio.Models;
using Fennorio.Resources.Strings;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Pages;

public partial class CreateIssueTypePage : ContentPage
{
    /// <summary>
    /// Null means create mode. It is assigned only in the editing constructor, so the page's mode
    /// never changes after construction.
    /// </summary>
    private readonly IssueTypeRow? _editIssueType;

    public CreateIssueTypePage()
    {
        InitializeComponent();
        InitializeCreateMode();
    }

    /// <summary>
    /// The ": this()" chain runs InitializeComponent and the create-mode setup first, so the
    /// controls already exist. The edit values are not applied here but later, in OnAppearing.
    /// </summary>
    public CreateIssueTypePage(IssueTypeRow editIssueType) : this()
    {
        _editIssueType = editIssueType;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            // This runs on every appearance, so returning to the page rewrites all four inputs
            // from the stored row and discards unsaved edits.
            if (_editIssueType != null)
                ApplyEditValues();
        }
        catch (Exception ex)
        {
            // OnAppearing is synchronous and cannot await. The log call and alert are therefore
            // queued as an async lambda on the main thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "CreateIssueTypePage.OnAppearing failed.");

                await DisplayAlertAsync(
                    AppResources.CommonError,
                    string.Format(AppResources.CreateIssueTypePreparationFailedFormat, ex.Message),
                    AppResources.CommonOk);
            });
        }
    }

    private void InitializeCreateMode()
    {
        Title = AppResources.CreateIssueTypeTitle;
        PageHeaderLabel.Text = AppResources.CreateIssueTypeHeader;
        FormModeLabel.Text = AppResources.CreateIssueTypeCreateMode;
        ButtonCreate.Text = AppResources.CreateIssueTypeCreate;
        // An untouched severity field then parses as 0 instead of failing validation.
        EntrySeverity.Text = "0";
    }

    private void ApplyEditValues()
    {
        // Guards direct calls; OnAppearing already checks the field.
        if (_editIssueType == null)
            return;

        Title = AppResources.CreateIssueTypeEditTitle;
        PageHeaderLabel.Text = AppResources.CreateIssueTypeEditTitle;
        FormModeLabel.Text = AppResources.CreateIssueTypeEditTitle;
        ButtonCreate.Text = AppResources.Save;
        ButtonDelete.IsVisible = true;

        EntryCode.Text = _editIssueType.Code;
        EntryName.Text = _editIssueType.Name;
        EditorDescription.Text = _editIssueType.Description;
        EntrySeverity.Text = _editIssueType.Severity.ToString();
    }

    private async void OnCreateClicked(object? sender, EventArgs e)
    {
        // Code and description are optional, so blank or whitespace-only input becomes null rather
        // than an empty string. Name is the only required text.
        var issueTypeCode = (EntryCode.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(issueTypeCode))
            issueTypeCode = null;

        var issueTypeName = (EntryName.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(issueTypeName))
        {
            await DisplayAlertAsync(
                AppResources.CommonError,
                AppResources.CreateIssueTypeNameRequired,
                AppResources.CommonOk);
            return;
        }

        var description = (EditorDescription.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(description))
            description = null;

        var severityText = (EntrySeverity.Text ?? string.Empty).Trim();
        // int.TryParse rejects blanks, decimals such as "2.5" and values beyond Int32 such as
        // "3000000000". Negative values like "-1" pass, since no range check follows.
        if (!int.TryParse(severityText, out var severity))
        {
            await DisplayAlertAsync(
                AppResources.CommonError,
                AppResources.CreateIssueTypeSeverityInteger,
                AppResources.CommonOk);
            return;
        }

        // The form locks only after validation, so a validation alert leaves it editable. The
        // finally block unlocks it after both success and failure.
        SetBusy(true);

        try
        {
            // The stored row picks the request: a create request when none is stored, an update
            // keyed by its Id otherwise.
            if (_editIssueType == null)
            {
                var req = new CreateIssueTypeRequest
                {
                    Code = issueTypeCode,
                    Name = issueTypeName,
                    Description = description,
                    Severity = severity
                };

                await App.Api.CreateIssueTypeAsync(req, CancellationToken.None);
                // The sync runs only after the server call returns. If the sync throws, the catch
                // shows an error even though the create already went through.
                await App.Sync.SyncIssueTypesAsync(CancellationToken.None);

                await DisplayAlertAsync(
                    AppResources.CommonOk,
                    AppResources.CreateIssueTypeCreated,
                    AppResources.CommonOk);
            }
            else
            {
                var req = new UpdateIssueTypeRequest
                {
                    Code = issueTypeCode,
                    Name = issueTypeName,
                    Description = description,
                    Severity = severity
                };

                await App.Api.UpdateIssueTypeAsync(_editIssueType.Id, req, CancellationToken.None);
                await App.Sync.SyncIssueTypesAsync(CancellationToken.None);

                await DisplayAlertAsync(
                    AppResources.CommonOk,
                    AppResources.CreateIssueTypeUpdated,
                    AppResources.CommonOk);
            }

            // When Navigation is null, the lifted comparison null > 0 is false, so nothing pops.
            // The same holds when the stack is empty.
            if (Navigation?.NavigationStack?.Count > 0)
                await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateIssueTypePage.OnCreateClicked failed.");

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

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (_editIssueType == null)
            return;

        // The prompt names the issue type being deleted. Choosing Cancel returns false and nothing
        // is sent.
        var confirm = await DisplayAlertAsync(
            AppResources.Confirmation,
            string.Format(AppResources.CreateIssueTypeDeleteConfirmFormat, _editIssueType.Name),
            AppResources.Yes,
            AppResources.Cancel);

        if (!confirm)
            return;

        SetBusy(true);

        try
        {
            // As with save, the resync and success alert run only if the delete call completes.
            // Any exception skips them and the page stays open.
            await App.Api.DeleteIssueTypeAsync(_editIssueType.Id, CancellationToken.None);
            await App.Sync.SyncIssueTypesAsync(CancellationToken.None);

            await DisplayAlertAsync(
                AppResources.CommonOk,
                AppResources.CreateIssueTypeDeleted,
                AppResources.CommonOk);

            if (Navigation?.NavigationStack?.Count > 0)
                await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateIssueTypePage.OnDeleteClicked failed.");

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

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Uses the same guard as the save and delete paths. The back button is not locked by
        // SetBusy, so it can pop the page while a request is still running.
        if (Navigation?.NavigationStack?.Count > 0)
            await Navigation.PopAsync();
    }

    /// <summary>
    /// Shows the spinner and disables both action buttons and all four inputs. A second tap
    /// therefore cannot start another request while one is pending.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Busy.IsVisible = isBusy;
        Busy.IsRunning = isBusy;
        ButtonCreate.IsEnabled = !isBusy;
        ButtonDelete.IsEnabled = !isBusy;
        EntryCode.IsEnabled = !isBusy;
        EntryName.IsEnabled = !isBusy;
        EditorDescription.IsEnabled = !isBusy;
        EntrySeverity.IsEnabled = !isBusy;
    }
}
