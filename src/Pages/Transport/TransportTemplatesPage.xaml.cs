/*
 * Lists the JSON transport templates saved for the active company and signed-in user, and lets the
 * user rename or delete one. Every operation works on the same folder: the transport module root
 * for the company plus templates/<userId>, built from the active company and session user IDs, and
 * it stops with a message when either ID is blank. When the page appears, the list is filled from
 * the .json file names in that folder. Tapping a name opens an action sheet that leads to rename
 * or delete, and a successful action reloads the list from disk, so the shown names come from the
 * folder rather than from kept state.
 */
using Microsoft.Maui.Controls;
using Fennorio.Resources.Strings;
using Fennorio.Services.Attachments;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fennorio.Pages.Transport
{
    public partial class TransportTemplatesPage : ContentPage
    {
        public TransportTemplatesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This runs on every appearance, not only the first, so the list is rebuilt from disk
        /// whenever the user returns to the page. LoadTemplatesAsync catches its own exceptions, so
        /// nothing escapes this async void override.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadTemplatesAsync();
        }

        /// <summary>
        /// Ends in one of three states: a message about a missing company or user, a
        /// no-saved-templates message when the folder is absent or has no usable .json files, or
        /// the list of names. Each branch sets both the label and the list's visibility, so only
        /// one of them is shown.
        /// </summary>
        private async System.Threading.Tasks.Task LoadTemplatesAsync()
        {
            try
            {
                var companyId = await App.Db.GetActiveCompanyIdAsync();
                if (string.IsNullOrWhiteSpace(companyId))
                {
                    EmptyStateLabel.Text = AppResources.TransportTemplatesNoActiveCompany;
                    EmptyStateLabel.IsVisible = true;
                    TemplatesCollectionView.IsVisible = false;
                    return;
                }

                var userId = await App.Db.GetSessionUserIdAsync();
                if (string.IsNullOrWhiteSpace(userId))
                {
                    EmptyStateLabel.Text = AppResources.TransportTemplatesNoActiveUser;
                    EmptyStateLabel.IsVisible = true;
                    TemplatesCollectionView.IsVisible = false;
                    return;
                }

                var moduleRoot = AttachmentStoragePath.GetModuleRoot(companyId, "transport");
                var templatesFolder = Path.Combine(moduleRoot, "templates", userId);

                if (!Directory.Exists(templatesFolder))
                {
                    TemplatesCollectionView.ItemsSource = null;
                    TemplatesCollectionView.IsVisible = false;
                    EmptyStateLabel.Text = AppResources.TransportTemplatesNoSavedTemplates;
                    EmptyStateLabel.IsVisible = true;
                    return;
                }

                // Each name is the file name without .json, so it can later be turned back into
                // the same path. A file called only ".json" gives an empty name and is dropped.
                // The default string comparer sorts by culture, so "alpha" comes before "Bravo".
                var templateNames = Directory.GetFiles(templatesFolder, "*.json")
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .OrderBy(name => name)
                    .ToArray();

                if (templateNames.Length == 0)
                {
                    TemplatesCollectionView.ItemsSource = null;
                    TemplatesCollectionView.IsVisible = false;
                    EmptyStateLabel.Text = AppResources.TransportTemplatesNoSavedTemplates;
                    EmptyStateLabel.IsVisible = true;
                    return;
                }

                EmptyStateLabel.IsVisible = false;
                TemplatesCollectionView.ItemsSource = templateNames;
                TemplatesCollectionView.IsVisible = true;
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "TransportTemplatesPage.LoadTemplatesAsync failed.");
                TemplatesCollectionView.ItemsSource = null;
                TemplatesCollectionView.IsVisible = false;
                EmptyStateLabel.Text = AppResources.TransportTemplatesLoadFailed;
                EmptyStateLabel.IsVisible = true;
            }
        }

        private async void OnTemplateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This guard also absorbs the second SelectionChanged event that fires when the
            // selection is cleared just below.
            if (e.CurrentSelection.Count == 0 || e.CurrentSelection[0] is not string templateName)
                return;

            // Clearing the selection lets the same name be tapped again later; a still-selected
            // item would raise no further change.
            TemplatesCollectionView.SelectedItem = null;

            // The sheet returns the text of the tapped button. Cancel or a dismissal matches
            // neither option below, so nothing happens.
            var action = await DisplayActionSheetAsync(
                templateName,
                AppResources.Cancel,
                null,
                AppResources.TransportTemplatesRename,
                AppResources.Delete);

            if (action == AppResources.TransportTemplatesRename)
            {
                await RenameTemplateAsync(templateName);
                return;
            }

            if (action == AppResources.Delete)
            {
                await DeleteTemplateAsync(templateName);
            }
        }

        private async System.Threading.Tasks.Task RenameTemplateAsync(string currentTemplateName)
        {
            var newTemplateName = await DisplayPromptAsync(
                AppResources.TransportTemplatesRenameTitle,
                AppResources.TransportTemplatesEnterNewName,
                AppResources.Save,
                AppResources.Cancel,
                initialValue: currentTemplateName);

            // Trimming turns "  North " into "North". If the prompt is cancelled it returns null,
            // which ?. keeps and the next check rejects.
            newTemplateName = newTemplateName?.Trim();

            if (string.IsNullOrWhiteSpace(newTemplateName))
                return;

            // An unchanged name is a no-op. A change only in letter case, such as "north" to
            // "North", passes this ordinal test.
            if (string.Equals(currentTemplateName, newTemplateName, StringComparison.Ordinal))
                return;

            try
            {
                var companyId = await App.Db.GetActiveCompanyIdAsync();
                if (string.IsNullOrWhiteSpace(companyId))
                {
                    await DisplayAlertAsync(AppResources.CommonError,
                        AppResources.TransportTemplatesNoActiveCompany,
                        AppResources.CommonOk);
                    return;
                }

                var userId = await App.Db.GetSessionUserIdAsync();
                if (string.IsNullOrWhiteSpace(userId))
                {
                    await DisplayAlertAsync(AppResources.CommonError,
                        AppResources.TransportTemplatesNoActiveUser,
                        AppResources.CommonOk);
                    return;
                }

                var moduleRoot = AttachmentStoragePath.GetModuleRoot(companyId, "transport");
                var templatesFolder = Path.Combine(moduleRoot, "templates", userId);
                // The list name is the file name itself, so this path points back to the listed
                // file.
                var currentFilePath = Path.Combine(templatesFolder, $"{currentTemplateName}.json");

                // The file may have been removed since the list was built, so the list is reloaded
                // to drop the stale entry.
                if (!File.Exists(currentFilePath))
                {
                    await DisplayAlertAsync(AppResources.CommonError,
                        AppResources.TransportTemplatesNotFound,
                        AppResources.CommonOk);
                    await LoadTemplatesAsync();
                    return;
                }

                // Each character that is invalid in a file name becomes '_', so "Route A/B" is
                // saved as "Route A_B.json".
                var fileSafeName = string.Concat(newTemplateName.Select(c =>
                    Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

                var newFilePath = Path.Combine(templatesFolder, fileSafeName + ".json");

                // This counts as a conflict only when a different file already holds the target
                // name. A case-only rename compares equal here, so it is not reported as a
                // duplicate.
                if (File.Exists(newFilePath)
                    && !string.Equals(currentFilePath, newFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    await DisplayAlertAsync(AppResources.TransportTemplatesExistingTemplateTitle,
                        string.Format(AppResources.TransportTemplatesAlreadyExistsFormat, newTemplateName),
                        AppResources.CommonOk);
                    return;
                }

                var json = await File.ReadAllTextAsync(currentFilePath);
                // Malformed JSON or a root that is not an object throws and is reported by the
                // catch below. A file whose whole content is the literal null yields null here.
                var node = JsonNode.Parse(json)?.AsObject();
                if (node == null)
                {
                    await DisplayAlertAsync(AppResources.CommonError,
                        AppResources.TransportTemplatesReadFailed,
                        AppResources.CommonOk);
                    return;
                }

                // The Name property gets the text as typed, before invalid characters are
                // replaced, so "Route A/B" is stored inside "Route A_B.json".
                node["Name"] = newTemplateName;

                // When the paths match ignoring case, for example "north" to "North", the file is
                // rewritten in place. Its file name keeps the old casing and only the Name
                // property changes.
                if (string.Equals(currentFilePath, newFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    await File.WriteAllTextAsync(currentFilePath, node.ToJsonString());
                }
                else
                {
                    // The new file is written before the old one is deleted, so a failed write
                    // leaves the original template untouched.
                    await File.WriteAllTextAsync(newFilePath, node.ToJsonString());
                    File.Delete(currentFilePath);
                }

                await LoadTemplatesAsync();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "TransportTemplatesPage.RenameTemplateAsync failed.");
                await DisplayAlertAsync(AppResources.CommonError,
                    AppResources.TransportTemplatesRenameFailed,
                    AppResources.CommonOk);
            }
        }

        private async System.Threading.Tasks.Task DeleteTemplateAsync(string templateName)
        {
            // With both accept and cancel buttons, the alert returns true only when the Delete
            // button is chosen.
            var confirmed = await DisplayAlertAsync(
                AppResources.TransportTemplatesDeleteTitle,
                string.Format(AppResources.TransportTemplatesDeleteConfirmFormat, templateName),
                AppResources.Delete,
                AppResources.Cancel);

            if (!confirmed)
                return;

            try
            {
                var companyId = await App.Db.GetActiveCompanyIdAsync();
                if (string.IsNullOrWhiteSpace(companyId))
                {
                    await DisplayAlertAsync(AppResources.CommonError,
                        AppResources.TransportTemplatesNoActiveCompany,
                        AppResources.CommonOk);
                    return;
                }

                var userId = await App.Db.GetSessionUserIdAsync();
                if (string.IsNullOrWhiteSpace(userId))
                {
                    await DisplayAlertAsync(AppResources.CommonError,
                        AppResources.TransportTemplatesNoActiveUser,
                        AppResources.CommonOk);
                    return;
                }

                var moduleRoot = AttachmentStoragePath.GetModuleRoot(companyId, "transport");
                var templatesFolder = Path.Combine(moduleRoot, "templates", userId);
                // The path is built from the listed name, which is the file name without its
                // extension.
                var filePath = Path.Combine(templatesFolder, $"{templateName}.json");

                if (!File.Exists(filePath))
                {
                    await DisplayAlertAsync(AppResources.CommonError,
                        AppResources.TransportTemplatesNotFound,
                        AppResources.CommonOk);
                    // The template vanished after listing, so the refresh removes it from view.
                    await LoadTemplatesAsync();
                    return;
                }

                File.Delete(filePath);
                await LoadTemplatesAsync();
            }
            catch (Exception ex)
            {
                // No reload happens here, so the list stays as it was, and the file may still
                // exist if deletion threw.
                await App.Log.ErrorAsync(ex, "TransportTemplatesPage.DeleteTemplateAsync failed.");
                await DisplayAlertAsync(AppResources.CommonError,
                    AppResources.TransportTemplatesDeleteFailed,
                    AppResources.CommonOk);
            }
        }
    }
}
