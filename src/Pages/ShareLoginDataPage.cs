/*
 * Builds a localized plain-text block from a company id, username and password, shows it in an
 * editor, and lets the user copy it to the clipboard, pass it to the platform share sheet, or
 * close the modal page. The text is assembled once in the constructor and kept in a field, so copy
 * and share send that text regardless of any later change to the editor's contents. Each handler
 * logs any exception and shows its message in an alert.
 */
using System;
using System.Text.Json;
using Fennorio.Resources.Strings;
using Fennorio.Services;

namespace Fennorio.Pages;

public partial class ShareLoginDataPage : ContentPage
{
    private readonly string _loginData;

    public ShareLoginDataPage(string companyId, string username, string password)
    {
        InitializeComponent();

        // Each format resource gets its value as argument {0}; a blank line follows the header,
        // and the website line has no trailing newline.
        _loginData =
            AppResources.ShareLoginDataPageLoginDataHeader + Environment.NewLine + Environment.NewLine +
            string.Format(AppResources.ShareLoginDataPageCompanyIdFormat, companyId) + Environment.NewLine +
            string.Format(AppResources.ShareLoginDataPageUsernameFormat, username) + Environment.NewLine +
            string.Format(AppResources.ShareLoginDataPagePasswordFormat, password) + Environment.NewLine +
            string.Format(AppResources.ShareLoginDataPageWebsiteFormat, "https://portal.example");

        EditorLoginData.Text = _loginData;
    }

    /// <summary>
    /// Event handlers must be async void, so the try/catch stops exceptions from escaping the
    /// handler and instead logs them and reports them to the user.
    /// </summary>
    private async void OnCopyClicked(object sender, EventArgs e)
    {
        try
        {
            await Clipboard.Default.SetTextAsync(_loginData);
            await DisplayAlertAsync(AppResources.ShareLoginDataPageCopiedTitle, AppResources.ShareLoginDataPageCopiedMessage, AppResources.CommonOk);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ShareLoginDataPage.OnCopyClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private async void OnShareClicked(object sender, EventArgs e)
    {
        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = AppResources.ShareLoginDataPageShareTitle,
                Text = _loginData
            });
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ShareLoginDataPage.OnShareClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        try
        {
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ShareLoginDataPage.OnCloseClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }
}
