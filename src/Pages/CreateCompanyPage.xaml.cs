/*
 * Runs a two-step company sign-up screen. The register handler checks the form and the selected
 * modules, asks the API to start a registration, and keeps the returned request id in a field. The
 * confirm handler sends that id with the typed verification code. On success it puts the returned
 * token on the shared API client, stores the session locally, runs one sync pass and replaces the
 * window's root page with the app shell. Confirm only proceeds after a successful register,
 * because it checks the stored id first.
 */
using System;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using static Fennorio.Services.ApiClient;
using Fennorio.Services.Sync;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class CreateCompanyPage : ContentPage
{
    /// <summary>
    /// Stays null until a start call succeeds, and a later successful register overwrites it. The
    /// confirm handler reads it to tie the code to the request.
    /// </summary>
    private string? _registrationRequestId;

    public CreateCompanyPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Lets a tap anywhere on a module row toggle its checkbox. A null or unknown parameter matches
    /// no case, so nothing changes.
    /// </summary>
    private void OnModuleRowTapped(object sender, TappedEventArgs e)
    {
        var moduleCode = e.Parameter?.ToString();
        switch (moduleCode)
        {
            case "emergencies":
                CheckEmergencies.IsChecked = !CheckEmergencies.IsChecked;
                break;
            case "transport":
                CheckTransport.IsChecked = !CheckTransport.IsChecked;
                break;
            case "administration":
                CheckAdministration.IsChecked = !CheckAdministration.IsChecked;
                break;
        }
    }

    private async void OnRegisterClicked(object? sender, EventArgs e)
    {
        var code = (EntryCompanyCode.Text ?? "").Trim();
        var name = (EntryCompanyName.Text ?? "").Trim();
        var adminUsername = (EntryAdminUsername.Text ?? "").Trim();
        var adminDisplayName = (EntryAdminDisplayName.Text ?? "").Trim();
        var adminEmail = (EntryAdminEmail.Text ?? "").Trim();
        // The password is not trimmed, so surrounding spaces stay part of it, but a password made
        // only of whitespace still fails the check below.
        var adminPassword = EntryAdminPassword.Text ?? "";

        // The display name is optional here, so it may be sent as an empty string.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name) ||
            string.IsNullOrWhiteSpace(adminUsername) || string.IsNullOrWhiteSpace(adminEmail) || string.IsNullOrWhiteSpace(adminPassword))
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateCompanyRequiredFieldsError, AppResources.CommonOk);
            return;
        }
        // Rejects a badly formed email locally, before any network call is made.
        if (!new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(adminEmail))
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateCompanyInvalidEmailError, AppResources.CommonOk);
            return;
        }

        // Codes are added in checkbox order, whatever order they were tapped in.
        var moduleCodes = new List<string>();
        if (CheckEmergencies.IsChecked) moduleCodes.Add("emergencies");
        if (CheckTransport.IsChecked) moduleCodes.Add("transport");
        if (CheckAdministration.IsChecked) moduleCodes.Add("administration");
        if (moduleCodes.Count == 0)
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateCompanySelectModuleError, AppResources.CommonOk);
            return;
        }

        try
        {
            BtnRegister.IsEnabled = false;
            Busy.IsVisible = true;
            Busy.IsRunning = true;

            var response = await App.Api.StartCompanyRegistrationAsync(new StartCompanyRegistrationRequest
            {
                Code = code,
                Name = name,
                AdminUsername = adminUsername,
                AdminPassword = adminPassword,
                AdminDisplayName = adminDisplayName,
                AdminEmail = adminEmail,
                SelectedModuleCodes = moduleCodes
            });

            _registrationRequestId = response.RegistrationRequestId;
            // The verification entry appears only after the request id has been stored.
            VerificationSection.IsVisible = true;

            await DisplayAlertAsync(AppResources.CommonSuccess, response.Message, AppResources.CommonOk);
        }
        catch (Exception ex)
        {
            // The exception text is shown as is. A failed retry leaves the section and any earlier
            // request id unchanged.
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
            await App.Log.ErrorAsync(ex, "CreateCompanyPage.OnRegisterClicked failed.");
        }
        finally
        {
            Busy.IsRunning = false;
            Busy.IsVisible = false;
            BtnRegister.IsEnabled = true;
        }
    }

    private async void OnConfirmCodeClicked(object? sender, EventArgs e)
    {
        var verificationCode = (EntryVerificationCode.Text ?? "").Trim();
        // The display name is read again from the form, so edits made after registering reach the
        // local session but were never sent to the server.
        var adminDisplayName = (EntryAdminDisplayName.Text ?? "").Trim();

        if (string.IsNullOrWhiteSpace(_registrationRequestId))
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateCompanyMissingRegistrationRequestError, AppResources.CommonOk);
            return;
        }
        if (string.IsNullOrWhiteSpace(verificationCode))
        {
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateCompanyVerificationCodeRequiredError, AppResources.CommonOk);
            return;
        }

        try
        {
            BtnConfirmCode.IsEnabled = false;
            Busy.IsVisible = true;
            Busy.IsRunning = true;

            var response = await App.Api.ConfirmCompanyRegistrationAsync(new ConfirmCompanyRegistrationRequest
            {
                RegistrationRequestId = _registrationRequestId,
                VerificationCode = verificationCode
            });

            // Installed on the shared client before storing and syncing, so later calls through
            // App.Api carry this token.
            App.Api.SetBearerToken(response.Token);

            await App.Db.SetActiveSessionFromApiAsync(
                response.CompanyId,
                response.UserId,
                response.Token,
                response.RefreshToken,
                response.ExpiresAtUtc,
                response.Username,
                response.Role,
                adminDisplayName);

            await SyncBootstrapper.RunOnceAsync();

            // Without a window, the session is already stored and synced, but the app shell is
            // never shown.
            if (Window is not null)
                Window.Page = new AppShell();
            else
                await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateCompanyNoActiveWindowError, AppResources.CommonOk);
        }
        catch (Exception ex)
        {
            // Any failure after the token was set still leaves that token on the client.
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
            await App.Log.ErrorAsync(ex, "CreateCompanyPage.OnConfirmCodeClicked failed.");
        }
        finally
        {
            Busy.IsRunning = false;
            Busy.IsVisible = false;
            BtnConfirmCode.IsEnabled = true;
        }
    }
}
