/*
 * Runs the login screen, which lets a user sign in, go to company creation, or, in development,
 * reset to production. Each time the page appears it reads environment.json to decide whether the
 * development-only reset button shows. It checks whether any local users exist to choose between
 * the login and create panels, and prefills the company ID from the newest stored session. Login
 * resolves a company ID, calls the API, stores the token on the client and the session in the
 * local database, runs one sync pass, and only then replaces the window's root page with the
 * shell. Handlers catch and log their own exceptions so failures end in an alert.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Fennorio.Pages;

public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every appearance, so button visibility, panel choice and the company ID prefill are
    /// recomputed each time the page is shown again.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        var environmentPath = Path.Combine(FileSystem.AppDataDirectory, "environment.json");
        // Hidden first, so a missing file, a missing "environment" property or a parse error all
        // leave it hidden; only "development" ignoring case shows it, e.g. "Development" shows it
        // and "dev" does not.
        ButtonReturnToProduction.IsVisible = false;

        try
        {
            if (File.Exists(environmentPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(environmentPath));
                if (document.RootElement.TryGetProperty("environment", out var environmentText))
                {
                    ButtonReturnToProduction.IsVisible = string.Equals(
                        environmentText.GetString(),
                        "development",
                        StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and not rethrown, so the user check and prefill below still run.
            await App.Log.ErrorAsync(ex, "LoginPage: failed to read environment.json.");
        }

        // With zero local users only the create panel shows; with at least one only the login
        // panel shows.
        var hasUsers = await App.Db.HasAnyUsersAsync();

        LoginPanel.IsVisible = hasUsers;
        CreateUserPanel.IsVisible = !hasUsers;

        // Prefill Company ID from the most recent session (any user).
        try
        {
            using var conn = App.Db.OpenConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            // Same query as the fallback in OnLoginClicked, so keep the two in step; rows whose
            // company_id is null or only spaces are skipped, and the most recently updated row
            // wins.
            cmd.CommandText = @"
                    SELECT company_id
                    FROM session
                    WHERE company_id IS NOT NULL
                      AND TRIM(company_id) <> ''
                    ORDER BY updated_at_utc DESC
                    LIMIT 1;
                ";

            var cidObj = await cmd.ExecuteScalarAsync();
            var lastCompanyId = cidObj == null || cidObj == DBNull.Value ? null : cidObj.ToString();

            // Existing text is kept when no usable company ID is found.
            if (!string.IsNullOrWhiteSpace(lastCompanyId))
                EntryCompanyId.Text = lastCompanyId;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "LoginPage.OnAppearing company_id load failed.");
        }
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        // Company ID and username are trimmed but the password is not, so surrounding spaces in a
        // password are sent as typed.
        var enteredCompanyId = (EntryCompanyId.Text ?? string.Empty).Trim();
        var username = (EntryUsername.Text ?? string.Empty).Trim();
        var password = EntryPassword.Text ?? string.Empty;

        // Checked before any database or network work; company ID is not required here because it
        // may come from a stored session.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.CommonError,
                Fennorio.Resources.Strings.AppResources.LoginCredentialsRequiredError,
                Fennorio.Resources.Strings.AppResources.CommonOk);

            return;
        }

        try
        {
            var ct = CancellationToken.None;

            // Prefer Company ID typed in the login form (authoritative for multi-tenant login).
            // If empty, fall back to the last known active session Company ID.
            string? companyId = null;

            if (!string.IsNullOrWhiteSpace(enteredCompanyId))
            {
                companyId = enteredCompanyId;
            }
            else
            {
                using var conn = App.Db.OpenConnection();
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT company_id
                        FROM session
                        WHERE company_id IS NOT NULL
                          AND TRIM(company_id) <> ''
                        ORDER BY updated_at_utc DESC
                        LIMIT 1;
                    ";

                var cidObj = await cmd.ExecuteScalarAsync();
                // No matching row gives null, which leads to the missing company ID alert below.
                companyId = cidObj == null || cidObj == DBNull.Value ? null : cidObj.ToString();
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.CommonError,
                    Fennorio.Resources.Strings.AppResources.LoginMissingCompanyIdError,
                    Fennorio.Resources.Strings.AppResources.CommonOk);

                return;
            }

            var loginResponse = await App.Api.LoginAsync(new Services.ApiClient.LoginRequest
            {
                CompanyId = companyId.Trim(),
                Username = username,
                Password = password
            }, ct);

            // Only Token and UserId are checked; the other response fields are passed to the
            // session store as received.
            if (loginResponse == null ||
                string.IsNullOrWhiteSpace(loginResponse.Token) ||
                string.IsNullOrWhiteSpace(loginResponse.UserId))
            {
                await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.CommonError,
                    Fennorio.Resources.Strings.AppResources.LoginInvalidTokenError,
                    Fennorio.Resources.Strings.AppResources.CommonOk);

                return;
            }

            // Set before the session is saved and before the sync, so the sync's API calls carry
            // this token.
            App.Api.SetBearerToken(loginResponse.Token);

            await App.Db.SetActiveSessionFromApiAsync(
                loginResponse.CompanyId,
                loginResponse.UserId,
                loginResponse.Token,
                loginResponse.RefreshToken,
                loginResponse.ExpiresAtUtc,
                loginResponse.Username,
                loginResponse.Role,
                loginResponse.DisplayName);

            try
            {
                // If the sync throws, the token and session are already stored, but the user stays
                // on the login page after the alert.
                await Services.Sync.SyncBootstrapper.RunOnceAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper failed after login.");

                await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.CommonError,
                    Fennorio.Resources.Strings.AppResources.LoginInitialSyncFailedError,
                    Fennorio.Resources.Strings.AppResources.CommonOk);

                return;
            }

            if (Window != null)
            {
                // Replacing the root page drops this login page from the window.
                Window.Page = new AppShell();
            }
            else
            {
                await DisplayAlertAsync(
                    Fennorio.Resources.Strings.AppResources.CommonError,
                    Fennorio.Resources.Strings.AppResources.LoginNoActiveWindowError,
                    Fennorio.Resources.Strings.AppResources.CommonOk);
            }
        }
        catch (Exception ex)
        {
            // Catches failures from the database lookup, the login call and session storage, and
            // shows the raw exception message to the user.
            await App.Log.ErrorAsync(ex, "LoginPage.OnLoginClicked failed.");

            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.CommonError,
                ex.Message,
                Fennorio.Resources.Strings.AppResources.CommonOk);
        }
    }

    private async void OnCreateCompanyClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new CreateCompanyPage());
    }

    private void OnShowLoginClicked(object sender, EventArgs e)
    {
        // The two panel handlers keep exactly one of the login and create panels visible.
        CreateUserPanel.IsVisible = false;
        LoginPanel.IsVisible = true;
    }

    private void OnCancelLoginClicked(object sender, EventArgs e)
    {
        LoginPanel.IsVisible = false;
        CreateUserPanel.IsVisible = true;
    }

    private async void OnReturnToProductionClicked(object sender, EventArgs e)
    {
        // Development maintenance feature.
        // Deliberate destructive test function:
        // - manually selected in LoginPage
        // - confirmation required
        // - environment switch
        // - local tenant/session data deleted
        // - manual application restart required
        var confirmed = await DisplayAlertAsync(
            "Return to Production",
            "All local data will be deleted. The application will switch to Production. You must completely close and restart Synaps.",
            "Continue",
            "Cancel");

        if (!confirmed)
            return;

        // Disabled so a second tap cannot start the reset again while the awaits below run; it is
        // re-enabled only on failure.
        ButtonReturnToProduction.IsEnabled = false;

        try
        {
            var environmentPath = Path.Combine(FileSystem.AppDataDirectory, "environment.json");

            // Clear JWT
            App.Api.SetBearerToken(null);

            // Delete attachments (Development only)
            var attachmentsRoot = Services.Attachments.AttachmentStoragePath.GetAttachmentsRoot();
            // Attachment files are removed before the database is reset, so no attachment rows
            // remain that point at deleted files.
            if (Directory.Exists(attachmentsRoot))
                Directory.Delete(attachmentsRoot, recursive: true);

            // Reset is followed by InitializeAsync so a usable empty database exists again before
            // any later query.
            await App.Db.ResetLocalDatabaseAsync();
            await App.Db.InitializeAsync();

            // Switch environment
            var payload = new
            {
                environment = "production",
                apiBaseUrl = "https://api.example"
            };

            var environmentJson = JsonSerializer.Serialize(
                payload,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            // Overwrites the whole file; on the next OnAppearing the value "production" keeps the
            // reset button hidden, though the message below says a restart is still needed to use
            // it.
            File.WriteAllText(environmentPath, environmentJson);

            // Logs are cleared after the switch so the info entry below starts the new log.
            await App.Log.ResetLogsAsync();
            await App.Log.InfoAsync("LoginPage: environment changed to production. Manual application restart required.");

            await DisplayAlertAsync(
                "Return to Production",
                "Production environment selected.\n\nCompletely close Synaps and start it again to activate Production.",
                "OK");

            // Show a fresh login page
            if (Window != null)
            {
                // A fresh LoginPage in a NavigationPage becomes the root, and its OnAppearing
                // re-reads the environment file and finds no users in the reset database.
                Window.Page = new NavigationPage(new LoginPage());
            }
        }
        catch (Exception ex)
        {
            // Re-enabled so the user can retry; steps that already ran, such as deleting
            // attachments or resetting the database, are not undone.
            ButtonReturnToProduction.IsEnabled = true;

            await App.Log.ErrorAsync(ex, "LoginPage: return to Production failed.");

            await DisplayAlertAsync(
                "Error",
                "Failed to switch to Production.\n\n" + ex.Message,
                "OK");
        }
    }
}
