/*
 * A modal page that asks for a password twice and passes the outcome to its caller through a task
 * rather than a return value. The caller awaits Completion, which finishes with the trimmed
 * password after a valid save, or with null on cancel or when the page disappears some other way.
 */
using System;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages;

public partial class SetPasswordPage : ContentPage
{
    /// <summary>
    /// Completes at most once, and every path uses TrySetResult, so a later attempt to complete it
    /// is ignored instead of throwing.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs = new();

    /// <summary>Trattiene il risultato fino alla chiusura della pagina.</summary>
    public Task<string?> Completion => _tcs.Task;

    public SetPasswordPage(string username)
    {
        InitializeComponent();
        LabelTitle.Text = string.Format(AppResources.SetPasswordPageForUserFormat, username);

        ButtonCancel.Clicked += OnCancelClicked;
        ButtonSave.Clicked += OnSaveClicked;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers closing without either button, so a waiting caller still gets null; after a save
        // or cancel, this call changes nothing.
        _tcs.TrySetResult(null);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        try
        {
            // The result is set before popping, so it is already fixed if PopModalAsync throws.
            _tcs.TrySetResult(null);
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SetPasswordPage.OnCancelClicked failed.");
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            // Both fields are trimmed, so "abc " and "abc" count as matching and the caller
            // receives "abc".
            var password = EntryPassword.Text?.Trim() ?? "";
            var confirm = EntryConfirm.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(confirm))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.SetPasswordPageBothFieldsRequired, AppResources.CommonOk);
                return;
            }

            // An ordinal comparison makes the match case-sensitive, so "Abc" and "abc" are
            // rejected.
            if (!string.Equals(password, confirm, StringComparison.Ordinal))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.SetPasswordPagePasswordsDoNotMatch, AppResources.CommonOk);
                return;
            }

            _tcs.TrySetResult(password);
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SetPasswordPage.OnSaveClicked failed.");
            // The exception message is shown to the user and the page stays open.
            await DisplayAlertAsync(AppResources.CommonError, ex.Message, AppResources.CommonOk);
        }
    }
}
