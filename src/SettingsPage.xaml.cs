/*
 * Code-behind for the settings page. It shows user and app details, switches the UI language, and
 * runs account erasure, confirmed either by an emailed code or by a password. It also opens the
 * nomenclatures page, wipes local data or switches the backend environment, and checks for and
 * downloads updates. IsAdmin is filled from the local database role in OnAppearing and reaches the
 * view through binding, so its change must be raised by hand. The local reset runs in a fixed
 * order: clear the token, attachments and database, reinitialize the database, optionally rewrite
 * environment.json, reset the logs, then return the window to the login page.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using Fennorio.Services;
using Fennorio.Services.Attachments;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Time of the first press in the two-press confirmation for deleting local data. MinValue
    /// means nothing is armed, and its huge gap from now makes the next press count as a first
    /// press.
    /// </summary>
    private DateTime _lastDeleteLocalDataClickUtc = DateTime.MinValue;

    public string CurrentUserName { get; }
    /// <summary>
    /// Set once in the constructor. IsAdmin below changes only after OnAppearing reads the role.
    /// </summary>
    public bool IsSupervisor { get; }
    public bool IsAdmin { get; private set; }
    /// <summary>
    /// Computed, so binding only sees a new value when OnAppearing raises PropertyChanged for it
    /// explicitly.
    /// </summary>
    public bool CanAccessNomenclatures => IsSupervisor || IsAdmin;
    public string AppVersion { get; }
    public string AppPlatform { get; }
    public string DeviceId { get; }

    public SettingsPage(string currentUserName, bool isSupervisor)
    {
        AppVersion = AppUpdateService.GetCurrentVersionText();
        AppPlatform = DeviceInfo.Platform.ToString();
        // Holds the device idiom, such as Phone or Desktop, not a unique device identifier.
        DeviceId = DeviceInfo.Current.Idiom.ToString();

        InitializeComponent();
        CurrentUserName = currentUserName;
        // A user named admin, in any letter case, is treated as supervisor even when isSupervisor
        // is false.
        IsSupervisor = isSupervisor || string.Equals(currentUserName, "admin", StringComparison.OrdinalIgnoreCase);
        // IsSupervisor and CurrentUserName are assigned before this line, so the first binding
        // pass already reads them.
        BindingContext = this;
        var languageCode = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Picker order is Bulgarian, English, German. Any UI language other than bg or de falls
        // back to English at index 1, and OnLanguageChanged must keep the same index mapping.
        pickerLanguage.SelectedIndex = languageCode switch
        {
            "bg" => 0,
            "de" => 2,
            _ => 1
        };
    }

    private void OnAccountInfoClicked(object? sender, EventArgs e)
    {
        // Each click flips the visibility of the deletion button, so a second click hides it
        // again.
        buttonRequestAccountDeletion.IsVisible = !buttonRequestAccountDeletion.IsVisible;
    }

    private async void OnRequestAccountDeletionClicked(object? sender, EventArgs e)
    {
        var confirm = await DisplayAlert(
            AppResources.Confirmation,
            AppResources.SettingsAccountDeletionWarningMessage,
            AppResources.Continue,
            AppResources.Cancel);
        if (!confirm)
            return;

        // Disabled while the erasure flow awaits the server and prompts. The finally block
        // re-enables it on every exit, including the early returns.
        buttonRequestAccountDeletion.IsEnabled = false;
        try
        {
            var result = await App.Api.CreateUserErasureRequestAsync();
            if (!result.Success)
                throw new InvalidOperationException("User erasure request was not successful.");

            // An unrecognized confirmation method throws, and the catch below logs it and shows
            // its message.
            var message = result.ConfirmationMethod switch
            {
                "email_code" => AppResources.SettingsAccountDeletionCodeSent,
                "password" => AppResources.SettingsAccountDeletionPasswordRequired,
                _ => throw new InvalidOperationException("Unknown user erasure confirmation method.")
            };
            await DisplayAlert(AppResources.Confirmation, message, AppResources.OK);

            // The password path only opens the panel. OnConfirmAccountDeletionPasswordClicked then
            // completes the confirmation.
            if (result.ConfirmationMethod == "password")
            {
                entryAccountDeletionPassword.Text = string.Empty;
                accountDeletionPasswordPanel.IsVisible = true;
                return;
            }

            if (result.ConfirmationMethod == "email_code")
            {
                // Up to five prompts, and both malformed and server-rejected codes use up an
                // attempt. For example, four rejected codes followed by a fifth bad one end with
                // the too-many-attempts alert instead of another prompt.
                for (var attempt = 1; attempt <= 5; attempt++)
                {
                    var code = await DisplayPromptAsync(
                        AppResources.SettingsAccountDeletionEnterCodeTitle,
                        AppResources.SettingsAccountDeletionEnterCodeMessage,
                        accept: AppResources.Continue,
                        cancel: AppResources.Cancel,
                        placeholder: AppResources.SettingsAccountDeletionCodePlaceholder,
                    maxLength: 6,
                        keyboard: Keyboard.Numeric,
                        initialValue: "");
                    // A null result means the user cancelled the prompt, which ends the flow
                    // without a message.
                    if (code is null)
                        return;
                    // Only exactly six ASCII digits reach the server. Values like 12345 or 12a456
                    // are rejected locally but still count as an attempt.
                    if (code.Length != 6 || !code.All(c => c is >= '0' and <= '9'))
                    {
                        if (attempt == 5)
                        {
                            await DisplayAlert(AppResources.Validation, AppResources.SettingsAccountDeletionTooManyAttempts, AppResources.OK);
                            return;
                        }

                        await DisplayAlert(AppResources.Validation, AppResources.SettingsAccountDeletionInvalidCode, AppResources.OK);
                        continue;
                    }

                    // On acceptance the method returns without any further alert.
                    if (await App.Api.ConfirmUserErasureCodeAsync(code))
                        return;
                    if (attempt == 5)
                    {
                        await DisplayAlert(AppResources.Validation, AppResources.SettingsAccountDeletionTooManyAttempts, AppResources.OK);
                        return;
                    }

                    await DisplayAlert(AppResources.Validation, AppResources.SettingsAccountDeletionCodeRejected, AppResources.OK);
                }
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SettingsPage: CreateUserErasureRequestAsync failed.");
            await DisplayAlert(AppResources.Error, ex.Message, AppResources.OK);
        }
        finally
        {
            buttonRequestAccountDeletion.IsEnabled = true;
        }
    }

    private void OnCancelAccountDeletionPasswordClicked(object? sender, EventArgs e)
    {
        entryAccountDeletionPassword.Text = string.Empty;
        accountDeletionPasswordPanel.IsVisible = false;
    }

    private async void OnConfirmAccountDeletionPasswordClicked(object? sender, EventArgs e)
    {
        // Keys include the user name, so attempt counts and lockouts are kept per account name on
        // this device and persist across restarts through Preferences.
        var userKey = "erasure_password_" + CurrentUserName;
        var attemptsKey = userKey + "_attempts";
        var lockedUntilKey = userKey + "_locked_until";
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Lock expiry in Unix seconds. The default of 0 means no lock was ever set.
        var lockedUntil = Preferences.Default.Get<long>(lockedUntilKey, 0);
        if (lockedUntil > now)
        {
            await DisplayAlert(AppResources.Validation, AppResources.SettingsAccountDeletionPasswordLocked, AppResources.OK);
            return;
        }
        // A stored lock that has expired is cleared together with the counter, so the user starts
        // again from zero attempts.
        if (lockedUntil > 0)
        {
            Preferences.Default.Remove(lockedUntilKey);
            Preferences.Default.Remove(attemptsKey);
        }
        var password = entryAccountDeletionPassword.Text ?? "";
        if (string.IsNullOrWhiteSpace(password))
        {
            await DisplayAlert(
                AppResources.Validation,
                AppResources.SettingsAccountDeletionPasswordRequired,
                AppResources.OK);
            return;
        }

        buttonConfirmAccountDeletionPassword.IsEnabled = false;
        try
        {
            var ok = await App.Api.ConfirmUserErasurePasswordAsync(password);
            // The entry is cleared whether or not the password was accepted.
            entryAccountDeletionPassword.Text = string.Empty;
            if (ok)
            {
                Preferences.Default.Remove(attemptsKey);
                Preferences.Default.Remove(lockedUntilKey);
            }
            else
            {
                // Failures are counted only when the server answers false, not when the call
                // throws. For example, with 4 stored failures a fifth makes attempts 5, which sets
                // a lock one hour ahead, drops the counter and hides the panel.
                var attempts = Preferences.Default.Get<int>(attemptsKey, 0) + 1;
                if (attempts >= 5)
                {
                    Preferences.Default.Set(lockedUntilKey, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
                    Preferences.Default.Remove(attemptsKey);
                    accountDeletionPasswordPanel.IsVisible = false;
                    await DisplayAlert(AppResources.Validation, AppResources.SettingsAccountDeletionPasswordLocked, AppResources.OK);
                    return;
                }
                Preferences.Default.Set(attemptsKey, attempts);
                await DisplayAlert(AppResources.Validation, AppResources.SettingsAccountDeletionInvalidPassword, AppResources.OK);
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SettingsPage: ConfirmUserErasurePasswordAsync failed.");
            await DisplayAlert(AppResources.Error, ex.Message, AppResources.OK);
        }
        finally
        {
            buttonConfirmAccountDeletionPassword.IsEnabled = true;
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        string cultureName;
        // Must mirror the index mapping in the constructor: 0 is Bulgarian, 2 is German, and
        // anything else is English.
        switch (pickerLanguage.SelectedIndex)
        {
            case 0:
                cultureName = "bg";
                break;
            case 2:
                cultureName = "de";
                break;
            default:
                cultureName = "en";
                break;
        }
        Preferences.Default.Set("app_language", cultureName);
        // Apply to current app session immediately so new pages use the chosen culture.
        App.ApplyCulture(cultureName);

        // Refresh UI where possible.
        if (this.Window != null)
        {
            // Replacing the root page with a new shell rebuilds the UI in the new culture and
            // discards this page.
            this.Window.Page = new AppShell();
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The role is read from the local database each time the page appears, then trimmed and
        // compared to Admin ignoring case. A null role means not admin.
        var role = await App.Db.GetActiveUserRoleAsync();
        IsAdmin = string.Equals(role?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase);
        // Both notifications are needed because CanAccessNomenclatures is derived from IsAdmin and
        // has no setter of its own.
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(CanAccessNomenclatures));
    }

    private async void OnNomenclaturesClicked(object? sender, EventArgs e)
    {
        // Android and iOS ask for confirmation first, while other platforms navigate straight
        // away.
        if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS)
        {
            var confirm = await DisplayAlert(
                AppResources.NomenclaturesTitle,
                AppResources.NomenclaturesMobileMessage,
                AppResources.Continue,
                AppResources.Cancel);
            if (!confirm)
                return;
        }

        await Shell.Current.Navigation.PushAsync(new NomenclaturesPage());
    }

    private async void OnDeleteLocalDataClicked(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // A press more than 1.5 s after the last armed press arms the action and waits. Trace:
        // press at 0 s sets the stamp, a second press at 0.8 s falls through and disarms, and the
        // first handler then wakes at 1.5 s, sees the huge gap from MinValue and only restores the
        // text. Without a second press, the wake-up finds a gap of at least 1.5 s and reverts.
        if ((now - _lastDeleteLocalDataClickUtc).TotalSeconds > 1.5)
        {
            _lastDeleteLocalDataClickUtc = now;
            buttonDeleteLocalData.Text = AppResources.PressAgainToConfirm;
            await Task.Delay(1500);
            if ((DateTime.UtcNow - _lastDeleteLocalDataClickUtc).TotalSeconds >= 1.5)
            {
                buttonDeleteLocalData.Text = AppResources.DeleteLocalData;
                _lastDeleteLocalDataClickUtc = DateTime.MinValue;
            }
            return;
        }

        // Second press inside the window: disarm and restore the label before doing the real work.
        _lastDeleteLocalDataClickUtc = DateTime.MinValue;
        buttonDeleteLocalData.Text = AppResources.DeleteLocalData;
        // Admin rights are checked again here against the database rather than relying on the
        // bound IsAdmin value.
        var role = await App.Db.GetActiveUserRoleAsync();
        if (!string.Equals(role?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert(
                AppResources.Denied,
                AppResources.AdminOnlyOperation,
                AppResources.OK);
            return;
        }

        var environmentPath = Path.Combine(FileSystem.AppDataDirectory, "environment.json");
        // Starts as production, but any read or parse failure, including a missing file, aborts
        // the operation instead of assuming that value.
        var current = "production";
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(environmentPath));
            // Only an environment value of development, in any case, counts as development. A
            // missing property or any other value leaves production.
            if (document.RootElement.TryGetProperty("environment", out var value) &&
                string.Equals(value.GetString(), "development", StringComparison.OrdinalIgnoreCase))
            {
                current = "development";
            }
        }
        catch (Exception readEx)
        {
            await App.Log.ErrorAsync(readEx, "SettingsPage: failed to read environment.json.");
            await DisplayAlert(AppResources.Error, "Не може да бъде прочетена текущата среда.", AppResources.OK);
            return;
        }

        var isDevelopment = current == "development";
        var switchOption = isDevelopment ? "Премини към Production" : "Премини към Development";
        var deleteOption = AppResources.DeleteLocalData;
        var cancelOption = AppResources.Cancel;
        // Cancelling or dismissing the sheet returns the cancel text or null, and both are
        // rejected by the check that follows.
        var action = await DisplayActionSheet("Локални данни", cancelOption, null, deleteOption, switchOption);
        if (action != deleteOption && action != switchOption) return;
        var switchingEnvironment = action == switchOption;
        // The target is always the opposite of the current environment.
        var targetEnvironment = isDevelopment ? "production" : "development";
        var title = switchingEnvironment ? "Смяна на средата" : AppResources.DeleteLocalDataTitle;
        var message = switchingEnvironment
            ? $"Локалните данни ще бъдат изтрити. Средата ще бъде сменена на {targetEnvironment}. След това трябва да затворите и стартирате Synaps отново."
            : AppResources.DeleteLocalDataConfirmMessage;
        var confirm = await DisplayAlert(
            title,
            message,
            switchingEnvironment ? "Продължи" : AppResources.Delete,
            cancelOption);
        if (!confirm) return;

        buttonDeleteLocalData.IsEnabled = false;
        try
        {
            // The window is captured up front and used at the end to swap its root page.
            var currentWindow = Window;
            // Clearing the bearer token first leaves the API client unauthenticated until the next
            // login.
            App.Api.SetBearerToken(null);
            await ResetAttachmentsAsync();
            // The database is reset and then initialized again, so the app has an empty but usable
            // store afterwards.
            await App.Db.ResetLocalDatabaseAsync();
            await App.Db.InitializeAsync();

            if (switchingEnvironment)
            {
                // The new environment and API base address are only written to the file. As the
                // message below says, they take effect after the app is restarted.
                var apiBaseUrl = targetEnvironment == "development"
                    ? "https://staging.app.example"
                    : "https://app.example";
                var environmentJson = JsonSerializer.Serialize(new
                {
                    environment = targetEnvironment,
                    apiBaseUrl
                }, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(environmentPath, environmentJson);
            }

            // Logs are reset after the data work, so the environment-change entry that follows is
            // written into the fresh log.
            await App.Log.ResetLogsAsync();
            if (switchingEnvironment)
            {
                await App.Log.InfoAsync($"SettingsPage: environment changed to {targetEnvironment}. Manual application restart required.");
                await DisplayAlert(
                    "Смяна на средата",
                    $"Избрана среда: {targetEnvironment}.\n\nЗатворете напълно Synaps и го стартирайте отново, за да се активира новата среда.",
                    AppResources.OK);
            }
            if (currentWindow is not null)
            {
                // Both deletion and environment switching end on a new login page inside a
                // navigation page.
                currentWindow.Page = new NavigationPage(new LoginPage());
            }
        }
        catch (Exception ex)
        {
            // The button is re-enabled only on failure, because on success the window's page is
            // replaced.
            buttonDeleteLocalData.IsEnabled = true;
            await App.Log.ErrorAsync(ex, "SettingsPage: local data reset or environment switch failed.");
            await DisplayAlert(AppResources.Error, AppResources.LocalDataDeleteFailed + "\n\n" + ex.Message, AppResources.OK);
        }
    }

    /// <summary>
    /// Deletes the whole attachments tree synchronously and returns a completed task. Exceptions
    /// from Directory.Delete are thrown straight to the caller, where the surrounding try catches
    /// them.
    /// </summary>
    private static Task ResetAttachmentsAsync()
    {
        var root = AttachmentStoragePath.GetAttachmentsRoot();
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }

        return Task.CompletedTask;
    }

    private async void OnCheckForUpdateClicked(object? sender, EventArgs e)
    {
        try
        {
            // A new update service is created for each click, so nothing is kept between checks.
            var updateService = new AppUpdateService();
            var updateResult = await updateService.CheckForUpdateAsync();

            if (!updateResult.Success)
            {
                await DisplayAlert(
                    AppResources.Update,
                    updateResult.ErrorMessage ?? AppResources.UpdateCheckFailed,
                    AppResources.OK);
                return;
            }

            if (!updateResult.HasUpdate)
            {
                await DisplayAlert(
                    AppResources.Update,
                    $"{AppResources.NoNewVersion}\n\n{AppResources.CurrentVersion}: {updateResult.CurrentVersion}",
                    AppResources.OK);
                return;
            }

            var download = await DisplayAlert(
                AppResources.NewVersionAvailable,
                $"{AppResources.CurrentVersion}: {updateResult.CurrentVersion}\n" +
                $"{AppResources.NewVersion}: {updateResult.LatestVersion}\n\n" +
                $"{updateResult.Notes}\n\n" +
                AppResources.DownloadNewVersionQuestion,
                AppResources.Download,
                AppResources.Cancel);

            if (!download)
                return;

            // The download address is checked only after the user agrees to download.
            if (string.IsNullOrWhiteSpace(updateResult.DownloadUrl))
            {
                await DisplayAlert(
                    AppResources.Update,
                    AppResources.DownloadAddressMissing,
                    AppResources.OK);
                return;
            }

            var downloadResult = await updateService.DownloadUpdateZipAsync(updateResult);

            if (!downloadResult.Success)
            {
                await DisplayAlert(
                    AppResources.Update,
                    downloadResult.ErrorMessage ?? AppResources.UpdateDownloadFailed,
                    AppResources.OK);
                return;
            }

            // The accept button opens the download folder, while OK simply closes the dialog.
            var openFolder = await DisplayAlert(
                AppResources.Update,
                $"{AppResources.UpdateDownloadedSuccessfully}\n\n" +
                $"{AppResources.File}:\n{downloadResult.LocalFilePath}\n\n" +
                AppResources.OpenFolderQuestion,
                AppResources.OpenFolder,
                AppResources.OK);

            if (openFolder)
            {
                await OpenFolderAsync(downloadResult.FolderPath);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert(
                AppResources.Error,
                AppResources.UpdateCheckError + " " + ex.Message,
                AppResources.OK);
        }
    }

    /// <summary>
    /// With UseShellExecute the folder path is handed to the operating system's default handler,
    /// such as the file explorer. A blank or missing path returns silently without an alert.
    /// </summary>
    private async Task OpenFolderAsync(string folderPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return;

            if (!Directory.Exists(folderPath))
                return;

            var startInfo = new ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            };

            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            await DisplayAlert(
                AppResources.Update,
                AppResources.FolderOpenFailed + " " + ex.Message,
                AppResources.OK);
        }
    }
}
