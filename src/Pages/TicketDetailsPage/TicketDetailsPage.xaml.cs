/*
 * Shows one ticket's header and a timeline that merges activity and note items with attachment
 * items, all read from the local database. The page also lets the user take or close the ticket,
 * post a comment and attach a photo. Each user action writes locally first and reloads the view,
 * then runs a sync, pulls this ticket's server data into the database and stores the server's
 * conversation version. RefreshPageAsync only fills the database from the server, and
 * LoadPageAsync only copies the database into the UI, so callers run both in turn. The state they
 * share is the bound item collection, the near-bottom flag fed by scroll events, a one-slot gate
 * that lets only one refresh run at a time, and a background loop that starts in OnAppearing and
 * is cancelled in OnDisappearing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using Fennorio.Models;
using Fennorio.Services;
using Fennorio.Services.Attachments;
using Fennorio.Services.Sync;

namespace Fennorio.Pages;

[QueryProperty(nameof(TicketId), "ticketId")]
public partial class TicketDetailsPage : ContentPage
{
    private string _ticketId;
    /// <summary>
    /// Rows shown in the timeline. After the first fill, ReplaceTimelineItemsAsync only replaces
    /// rows in place or appends to the end, so rows already shown keep their position.
    /// </summary>
    private readonly ObservableCollection<TicketTimelineItem> _timelineItems = new();
    private double _lastPageHeight;
    /// <summary>
    /// One-slot gate. RefreshPageAsync tries it with a zero timeout, so a refresh that overlaps a
    /// running one (a periodic tick and a button handler) is skipped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// OnAppearing creates a new source and loop only when no loop task exists or the last one has
    /// completed. OnDisappearing cancels the source, disposes it and sets both fields to null.
    /// </summary>
    private CancellationTokenSource _periodicRefreshCts;
    private Task _periodicRefreshTask;
    /// <summary>
    /// Set by TimelineCollection_Scrolled and forced to true after the user's own comment or
    /// attachment. It starts as true, so the first refresh that appends items also scrolls.
    /// </summary>
    private bool _isNearBottom = true;
    /// <summary>
    /// Holds the collection count after each ReplaceTimelineItemsAsync pass, whichever branch
    /// returns.
    /// </summary>
    private int _lastKnownTimelineCount = 0;

    /// <summary>
    /// Returns the user_id from the most recently updated session row that is not deleted, or null
    /// when no row matches. Callers treat null or blank as "no active user".
    /// </summary>
    private async Task<string> GetActiveUserIdAsync()
    {
        await using var conn = App.Db.OpenConnection();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                                SELECT user_id
                                FROM session
                                WHERE deleted_at_utc IS NULL
                                ORDER BY updated_at_utc DESC
                                LIMIT 1;";

        return (await cmd.ExecuteScalarAsync())?.ToString();
    }

    /// <summary>
    /// Assigns the ticket to the active user, stores a TicketTaken activity, then reloads, syncs,
    /// pulls server data and saves the conversation marker. Every failure outside the inner sync
    /// try is logged and shown as a single generic alert.
    /// </summary>
    private async void OnTakeTicketClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(this.TicketId))
            return;

        try
        {
            string activeUserId = await this.GetActiveUserIdAsync().ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(activeUserId))
            {
                // After ConfigureAwait(false) the code may no longer run on the UI thread, so each
                // alert is sent back through MainThread.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await this.DisplayAlertAsync("Грешка", "Няма активен потребител.", "OK");
                }).ConfigureAwait(false);
                return;
            }

            TicketDetailHeaderRow currentHeader = await App.Db.GetTicketDetailHeaderAsync(this.TicketId).ConfigureAwait(false);

            // Stops a second tap from writing a duplicate activity. When the ticket is already
            // Assigned to this same user (ids compared ignoring case), nothing happens.
            if (currentHeader != null &&
                currentHeader.Status == (int)TicketStatusLocal.Assigned &&
                !string.IsNullOrWhiteSpace(currentHeader.AssignedToUserId) &&
                string.Equals(currentHeader.AssignedToUserId, activeUserId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A false result means the local row was not changed. In that case no activity is
            // written and no sync runs.
            bool localUpdateRecorded = await App.Db.UpdateTicketHeaderLocalAndEnqueueAsync(
                ticketId: this.TicketId,
                assignedToUserId: activeUserId,
                status: (int)TicketStatusLocal.Assigned).ConfigureAwait(false);

            if (!localUpdateRecorded)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await this.DisplayAlertAsync("Грешка", "Тикетът не беше обновен локално.", "OK");
                }).ConfigureAwait(false);
                return;
            }

            // The header is read again after the update to get the assignee's display name. When
            // no name resolves, the message uses the raw user id.
            TicketDetailHeaderRow updatedHeader = await App.Db.GetTicketDetailHeaderAsync(this.TicketId).ConfigureAwait(false);
            string assignedToUserName = updatedHeader?.AssignedToUserName;

            if (string.IsNullOrWhiteSpace(assignedToUserName))
            {
                assignedToUserName = activeUserId;
            }

            await App.Db.AddTicketActivityLocalAsync(
                ticketId: this.TicketId,
                activityType: (int)TicketActivityTypeLocal.TicketTaken,
                message: "Поето от " + assignedToUserName,
                userId: activeUserId).ConfigureAwait(false);

            // The local change is shown before the network sync, which can be slow or fail.
            await this.LoadPageAsync().ConfigureAwait(false);

            // A sync failure is only logged. The change has already been written locally, so the
            // handler still goes on to refresh.
            try
            {
                await SyncBootstrapper.RunTicketRelatedSyncAsync().ConfigureAwait(false);
            }
            catch (Exception syncEx)
            {
                await App.Log.ErrorAsync(syncEx, "Auto sync after take ticket failed.").ConfigureAwait(false);
            }

            // This pulls the server's header, notes and activity into the database. Saving the
            // marker afterwards keeps OnAppearing from treating this user's own change as a newer
            // conversation version.
            await this.RefreshPageAsync().ConfigureAwait(false);
            await this.SaveCurrentConversationMarkerAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "OnTakeTicketClicked failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await this.DisplayAlertAsync("Грешка", "Тикетът не можа да бъде поет.", "OK");
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Closing skips the confirmation entirely when the ticket is already Closed. On success it
    /// clears the assignee, sets the status to Closed, and logs a TicketClosed activity under
    /// whatever active user id is read.
    /// </summary>
    private async void OnCloseTicketClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(this.TicketId))
            return;

        try
        {
            TicketDetailHeaderRow currentHeader = await App.Db.GetTicketDetailHeaderAsync(this.TicketId).ConfigureAwait(false);

            if (currentHeader != null &&
                currentHeader.Status == (int)TicketStatusLocal.Closed)
            {
                return;
            }

            // The result is true only when the user picks the accept button ("Да").
            bool confirmed = await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                return await this.DisplayAlertAsync(
                    "Потвърждение",
                    "Сигурни ли сте, че искате да затворите този тикет?",
                    "Да",
                    "Отказ");
            }).ConfigureAwait(false);

            if (!confirmed)
                return;

            // The assignee is passed as null together with the Closed status.
            bool localUpdateRecorded = await App.Db.UpdateTicketHeaderLocalAndEnqueueAsync(
                ticketId: this.TicketId,
                assignedToUserId: null,
                status: (int)TicketStatusLocal.Closed).ConfigureAwait(false);

            if (!localUpdateRecorded)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await this.DisplayAlertAsync("Грешка", "Тикетът не беше обновен локално.", "OK");
                }).ConfigureAwait(false);
                return;
            }

            string activeUserId = await this.GetActiveUserIdAsync().ConfigureAwait(false);

            await App.Db.AddTicketActivityLocalAsync(
                ticketId: this.TicketId,
                activityType: (int)TicketActivityTypeLocal.TicketClosed,
                message: "Статусът е сменен на Closed",
                userId: activeUserId).ConfigureAwait(false);

            await this.LoadPageAsync().ConfigureAwait(false);

            try
            {
                await SyncBootstrapper.RunTicketRelatedSyncAsync().ConfigureAwait(false);
            }
            catch (Exception syncEx)
            {
                await App.Log.ErrorAsync(syncEx, "Auto sync after close ticket failed.").ConfigureAwait(false);
            }

            await this.RefreshPageAsync().ConfigureAwait(false);
            await this.SaveCurrentConversationMarkerAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "OnCloseTicketClicked failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await this.DisplayAlertAsync("Грешка", "Тикетът не можа да бъде затворен.", "OK");
            });
        }
    }

    /// <summary>
    /// Saves a note and appends the returned item straight to the collection, without reloading the
    /// timeline.
    /// </summary>
    private async void OnSendCommentClicked(object sender, EventArgs e)
    {
        string text = this.CommentEditor.Text?.Trim();

        // The text is trimmed first, so blank or whitespace-only input does nothing.
        if (string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            TicketTimelineItem item = await App.Db.AddTicketNoteAsync(this.TicketId, text);

            // The MyCommentSent reason always scrolls. Setting the flag to true also makes the
            // next refresh that appends server items keep the view at the bottom.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                this._timelineItems.Add(item);
                this.CommentEditor.Text = "";
                _isNearBottom = true;
                this.RequestScrollToBottomAsync(ScrollRequestReason.MyCommentSent);
            });

            // Sync and the marker save share one try block. If the sync fails, the marker is not
            // saved and the error is only logged; the note stays visible.
            try
            {
                await SyncBootstrapper.RunNoteRelatedSyncAsync().ConfigureAwait(false);
                await this.SaveCurrentConversationMarkerAsync().ConfigureAwait(false);
            }
            catch (Exception syncEx)
            {
                await App.Log.ErrorAsync(syncEx, "Auto sync after note send failed.").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "AddTicketNoteAsync failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await DisplayAlertAsync("Грешка", "Коментарът не можа да бъде записан.", "OK");
            });
        }
    }

    /// <summary>
    /// Opens a full-screen preview of a timeline image. Items whose file has no local path yet,
    /// such as attachments not yet downloaded, are ignored.
    /// </summary>
    private async void OnImageTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // The tap must carry its timeline item as the command parameter; any other value ends
            // the handler.
            TicketTimelineItem item = e.Parameter as TicketTimelineItem;

            if (item == null)
                return;

            if (string.IsNullOrWhiteSpace(item.ImagePath))
                return;

            INavigation nav = this.Navigation;

            // The preview page is built in code: a black background with the image fitted inside a
            // 12-unit padding.
            ContentPage previewPage = new ContentPage
            {
                Title = "Снимка",
                BackgroundColor = Colors.Black,
                Content = new Grid
                {
                    Padding = 12,
                    Children =
                {
                    new Image
                    {
                        Source = ImageSource.FromFile(item.ImagePath),
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Fill
                    }
                }
                }
            };

            await nav.PushAsync(previewPage);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TicketDetailsPage.OnImageTapped failed.").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adds one photo as an attachment. It compresses the photo, moves the result into attachment
    /// storage, inserts the database row, then reloads, refreshes, scrolls and syncs.
    /// </summary>
    private async void OnAddAttachmentTapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(this.TicketId))
                return;

            FileResult selectedFile = null;

            string action;

            // The camera option is offered only when the device supports capture; otherwise only
            // picking from the gallery is offered.
            if (MediaPicker.Default.IsCaptureSupported)
            {
                action = await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    return await this.DisplayActionSheetAsync(
                        "Добавяне на снимка",
                        "Отказ",
                        null,
                        "Снимай",
                        "Избери снимка");
                });
            }
            else
            {
                action = await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    return await this.DisplayActionSheetAsync(
                        "Добавяне на снимка",
                        "Отказ",
                        null,
                        "Избери снимка");
                });
            }

            // A blank result or the cancel label ends the handler without any change.
            if (string.IsNullOrWhiteSpace(action) || action == "Отказ")
                return;

            if (action == "Снимай")
            {
                selectedFile = await MediaPicker.Default.CapturePhotoAsync();
            }
            else if (action == "Избери снимка")
            {
                // The picker is limited to one photo. An empty list leaves selectedFile null, so
                // the handler returns below.
                List<FileResult> photos = await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions
                {
                    SelectionLimit = 1
                });

                if (photos.Count > 0)
                {
                    selectedFile = photos[0];
                }
            }

            if (selectedFile == null)
                return;
            ImageCompressionService compressionService = new ImageCompressionService();

            string tempFilePath;
            long fileSize;
            string mimeType;

            (tempFilePath, fileSize, mimeType) =
                await compressionService.CompressImageForUploadAsync(selectedFile.FullPath)
                .ConfigureAwait(false);

            // The same new GUID goes into the storage path call and into the database row, so the
            // file and the record share one id.
            string attachmentLocalId = Guid.NewGuid().ToString();

            string companyId =
                await App.Db.GetActiveCompanyIdAsync()
                    .ConfigureAwait(false);

            // Throwing here lands in the outer catch, which logs the error and shows its text to
            // the user.
            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException(
                    "Active company is required for Ticket attachment.");
            }

            string fileName =
                Path.GetFileName(tempFilePath);

            string localPath =
                AttachmentStoragePath.GetFilePath(
                    companyId,
                    "tickets",
                    attachmentLocalId,
                    fileName);

            string folder =
                Path.GetDirectoryName(localPath);

            // CreateDirectory does nothing if the folder already exists.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            File.Move(tempFilePath, localPath);

            // If the database insert fails, the file just moved is deleted so that no file is left
            // without a row, and the original exception is rethrown. A failure during that cleanup
            // is only logged.
            try
            {
                await App.Db.CreateAttachmentLocalAsync(
                    ticketId: this.TicketId,
                    localPath: localPath,
                    fileName: fileName,
                    mimeType: mimeType,
                    fileSize: fileSize,
                    uploadedByUserId: null,
                    attachmentLocalId: attachmentLocalId)
                    .ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                    }
                }
                catch (Exception cleanupEx)
                {
                    await App.Log.ErrorAsync(
                        cleanupEx,
                        "TicketDetailsPage attachment orphan cleanup failed.")
                    .ConfigureAwait(false);
                }

                throw;
            }

            // The local load shows the new attachment. The refresh then pulls server data and
            // downloads any attachment files that are missing.
            await this.LoadPageAsync().ConfigureAwait(false);
            await this.RefreshPageAsync().ConfigureAwait(false);

            // Forcing the flag to true keeps later refreshes pinned to the bottom; the
            // MyAttachmentAdded reason scrolls regardless.
            this._isNearBottom = true;
            await this.RequestScrollToBottomAsync(ScrollRequestReason.MyAttachmentAdded).ConfigureAwait(false);

            try
            {
                await SyncBootstrapper.RunTicketRelatedSyncAsync().ConfigureAwait(false);
            }
            catch (Exception syncEx)
            {
                await App.Log.ErrorAsync(syncEx, "Auto sync after attachment add failed.").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TicketDetailsPage.OnAddAttachmentTapped failed.").ConfigureAwait(false);

            // The alert shows the full text of the inner exception when there is one, otherwise of
            // the exception itself, including its stack trace.
            string realMessage = ex.InnerException?.ToString() ?? ex.ToString();

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await this.DisplayAlertAsync("Грешка", realMessage, "OK");
            });
        }
    }

    /// <summary>
    /// Shows local data first, then asks the server whether the conversation version has moved past
    /// the stored marker. Only in that case does it pull server data, reload and store the new
    /// marker.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (string.IsNullOrWhiteSpace(this.TicketId))
            return;

        try
        {
            await this.LoadPageAsync().ConfigureAwait(false);

            bool hasChanged = await HasConversationVersionChangedAsync().ConfigureAwait(false);

            if (hasChanged)
            {
                await this.RefreshPageAsync().ConfigureAwait(false);
                await this.LoadPageAsync().ConfigureAwait(false);
                await this.SaveCurrentConversationMarkerAsync().ConfigureAwait(false);
            }

            // Because OnDisappearing sets the task to null, coming back to the page starts a fresh
            // loop with a new token.
            if (this._periodicRefreshTask == null ||
                this._periodicRefreshTask.IsCompleted)
            {
                this._periodicRefreshCts = new CancellationTokenSource();
                this._periodicRefreshTask = this.RunPeriodicRefreshAsync(this._periodicRefreshCts.Token);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the server marker request, replaces the title with an error
            // text and empties the timeline. The next load then counts as a first fill.
            await App.Log.ErrorAsync(ex, "TicketDetailsPage load failed.").ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                this.HeaderTitleLabel.Text = "Грешка при зареждане";
                this._timelineItems.Clear();
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cancelling makes the loop's Task.Delay throw TaskCanceledException, which the loop catches
    /// and ignores.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        this._periodicRefreshCts?.Cancel();
        this._periodicRefreshCts?.Dispose();
        this._periodicRefreshCts = null;
        this._periodicRefreshTask = null;
    }

    /// <summary>
    /// On each interval it pulls server data and then reloads the UI from the database. An error in
    /// one tick is logged and the loop continues; only cancellation ends it. This loop does not
    /// check the conversation marker.
    /// </summary>
    private async Task RunPeriodicRefreshAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(PeriodicRefreshInterval, ct).ConfigureAwait(false);

                // Checked again because cancellation can arrive just as the delay completes.
                if (ct.IsCancellationRequested)
                    break;

                try
                {
                    await this.RefreshPageAsync().ConfigureAwait(false);
                    await this.LoadPageAsync().ConfigureAwait(false);
                }
                catch (Exception tickEx)
                {
                    await App.Log.ErrorAsync(tickEx, "TicketDetailsPage periodic refresh failed.").ConfigureAwait(false);
                }
            }
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TicketDetailsPage periodic refresh failed.").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the header, the timeline and the attachment items from the database and sorts them
    /// together by timestamp. Id is the tiebreak, ignoring case: for two items with the same
    /// timestamp and ids "b2" and "A1", "A1" comes first. The sort order stays the same from one
    /// load to the next, which the prefix check in ReplaceTimelineItemsAsync relies on.
    /// </summary>
    private async Task LoadPageAsync()
    {
        TicketDetailHeaderRow header =
            await App.Db.GetTicketDetailHeaderAsync(this.TicketId).ConfigureAwait(false);

        TicketTimelineItem[] timeline =
            await App.Db.GetTicketTimelineAsync(this.TicketId).ConfigureAwait(false);

        TicketTimelineItem[] attachments =
            await App.Db.GetTicketAttachmentsTimelineAsync(this.TicketId).ConfigureAwait(false);

        TicketTimelineItem[] merged = timeline
            .Concat(attachments)
            .OrderBy(x => x.TimestampUtc)
            .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        await MainThread.InvokeOnMainThreadAsync(
    async () =>
    {
        // When the ticket is not found, the labels show placeholders, but the timeline is still
        // replaced with whatever was read.
        if (header == null)
        {
            this.HeaderTitleLabel.Text = "Тикетът не е намерен";
            this.HeaderStatusLabel.Text = "-";
            this.HeaderLocationLabel.Text = "-";
            this.HeaderAssignedLabel.Text = "-";
            this.HeaderUpdatedLabel.Text = "-";
        }
        else
        {
            this.ApplyHeader(header);
        }
        await this.ReplaceTimelineItemsAsync(merged);
    }).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the whole note list for this ticket, including deleted notes, with no since filter,
    /// and upserts it into the local database.
    /// </summary>
    private async Task RefreshNotesForCurrentTicketAsync()
    {
        IReadOnlyList<ApiClient.NoteApiDto> items = await App.Api.GetNotesByEntityAsync(
            entityType: "ticket",
            entityId: this.TicketId,
            includeDeleted: true,
            sinceUtc: null, ct: CancellationToken.None).ConfigureAwait(false);

        await App.Db.UpsertNotesAsync(items).ConfigureAwait(false);
    }

    /// <summary>
    /// A null server response leaves the local header as it was.
    /// </summary>
    private async Task RefreshTicketHeaderForCurrentTicketAsync()
    {
        ApiClient.TicketApiDto dto = await App.Api.GetTicketByIdAsync(this.TicketId).ConfigureAwait(false);

        if (dto == null)
            return;

        await App.Db.UpsertTicketsAsync(new[] { dto }).ConfigureAwait(false);
    }

    private async Task RefreshTicketActivityForCurrentTicketAsync()
    {
        IReadOnlyList<ApiClient.TicketActivityApiDto> items = await App.Api.GetTicketActivityByTicketAsync(
            this.TicketId,
            includeDeleted: true).ConfigureAwait(false);
        await App.Db.UpsertTicketActivityAsync(items).ConfigureAwait(false);
    }

    /// <summary>
    /// WaitAsync(0) returns false at once when a refresh already holds the gate. The skip is
    /// logged, and the caller carries on as if the refresh had finished. Errors are logged and
    /// rethrown, and the finally block releases the gate only on the path where it was taken.
    /// </summary>
    private async Task RefreshPageAsync()
    {
        if (!await _refreshGate.WaitAsync(0).ConfigureAwait(false))
        {
            await App.Log.InfoAsync("TicketDetailsPage: RefreshPage skipped (already running).").ConfigureAwait(false);
            return;
        }

        try
        {
            await App.Log.InfoAsync("TicketDetailsPage: RefreshPage started.").ConfigureAwait(false);
            await this.RefreshPageCoreAsync().ConfigureAwait(false);
            await App.Log.InfoAsync("TicketDetailsPage: RefreshPage finished.").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TicketDetailsPage: RefreshPage failed.").ConfigureAwait(false);
            throw;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Pulls the header, notes and activity, in that order, then downloads the files for attachment
    /// items that have a server id but no local path yet.
    /// </summary>
    private async Task RefreshPageCoreAsync()
    {
        await this.RefreshTicketHeaderForCurrentTicketAsync().ConfigureAwait(false);
        await this.RefreshNotesForCurrentTicketAsync().ConfigureAwait(false);
        await this.RefreshTicketActivityForCurrentTicketAsync().ConfigureAwait(false);
        TicketTimelineItem[] attachments =
            await App.Db.GetTicketAttachmentsTimelineAsync(this.TicketId).ConfigureAwait(false);

        foreach (TicketTimelineItem attachment in attachments)
        {
            if (!string.IsNullOrWhiteSpace(attachment.AttachmentId) &&
                string.IsNullOrWhiteSpace(attachment.ImagePath))
            {
                try
                {
                    await App.Db.EnsureAttachmentFileDownloadedAsync(
                            App.Api,
                            attachment.AttachmentId,
                            attachment.Text)
                        .ConfigureAwait(false);
                }
                catch (Exception attachmentEx)
                {
                    await App.Log.ErrorAsync(
                        attachmentEx,
                        "TicketDetailsPage: attachment download failed. AttachmentId=" +
                        attachment.AttachmentId)
                    .ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Must run on the main thread; LoadPageAsync calls it inside its main-thread callback. Only
    /// the title falls back to "-"; the other labels take the header's preformatted texts as they
    /// are.
    /// </summary>
    private void ApplyHeader(TicketDetailHeaderRow header)
    {
        this.HeaderTitleLabel.Text = string.IsNullOrWhiteSpace(header.Title) ? "-" : header.Title;
        this.HeaderStatusLabel.Text = header.StatusText;
        this.HeaderLocationLabel.Text = header.LocationText;
        this.HeaderAssignedLabel.Text = header.AssignedToText;
        this.HeaderUpdatedLabel.Text = header.UpdatedAtText;
    }

    /// <summary>
    /// Returns true when the server version is higher than the stored marker. A null server marker
    /// returns false. With no stored marker, any positive version counts: server 3 with no marker
    /// gives true, server 0 with no marker gives false, and server 3 with marker 3 gives false.
    /// </summary>
    private async Task<bool> HasConversationVersionChangedAsync()
    {
        ApiClient.TicketConversationMarkerDto remote = await App.Api.GetTicketConversationMarkerAsync(this.TicketId).ConfigureAwait(false);

        if (remote == null)
            return false;

        int? local = await App.Db.GetTicketConversationMarkerAsync(this.TicketId).ConfigureAwait(false);

        if (!local.HasValue)
            return remote.ConversationVersion > 0;

        return remote.ConversationVersion > local.Value;
    }

    /// <summary>
    /// Requests the server version again and stores it. A null response stores nothing.
    /// </summary>
    private async Task SaveCurrentConversationMarkerAsync()
    {
        ApiClient.TicketConversationMarkerDto remote = await App.Api.GetTicketConversationMarkerAsync(this.TicketId).ConfigureAwait(false);

        if (remote == null)
            return;

        await App.Db.SetTicketConversationMarkerAsync(
            this.TicketId,
            remote.ConversationVersion).ConfigureAwait(false);
    }

    /// <summary>
    /// The target is the last item at the moment of the call. On Windows the method waits 120 ms
    /// and then scrolls once to End. On other platforms it first scrolls with MakeVisible, waits
    /// 120 ms, then scrolls again to End.
    /// </summary>
    private async Task ScrollTimelineToBottomAsync()
    {
        if (this._timelineItems.Count == 0)
            return;

        TicketTimelineItem lastItem = this._timelineItems[this._timelineItems.Count - 1];

        if (PlatformService.IsWindows() == true)
        {
            await Task.Delay(120);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                this.TimelineCollection.ScrollTo(
                    lastItem,
                    position: ScrollToPosition.End,
                    animate: false);
            });

            return;
        }

        // първо pass
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            this.TimelineCollection.ScrollTo(
                lastItem,
                position: ScrollToPosition.MakeVisible,
                animate: false);
        });

        await Task.Delay(120);

        // втори pass
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            this.TimelineCollection.ScrollTo(
                lastItem,
                position: ScrollToPosition.End,
                animate: false);
        });
    }

    /// <summary>
    /// Updates the collection without rebuilding it. An empty collection is filled completely, with
    /// no scroll. If the incoming list is shorter than what is shown, or its ids at the shown
    /// positions differ, nothing changes. Example: with [A,B] shown and [A,B',C] incoming, where B'
    /// now has an image path, B is replaced in place and C is appended. An incoming item that sorts
    /// before the shown ones shifts the ids, so the prefix check fails and nothing is applied.
    /// </summary>
    private async Task ReplaceTimelineItemsAsync(IReadOnlyList<TicketTimelineItem> merged)
    {
        int previousCount = this._timelineItems.Count;
        // Captured before any change, so the scroll decision below uses the state from before
        // items were appended.
        bool wasNearBottom = this._isNearBottom;

        // 1. Първоначално пълнене
        if (previousCount == 0)
        {
            foreach (TicketTimelineItem item in merged)
                this._timelineItems.Add(item);

            this._lastKnownTimelineCount = this._timelineItems.Count;
            return;
        }

        // 2. Ако сървъра връща по-малко елементи от локалния state - НЕ пипаме нищо
        if (previousCount > merged.Count)
        {
            this._lastKnownTimelineCount = this._timelineItems.Count;
            return;
        }

        // 3. Проверка дали вече добавените елементи са същите като в merged
        for (int i = 0; i < previousCount; i++)
        {
            TicketTimelineItem existing = this._timelineItems[i];
            TicketTimelineItem incoming = merged[i];

            if (!string.Equals(existing.Id, incoming.Id, StringComparison.OrdinalIgnoreCase))
            {
                // 4. Историческата base пладе → НЕ пипаме колекцията и НЕ движим чата
                this._lastKnownTimelineCount = this._timelineItems.Count;
                return;
            }

            // Only the image path is compared, ordinally, so a row is swapped when its file path
            // appears after a download.
            if (!string.Equals(existing.ImagePath, incoming.ImagePath, StringComparison.Ordinal))
                this._timelineItems[i] = incoming;
        }

        // 5. Side-append — само нови елементи
        for (int i = previousCount; i < merged.Count; i++)
        {
            this._timelineItems.Add(merged[i]);
        }

        // 6. Автоматично скролване само ако:
        if (this._timelineItems.Count > previousCount && wasNearBottom)
        {
            await this.RequestScrollToBottomAsync(ScrollRequestReason.RefreshWithNewItems);
        }

        this._lastKnownTimelineCount = this._timelineItems.Count;
    }
    /// <summary>
    /// The reasons for the user's own actions and for opening the page always scroll.
    /// RefreshWithNewItems checks _isNearBottom again at the moment of the call.
    /// </summary>
    private async Task RequestScrollToBottomAsync(ScrollRequestReason reason)
    {
        switch (reason)
        {
            case ScrollRequestReason.MyCommentSent:
            case ScrollRequestReason.MyAttachmentAdded:
            case ScrollRequestReason.PageOpened:
                await ScrollTimelineToBottomAsync();
                break;

            case ScrollRequestReason.RefreshWithNewItems:
                if (_isNearBottom)
                    await ScrollTimelineToBottomAsync();
                break;
        }
    }
    /// <summary>
    /// "Near bottom" means the last visible index is the last or second-to-last item. With 20 items
    /// the last index is 19: seeing up to 18 gives true, up to 17 gives false. An empty list counts
    /// as being at the bottom.
    /// </summary>
    private void TimelineCollection_Scrolled(object sender, ItemsViewScrolledEventArgs e)
    {
        if (this._timelineItems.Count == 0)
        {
            _isNearBottom = true;
            return;
        }

        int lastVisibleIndex = e.LastVisibleItemIndex;
        int lastIndex = this._timelineItems.Count - 1;

        _isNearBottom = lastVisibleIndex >= (lastIndex - 1);
    }

    /// <summary>
    /// Hides the soft keyboard and removes focus from the comment editor when it exists, then makes
    /// the header container and the action buttons row visible.
    /// </summary>
    private async void HeaderLocationLabel_Tapped(object sender, TappedEventArgs e)
    {
        if (this.CommentEditor != null)
        {
            await this.CommentEditor.HideSoftInputAsync(CancellationToken.None);
            this.CommentEditor.Unfocus();
        }
        this.HeaderMainContainer.IsVisible = true;
        this.ActionButtonsRow.IsVisible = true;
    }
}
