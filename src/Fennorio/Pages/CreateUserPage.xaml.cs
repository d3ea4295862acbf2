/*
 * One page both creates and edits a user. The parameterless constructor sets up create mode. The
 * UserListItem constructor chains to it, switches to edit mode, reveals the password, apps and
 * delete buttons, and fills in the fields. Each action calls the API, then resyncs local users
 * with App.Sync.SyncUsersAsync, then pops the page. A new user goes through the password step in
 * SetPasswordAndShareAsync first. That step opens a modal SetPasswordPage, awaits its Completion,
 * and then opens a modal page to share the login data.
 */
using Fennorio.Models;
using Fennorio.Resources.Strings;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Pages;

public partial class CreateUserPage : ContentPage
{
    /// <summary>
    /// Null in create mode. Every handler checks it to choose between create and edit behaviour.
    /// </summary>
    private readonly UserListItem? _editUser;

    public CreateUserPage()
    {
        InitializeComponent();
        // Preselects the first role, so the request carries a role even when the user never opens
        // the picker.
        PickerRole.SelectedIndex = 0;
    }

    /// <summary>
    /// Chains to this() so InitializeComponent and the default role run before the edit values
    /// overwrite them.
    /// </summary>
    public CreateUserPage(UserListItem editUser) : this()
    {
        _editUser = editUser;

        Title = AppResources.CreateUserEditTitle;
        PageHeaderLabel.Text = AppResources.CreateUserEditTitle;
        FormModeLabel.Text = AppResources.CreateUserEditTitle;
        ButtonCreate.Text = AppResources.Save;
        ButtonPassword.IsVisible = true;
        ButtonApps.IsVisible = true;
        ButtonDelete.IsVisible = true;

        EntryUsername.Text = editUser.Username;
        EntryDisplayName.Text = editUser.DisplayName;
        // IndexOf returns -1 for a null or unlisted role, and Math.Max turns that into the first
        // item.
        PickerRole.SelectedIndex = Math.Max(0, PickerRole.Items.IndexOf(editUser.Role ?? ""));
        EntryEmail.Text = editUser.Email;
        EntryPhone.Text = editUser.Phone;
        EntryFirstName.Text = editUser.FirstName;
        EntryLastName.Text = editUser.LastName;
        EntryAddress.Text = editUser.Address;
    }

    private async void OnCreateClicked(object? sender, EventArgs e)
    {
        // The username is trimmed and required. Blank optional fields become null through
        // TextOrNull rather than empty strings.
        var req = new CreateUserRequest
        {
            Username = (EntryUsername.Text ?? string.Empty).Trim(),
            DisplayName = TextOrNull(EntryDisplayName.Text),
            Role = PickerRole.SelectedItem as string,
            Email = TextOrNull(EntryEmail.Text),
            Phone = TextOrNull(EntryPhone.Text),
            FirstName = TextOrNull(EntryFirstName.Text),
            LastName = TextOrNull(EntryLastName.Text),
            Address = TextOrNull(EntryAddress.Text)
        };

        if (string.IsNullOrWhiteSpace(req.Username))
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateUserUsernameRequired, AppResources.CommonOk);
            return;
        }

        // Disables the create and delete buttons while the calls run; the finally block re-enables
        // them on every path, including the early returns.
        SetBusy(true);

        try
        {
            // Editing updates and resyncs without asking for a password; the password button
            // handles that separately.
            if (_editUser is not null)
            {
                await App.Api.UpdateUserAsync(_editUser.Id, req, CancellationToken.None);
                await App.Sync.SyncUsersAsync(CancellationToken.None);
                await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreateUserUpdated, AppResources.CommonOk);
                await Navigation.PopAsync();
                return;
            }

            UserApiDto created;
            try
            {
                created = await App.Api.CreateUserAsync(req, CancellationToken.None);
            }
            catch (CreateUserConflictException ex)
            {
                // Without the existing user's id there is nothing to restore, so the create is
                // abandoned.
                if (string.IsNullOrWhiteSpace(ex.Conflict.UserId))
                {
                    await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateUserRestoreUserIdMissing, AppResources.CommonOk);
                    return;
                }

                var restore = await DisplayAlertAsync(
                    AppResources.CreateUserPreviousUserFoundTitle,
                    string.Format(AppResources.CreateUserPreviousUserFoundMessage, req.Username, ex.Conflict.Message),
                    AppResources.Yes,
                    AppResources.Cancel);
                if (!restore)
                {
                    return;
                }

                // A restored user goes on through the same resync and password step as a newly
                // created one.
                created = await App.Api.RestoreUserAsync(ex.Conflict.UserId, req, CancellationToken.None);
            }

            await App.Sync.SyncUsersAsync(CancellationToken.None);
            await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreateUserCreated, AppResources.CommonOk);
            // The page is popped even when the password step is cancelled.
            await SetPasswordAndShareAsync(created.Id, req.Username);
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateUserPage.OnCreateClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only meaningful in edit mode. It does not call SetBusy, so the other buttons stay usable
    /// meanwhile.
    /// </summary>
    private async void OnPasswordClicked(object? sender, EventArgs e)
    {
        if (_editUser is null)
        {
            return;
        }

        try
        {
            await SetPasswordAndShareAsync(_editUser.Id, _editUser.Username);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateUserPage.OnPasswordClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private async void OnAppsClicked(object? sender, EventArgs e)
    {
        if (_editUser is not null)
        {
            await Navigation.PushAsync(new UserAppModulesPage(_editUser));
        }
    }

    /// <summary>
    /// Deletion asks for confirmation first; declining returns before any busy state is shown.
    /// </summary>
    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (_editUser is null)
        {
            return;
        }

        var confirmed = await DisplayAlertAsync(
            AppResources.Confirmation,
            string.Format(AppResources.CreateUserDeleteConfirmFormat, _editUser.Username),
            AppResources.Yes,
            AppResources.Cancel);
        if (!confirmed)
        {
            return;
        }

        SetBusy(true);

        try
        {
            await App.Api.DeleteUserAsync(_editUser.Id, CancellationToken.None);
            await App.Sync.SyncUsersAsync(CancellationToken.None);
            await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreateUserDeleted, AppResources.CommonOk);
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateUserPage.OnDeleteClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Shared by the create flow and the password button. A null or empty Completion result means
    /// no password was chosen, and no API call is made.
    /// </summary>
    private async Task SetPasswordAndShareAsync(string userId, string username)
    {
        var setPasswordPage = new SetPasswordPage(username);
        await Navigation.PushModalAsync(setPasswordPage);
        var password = await setPasswordPage.Completion;
        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        await App.Api.SetUserPasswordAsync(userId, password, CancellationToken.None);
        await App.Sync.SyncUsersAsync(CancellationToken.None);

        // The company id is needed only for the share page. If it is missing, the password has
        // already been set on the server; only the sharing step is skipped.
        var companyId = await App.Db.GetActiveCompanyIdAsync();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateUserPasswordSetCompanyIdMissing, AppResources.CommonOk);
            return;
        }

        await DisplayAlertAsync(AppResources.CommonOk, AppResources.CreateUserPasswordSet, AppResources.CommonOk);
        // The share page receives the plain password that was just set.
        await Navigation.PushModalAsync(new ShareLoginDataPage(companyId, username, password));
    }

    private static string? TextOrNull(string? text)
    {
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Only the create and delete buttons are disabled; password, apps and back stay enabled.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Busy.IsVisible = isBusy;
        Busy.IsRunning = isBusy;
        ButtonCreate.IsEnabled = !isBusy;
        ButtonDelete.IsEnabled = !isBusy;
    }
}
