/*
 * Lets the user create a new factory or edit and delete an existing one. The parameterless
 * constructor sets create-mode texts, and the edit constructor chains to it before storing the
 * row. OnAppearing then switches the page to edit mode. Saving trims the inputs and calls either
 * the create or the update API. Create, update and delete each then call SyncFactoriesAsync, show
 * a message and pop the page, with SetBusy locking the form while they run.
 */
using Fennorio.Models;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Pages;

public partial class CreateFactoryPage
{
    /// <summary>
    /// Null means create mode. Every handler checks it to choose between create and update, and
    /// delete needs it.
    /// </summary>
    private readonly FactoryRow? _editFactory;

    public CreateFactoryPage()
    {
        InitializeComponent();
        InitializeCreateMode();
    }

    /// <summary>
    /// this() runs first, so InitializeComponent and the create-mode texts are set while this field
    /// is still null. The edit texts replace them later, in OnAppearing.
    /// </summary>
    public CreateFactoryPage(FactoryRow editFactory) : this()
    {
        _editFactory = editFactory;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            // OnAppearing runs each time the page appears, so coming back to it refills the fields
            // from the stored row and discards unsaved typing.
            if (_editFactory is not null)
            {
                ApplyEditValues();
            }
        }
        catch (Exception ex)
        {
            // The override is void and cannot await, so logging and the alert are dispatched as
            // async work on the main thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.Log.ErrorAsync(ex, "CreateFactoryPage.OnAppearing failed.");
                await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, string.Format(Fennorio.Resources.Strings.AppResources.CreateFactoryPreparationFailedFormat, ex.Message), Fennorio.Resources.Strings.AppResources.CommonOk);
            });
        }
    }

    #region UI Element Setup

    private void InitializeCreateMode()
    {
        Title = Fennorio.Resources.Strings.AppResources.CreateFactoryTitle;
        PageHeaderLabel.Text = Fennorio.Resources.Strings.AppResources.CreateFactoryHeader;
        FormModeLabel.Text = Fennorio.Resources.Strings.AppResources.CreateFactoryCreateMode;
        ButtonCreate.Text = Fennorio.Resources.Strings.AppResources.CreateFactoryCreate;
    }

    private void ApplyEditValues()
    {
        if (_editFactory is null)
        {
            return;
        }

        Title = Fennorio.Resources.Strings.AppResources.CreateFactoryEditTitle;
        PageHeaderLabel.Text = Fennorio.Resources.Strings.AppResources.CreateFactoryEditTitle;
        FormModeLabel.Text = Fennorio.Resources.Strings.AppResources.CreateFactoryEditTitle;
        ButtonCreate.Text = Fennorio.Resources.Strings.AppResources.Save;
        ButtonDelete.IsVisible = true;

        EntryCode.Text = _editFactory.Code;
        EntryName.Text = _editFactory.Name;
        EditorDescription.Text = _editFactory.Description;
    }

    #endregion

    #region UI Events

    private async void OnCreateClicked(object? sender, EventArgs e)
    {
        // Code is optional: blank input such as "  " trims to "" and is sent as null rather than
        // as an empty string.
        var code = (EntryCode.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            code = null;
        }

        var name = (EntryName.Text ?? string.Empty).Trim();
        // Name is the only required field. This check runs before SetBusy, so the form stays
        // enabled after the alert.
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, Fennorio.Resources.Strings.AppResources.CreateFactoryNameRequired, Fennorio.Resources.Strings.AppResources.CommonOk);
            return;
        }

        var description = (EditorDescription.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(description))
        {
            description = null;
        }

        // Disabling the buttons here stops a second tap from sending a duplicate request while the
        // API call is awaited.
        SetBusy(true);

        try
        {
            // Both branches send the same request shape; update also passes the stored row's Id.
            if (_editFactory is null)
            {
                await App.Api.CreateFactoryAsync(
                    new CreateFactoryRequest { Code = code, Name = name, Description = description },
                    CancellationToken.None);

                // The sync is awaited inside the try. If the API call succeeds but the sync
                // throws, the catch shows an error and the page stays open even though the change
                // was made.
                await App.Sync.SyncFactoriesAsync(CancellationToken.None);
                await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonOk, Fennorio.Resources.Strings.AppResources.CreateFactoryCreated, Fennorio.Resources.Strings.AppResources.CommonOk);
            }
            else
            {
                await App.Api.UpdateFactoryAsync(
                    _editFactory.Id,
                    new CreateFactoryRequest { Code = code, Name = name, Description = description },
                    CancellationToken.None);

                await App.Sync.SyncFactoriesAsync(CancellationToken.None);
                await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonOk, Fennorio.Resources.Strings.AppResources.CreateFactoryUpdated, Fennorio.Resources.Strings.AppResources.CommonOk);
            }

            // The page pops only when the navigation stack has entries, so it does not try to pop
            // an empty stack.
            if (Navigation?.NavigationStack?.Count > 0)
            {
                await Navigation.PopAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateFactoryPage.OnCreateClicked failed.");
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonError, ex.Message, Fennorio.Resources.Strings.AppResources.CommonOk);
        }
        finally
        {
            // This runs after both success and failure, so the form is re-enabled and the user can
            // retry after an error.
            SetBusy(false);
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // ButtonDelete is made visible only by ApplyEditValues, but the handler still returns
        // early in create mode.
        if (_editFactory is null)
        {
            return;
        }

        var confirmed = await DisplayAlertAsync(
            Fennorio.Resources.Strings.AppResources.Confirmation,
            string.Format(Fennorio.Resources.Strings.AppResources.CreateFactoryDeleteConfirmFormat, _editFactory.Name),
            Fennorio.Resources.Strings.AppResources.Yes,
            Fennorio.Resources.Strings.AppResources.Cancel);

        // DisplayAlertAsync returns false for Cancel, and the delete is then skipped before any
        // busy state is set.
        if (!confirmed)
        {
            return;
        }

        SetBusy(true);

        try
        {
            await App.Api.DeleteFactoryAsync(_editFactory.Id, CancellationToken.None);
            await App.Sync.SyncFactoriesAsync(CancellationToken.None);
            await DisplayAlertAsync(Fennorio.Resources.Strings.AppResources.CommonOk, Fennorio.Resources.Strings.AppResources.CreateFactoryDeleted, Fennorio.Resources.Strings.AppResources.CommonOk);

            if (Navigation?.NavigationStack?.Count > 0)
            {
                await Navigation.PopAsync();
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateFactoryPage.OnDeleteClicked failed.");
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
        {
            await Navigation.PopAsync();
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The spinner and every input change together, so the busy state and the enabled state stay in
    /// step.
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
    }

    #endregion
}
