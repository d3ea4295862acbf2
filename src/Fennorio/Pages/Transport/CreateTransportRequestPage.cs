/*
 * A page for creating one or more transport requests with consecutive numbers, and for saving or
 * loading reusable field templates. When shown, it fills the request number field from the
 * database. The templates button either writes the current client, carrier, address and material
 * fields to a JSON file or reads one back into those fields. Template files are kept per company
 * and per user in a "templates" folder under the transport module root. Submitting checks the
 * inputs, stores each request locally, runs the transport push and navigates back.
 */
using System.Globalization;
using System.Text.Json;
using Fennorio.Resources.Strings;
using Fennorio.Services.Attachments;
using Fennorio.Services.Sync;

namespace Fennorio.Pages.Transport;

public partial class CreateTransportRequestPage : ContentPage
{
    public CreateTransportRequestPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs each time the page appears, so the number is fetched again and replaces any value the
    /// user typed before leaving.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            var nextNo = await App.Db.GetNextTransportRequestNumberAsync();
            RequestNoEntry.Text = nextNo.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // On failure the entry keeps its previous text, and the exception message is shown
            // inside the localized text.
            await DisplayAlertAsync(AppResources.CommonError, string.Format(AppResources.CreateTransportRequestNumberLoadFailed, ex.Message), AppResources.CommonOk);
        }
    }

    private async void OnTemplatesClicked(object? sender, EventArgs e)
    {
        var action = await DisplayActionSheetAsync(
            AppResources.TransportTemplates,
            AppResources.Cancel,
            null,
            AppResources.CreateTransportSaveAsTemplate,
            AppResources.CreateTransportLoadTemplate);

        // The choice is matched by its button text; cancelling or dismissing the sheet matches
        // neither branch, so nothing happens.
        if (action == AppResources.CreateTransportSaveAsTemplate)
        {
            await SaveTemplateAsync();
            return;
        }

        if (action == AppResources.CreateTransportLoadTemplate)
        {
            await ShowTemplatesAsync();
        }
    }

    private async Task SaveTemplateAsync()
    {
        var templateName = await DisplayPromptAsync(
            AppResources.CreateTransportSaveAsTemplate,
            AppResources.CreateTransportTemplateNamePrompt,
            AppResources.Save,
            AppResources.Cancel,
            initialValue: "");

        // The prompt gives null on cancel; trimming makes a whitespace-only name count as empty,
        // so nothing is saved.
        templateName = templateName?.Trim();
        if (string.IsNullOrWhiteSpace(templateName))
            return;

        try
        {
            var companyId = await App.Db.GetActiveCompanyIdAsync();
            if (string.IsNullOrWhiteSpace(companyId))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.TransportTemplatesNoActiveCompany, AppResources.CommonOk);
                return;
            }

            var userId = await App.Db.GetSessionUserIdAsync();
            if (string.IsNullOrWhiteSpace(userId))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.TransportTemplatesNoActiveUser, AppResources.CommonOk);
                return;
            }

            var moduleRoot = AttachmentStoragePath.GetModuleRoot(companyId, "transport");
            var templatesDir = Path.Combine(moduleRoot, "templates", userId);
            // Creating the folder is needed before writing the file and does nothing if it already
            // exists.
            Directory.CreateDirectory(templatesDir);

            // Each character that is not allowed in a file name becomes '_', so names that differ
            // only in such characters map to the same file and trigger the overwrite question.
            var safeName = string.Concat(templateName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var filePath = Path.Combine(templatesDir, $"{safeName}.json");

            // Answering No leaves the existing file untouched.
            if (File.Exists(filePath))
            {
                var overwrite = await DisplayAlertAsync(
                    AppResources.TransportTemplatesExistingTemplateTitle,
                    string.Format(AppResources.CreateTransportTemplateOverwriteFormat, templateName),
                    AppResources.Yes,
                    AppResources.No);

                if (!overwrite)
                    return;
            }

            // Only these fields are stored; the dates, quantity, note and request count are not
            // part of a template.
            var template = new TransportRequestTemplate
            {
                Name = templateName,
                Client = ClientEntry.Text?.Trim(),
                CarrierName = CarrierNameEntry.Text?.Trim(),
                LoadingAddress = LoadingAddressEntry.Text?.Trim(),
                UnloadingAddress = UnloadingAddressEntry.Text?.Trim(),
                Material = MaterialEntry.Text?.Trim()
            };

            // Indented output only affects layout. Loading uses default options, which still match
            // these property names because no naming policy is set on either side.
            var json = JsonSerializer.Serialize(template, TemplateJsonOptions);
            await File.WriteAllTextAsync(filePath, json);
            await DisplayAlertAsync(
                AppResources.CreateTransportTemplateSavedTitle,
                string.Format(AppResources.CreateTransportTemplateSavedFormat, templateName),
                AppResources.CommonOk);
        }
        catch (Exception ex)
        {
            // Any database, path or I/O failure ends here and is logged, and the user sees one
            // generic message.
            await App.Log.ErrorAsync(ex, "CreateTransportRequestPage.SaveTemplateAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateTransportTemplateSaveFailed, AppResources.CommonOk);
        }
    }

    private async Task ShowTemplatesAsync()
    {
        try
        {
            var companyId = await App.Db.GetActiveCompanyIdAsync();
            var userId = await App.Db.GetSessionUserIdAsync();
            if (string.IsNullOrWhiteSpace(userId))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.TransportTemplatesNoActiveUser, AppResources.CommonOk);
                return;
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.TransportTemplatesNoActiveCompany, AppResources.CommonOk);
                return;
            }

            var moduleRoot = AttachmentStoragePath.GetModuleRoot(companyId, "transport");
            var templatesDir = Path.Combine(moduleRoot, "templates", userId);
            if (!Directory.Exists(templatesDir))
            {
                await DisplayAlertAsync(AppResources.TransportTemplates, AppResources.TransportTemplatesNoSavedTemplates, AppResources.CommonOk);
                return;
            }

            // All paths share one folder, so sorting by full path orders the list by file name.
            var templateFiles = Directory
                .GetFiles(templatesDir, "*.json")
                .OrderBy(filePath => filePath)
                .ToArray();
            if (templateFiles.Length == 0)
            {
                await DisplayAlertAsync(AppResources.TransportTemplates, AppResources.TransportTemplatesNoSavedTemplates, AppResources.CommonOk);
                return;
            }

            // A name is dropped if it is blank, for example from a file named only ".json". The
            // list can then be shorter than the file array, so the lookup below matches by name,
            // not by position.
            var names = templateFiles
                .Select(Path.GetFileNameWithoutExtension)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToArray();

            var selected = await DisplayActionSheetAsync(
                AppResources.CreateTransportSelectTemplate,
                AppResources.Cancel,
                null,
                names!);
            // The action sheet returns null when dismissed or the cancel text when Cancel is
            // tapped; either one aborts.
            if (string.IsNullOrWhiteSpace(selected) || selected == AppResources.Cancel)
                return;

            // The match ignores case. If two files differ only in case, the first one in sorted
            // order wins.
            var selectedPath = templateFiles.FirstOrDefault(filePath =>
                string.Equals(Path.GetFileNameWithoutExtension(filePath), selected, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateTransportSelectedTemplateNotFound, AppResources.CommonOk);
                return;
            }

            var json = await File.ReadAllTextAsync(selectedPath);
            // Deserialize gives null only for a literal JSON null; malformed JSON throws and is
            // handled by the catch below.
            var template = JsonSerializer.Deserialize<TransportRequestTemplate>(json);
            if (template is null)
            {
                await DisplayAlertAsync(AppResources.CommonError, AppResources.TransportTemplatesReadFailed, AppResources.CommonOk);
                return;
            }

            // Null template values clear the entries. Quantity, note, dates and count keep
            // whatever they held.
            ClientEntry.Text = template.Client;
            CarrierNameEntry.Text = template.CarrierName;
            LoadingAddressEntry.Text = template.LoadingAddress;
            UnloadingAddressEntry.Text = template.UnloadingAddress;
            MaterialEntry.Text = template.Material;

            await DisplayAlertAsync(
                AppResources.CreateTransportTemplateLoadedTitle,
                string.Format(AppResources.CreateTransportTemplateLoadedMessage, selected),
                AppResources.CommonOk);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateTransportRequestPage.ShowTemplatesAsync failed.");
            await DisplayAlertAsync(AppResources.CommonError, AppResources.TransportTemplatesLoadFailed, AppResources.CommonOk);
        }
    }

    /// <summary>
    /// ".." pops back to the previous page without saving anything.
    /// </summary>
    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Text that is not a number counts as 1, and the result is kept between 1 and 20. "5" becomes
    /// 4, while "1" or "abc" stays at 1.
    /// </summary>
    private void OnDecreaseRequestCountClicked(object? sender, EventArgs e)
    {
        var current = 1;
        if (int.TryParse(RequestCountEntry.Text?.Trim(), out var parsedCurrent))
            current = parsedCurrent;

        current = Math.Clamp(current - 1, 1, 20);
        RequestCountEntry.Text = current.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same clamp as decrease: "abc" becomes 2, "20" stays 20, and an out-of-range "50" drops to
    /// 20.
    /// </summary>
    private void OnIncreaseRequestCountClicked(object? sender, EventArgs e)
    {
        var current = 1;
        if (int.TryParse(RequestCountEntry.Text?.Trim(), out var parsedCurrent))
            current = parsedCurrent;

        current = Math.Clamp(current + 1, 1, 20);
        RequestCountEntry.Text = current.ToString(CultureInfo.InvariantCulture);
    }

    private async void OnSubmitClicked(object? sender, EventArgs e)
    {
        var client = ClientEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(client))
        {
            await DisplayAlertAsync(AppResources.CreateTransportRequestClientMissingTitle, AppResources.CreateTransportRequestClientMissingMessage, AppResources.CommonOk);
            return;
        }

        // Quantity is optional and stays null when the field is empty. It is parsed in the current
        // culture, so in a culture with a comma decimal mark "1,5" means 1.5.
        decimal? quantityKg = null;
        if (!string.IsNullOrWhiteSpace(QuantityEntry.Text))
        {
            if (!decimal.TryParse(QuantityEntry.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var parsedQty))
            {
                await DisplayAlertAsync(AppResources.CreateTransportRequestInvalidQuantityTitle, AppResources.CreateTransportRequestInvalidQuantityMessage, AppResources.CommonOk);
                return;
            }

            quantityKg = parsedQty;
        }

        // Typed counts are checked here because the entry can be edited directly, not only through
        // the clamped buttons.
        if (!int.TryParse(RequestCountEntry.Text?.Trim(), out var requestCount))
        {
            await DisplayAlertAsync(AppResources.CreateTransportRequestInvalidCountTitle, AppResources.CreateTransportRequestInvalidCountMessage, AppResources.CommonOk);
            return;
        }

        if (requestCount < 1 || requestCount > 20)
        {
            await DisplayAlertAsync(AppResources.CreateTransportRequestInvalidCountTitle, AppResources.CreateTransportRequestCountRangeMessage, AppResources.CommonOk);
            return;
        }

        // The first number must be an invariant-culture integer. It is the number loaded on
        // appearing, or whatever the user changed it to.
        if (!int.TryParse(RequestNoEntry.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var firstRequestNumber))
        {
            await DisplayAlertAsync(AppResources.CreateTransportRequestInvalidNumberTitle, AppResources.CreateTransportRequestInvalidNumberMessage, AppResources.CommonOk);
            return;
        }

        // Disabling the button stops a second tap from starting another batch while the loop runs;
        // finally turns it back on whatever the outcome.
        SubmitButton.IsEnabled = false;
        try
        {
            // Numbers are consecutive: a first number of 105 with a count of 3 creates 105, 106
            // and 107, all with the same field values. If one creation throws, the earlier ones
            // are not undone here, and the push and navigation are skipped.
            for (var i = 0; i < requestCount; i++)
            {
                var requestNumber = firstRequestNumber + i;
                await App.Db.CreateTransportRequestLocalAsync(
                    requestNumber.ToString(CultureInfo.InvariantCulture),
                    client,
                    CarrierNameEntry.Text?.Trim(),
                    LoadingAddressEntry.Text?.Trim(),
                    LoadingDatePicker.Date,
                    RequiredByDatePicker.Date,
                    UnloadingAddressEntry.Text?.Trim(),
                    MaterialEntry.Text?.Trim(),
                    quantityKg,
                    NoteEditor.Text?.Trim());
            }

            // The push runs once after all local inserts. If it fails, the error alert appears
            // even though the requests were already stored locally.
            await SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateTransportRequestPage.OnSubmitClicked failed.");
            await DisplayAlertAsync(AppResources.CommonError, AppResources.CreateTransportSubmitFailed, AppResources.CommonOk);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The shape written to and read from template files; JSON property names are these property
    /// names as written.
    /// </summary>
    private sealed class TransportRequestTemplate
    {
        public string? Name { get; set; }
        public string? Client { get; set; }
        public string? CarrierName { get; set; }
        public string? LoadingAddress { get; set; }
        public string? UnloadingAddress { get; set; }
        public string? Material { get; set; }
    }

    /// <summary>
    /// One shared options instance is reused for every template save.
    /// </summary>
    private static readonly JsonSerializerOptions TemplateJsonOptions = new()
    {
        WriteIndented = true
    };
}
