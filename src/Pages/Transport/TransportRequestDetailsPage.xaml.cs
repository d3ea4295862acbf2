/*
 * Shows one transport request, chosen by the localId navigation parameter, with its status,
 * comments and photos read from App.Db, and lets the user comment, attach a photo and advance the
 * status. LoadLocalAsync is the refresh path: OnAppearing calls it before and after acknowledging
 * and syncing, and SendCommentAsync calls it after saving. It sets button visibility from the
 * user's transport role and the request status, and each action handler rechecks both on fresh
 * data. _selectedPhoto holds a picked photo until it is sent or removed, and the scroll flag links
 * loading to the size-changed handler.
 */
using Microsoft.Maui.Graphics;
using System.Globalization;
using Fennorio.Models.Transport;

namespace Fennorio.Pages.Transport;

[QueryProperty(nameof(LocalId), "localId")]
public partial class TransportRequestDetailsPage : ContentPage
{
    /// <summary>
    /// Empty until Shell sets LocalId from the "localId" query value; every handler returns early
    /// while it is blank or whitespace.
    /// </summary>
    private string _localId = "";
    public string LocalId
    {
        get => _localId;
        // The setter only stores the id; nothing loads until OnAppearing runs.
        set => _localId = value;
    }

    /// <summary>
    /// The photo picked for the next comment; null means the comment is text only.
    /// ClearSelectedPhoto resets it after a successful send or on removal.
    /// </summary>
    private FileResult? _selectedPhoto;

    public TransportRequestDetailsPage()
    {
        InitializeComponent();
        // An empty row gives the XAML bindings a target before loading; it stays in place when
        // LoadLocalAsync finds no stored request for LocalId.
        BindingContext = new TransportRequestRow();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        // Loads stored data first so the page fills before the acknowledgement and sync steps run.
        await LoadLocalAsync();
        try
        {
            // Records the request as seen, runs the transport push and the seen pull for this
            // request, then reloads so the page reflects them; any failure in these steps is
            // logged and the page keeps the first load's content.
            await App.Db.AcknowledgeTransportRequestSeenAsync(LocalId);

            await Fennorio.Services.Sync.SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);
            await Fennorio.Services.Sync.SyncBootstrapper.RunTransportSeenPullAsync(LocalId, CancellationToken.None);
            await LoadLocalAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, $"TransportRequestDetailsPage: mark seen failed. LocalId={LocalId}");
        }
    }


    /// <summary>
    /// Rebuilds the page from App.Db: binds the request row, formats the status, loads comments
    /// with their first attachment and thumbnail, and sets which action buttons show for the active
    /// user's role and the request status. Returns without changes when LocalId is blank or no row
    /// exists.
    /// </summary>
    private async Task LoadLocalAsync()
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        var row = await App.Db.GetTransportRequestByIdAsync(LocalId);
        if (row is null)
            return;

        BindingContext = row;


        // Compares case-insensitively by lowercasing: "Loaded" maps to TransportStatusLoaded, an
        // unknown value such as "paused" is shown as stored, and a null status becomes an empty
        // string.
        string status = row.Status?.ToLowerInvariant() switch
        {
            "new" => Fennorio.Resources.Strings.AppResources.TransportStatusNew,
            "ordered" => Fennorio.Resources.Strings.AppResources.TransportStatusOrdered,
            "loaded" => Fennorio.Resources.Strings.AppResources.TransportStatusLoaded,
            "completed" => Fennorio.Resources.Strings.AppResources.TransportStatusCompleted,
            "deferred" => Fennorio.Resources.Strings.AppResources.TransportStatusDeferred,
            "cancelled" => Fennorio.Resources.Strings.AppResources.TransportStatusCancelled,
            _ => row.Status ?? ""
        };

        string statusText = string.Format(Fennorio.Resources.Strings.AppResources.TransportStatusFormat, status);

        DesktopStatusLabel.Text = statusText;
        MobileStatusLabel.Text = statusText;

        var comments = await App.Db.GetTransportCommentsAsync(LocalId);

        // Reads attachments once per comment and keeps only the first; a non-null Attachment is
        // what makes TransportCommentTemplateSelector choose the photo template for that row.
        foreach (var comment in comments)
        {
            var attachments = await App.Db.GetTransportAttachmentsForCommentAsync(comment.Id);

            comment.Attachment = attachments.FirstOrDefault();

            if (comment.Attachment is not null)
                comment.Attachment.ThumbnailPath = await CreateThumbnailIfNeededAsync(comment.Attachment.LocalPath);
        }


        // Replaces the bindable layout's items on every load, so reloading after a send shows the
        // new comment.
        BindableLayout.SetItemsSource(CommentsContainer, comments);


        bool hasComments = comments.Any();
        NoCommentsLabel.IsVisible = !hasComments;
        // Requests a scroll to the end of the comments; OnCommentsContainerSizeChanged performs it
        // once the container has a height.
        _scrollCommentsToBottomRequested = hasComments;

        // With no active user, or a role other than dispatcher or supervisor, every action button
        // below ends up hidden.
        var activeUserId = await App.Db.GetActiveUserIdAsync();
        string? transportRole = null;

        if (!string.IsNullOrWhiteSpace(activeUserId))
        {
            transportRole = await App.Db.GetTransportRoleForUserAsync(activeUserId);
        }

        bool isDispatcher = string.Equals(transportRole, "dispatcher", StringComparison.OrdinalIgnoreCase);
        bool isSupervisor = string.Equals(transportRole, "supervisor", StringComparison.OrdinalIgnoreCase);
        bool canManageTransportRequest = isDispatcher || isSupervisor;

        bool isCompleted = string.Equals(row.Status, "completed", StringComparison.OrdinalIgnoreCase);

        // Supervisors may always edit; dispatchers only until the request is completed.
        bool canEditRequest =
            isSupervisor ||
            (isDispatcher && !isCompleted);

        EditButton.IsVisible = canEditRequest;

        // Buttons follow the order new, then ordered, then loaded, then completed, with completion
        // also allowed straight from ordered. Example: a dispatcher viewing an "ordered" request
        // sees Loaded and Completed but not Ordered.
        bool canMarkOrdered =
            canManageTransportRequest &&
            string.Equals(row.Status, "new", StringComparison.OrdinalIgnoreCase);

        bool canMarkLoaded =
            canManageTransportRequest &&
            string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase);

        bool canMarkCompleted =
            canManageTransportRequest &&
            (
                string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(row.Status, "loaded", StringComparison.OrdinalIgnoreCase)
            );

        MarkOrderedButton.IsEnabled = canMarkOrdered;
        MarkOrderedButton.IsVisible = canMarkOrdered;

        MarkLoadedButton.IsEnabled = canMarkLoaded;
        MarkLoadedButton.IsVisible = canMarkLoaded;

        MarkCompletedButton.IsEnabled = canMarkCompleted;
        MarkCompletedButton.IsVisible = canMarkCompleted;
    }

    /// <summary>
    /// Lets a newer size change cancel a scroll that is still waiting.
    /// </summary>
    private CancellationTokenSource? _commentsScrollCts;
    /// <summary>
    /// Set by LoadLocalAsync when comments exist and cleared after a successful scroll, so later
    /// resizes do not pull the view back down.
    /// </summary>
    private bool _scrollCommentsToBottomRequested;

    /// <summary>
    /// Can fire several times as the comment layout changes size; each call cancels the previous
    /// pending scroll and schedules a new one 100 ms later, so in a burst of resizes only the last
    /// scheduled scroll runs. A zero or negative height means layout has not happened yet.
    /// </summary>
    private void OnCommentsContainerSizeChanged(object? sender, EventArgs e)
    {
        if (!_scrollCommentsToBottomRequested)
            return;

        if (CommentsContainer.Height <= 0)
            return;

        _commentsScrollCts?.Cancel();
        _commentsScrollCts?.Dispose();
        _commentsScrollCts = new CancellationTokenSource();

        var token = _commentsScrollCts.Token;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), async () =>
        {
            // Rechecked inside the callback because the token or the flag can change during the
            // delay.
            if (token.IsCancellationRequested || !_scrollCommentsToBottomRequested)
                return;

            try
            {
                // Scrolling to the container's full height puts the view at its bottom, where the
                // last comment in the list is.
                await CommentsScrollView.ScrollToAsync(
                    x: 0,
                    y: CommentsContainer.Height,
                    animated: false);

                // Cleared only on success; after a failure the next size change tries again.
                _scrollCommentsToBottomRequested = false;
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "TransportRequestDetailsPage: comments scroll failed.");
            }
        });
    }

    /// <summary>
    /// Moves a "new" request to "ordered". Role and status are read again from App.Db rather than
    /// taken from the rendered buttons, so a stale page cannot skip a step; on any failed check
    /// nothing happens. After the local change and push it navigates back.
    /// </summary>
    private async void OnMarkOrderedClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        var activeUserId = await App.Db.GetActiveUserIdAsync();
        string? transportRole = null;

        if (!string.IsNullOrWhiteSpace(activeUserId))
        {
            transportRole = await App.Db.GetTransportRoleForUserAsync(activeUserId);
        }

        bool isAllowed =
            string.Equals(transportRole, "dispatcher", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(transportRole, "supervisor", StringComparison.OrdinalIgnoreCase);

        if (!isAllowed)
            return;

        var row = await App.Db.GetTransportRequestByIdAsync(LocalId);
        if (row is null)
            return;

        if (!string.Equals(row.Status, "new", StringComparison.OrdinalIgnoreCase))
            return;

        await App.Db.ChangeTransportRequestStatusLocalAsync(LocalId, "ordered");
        await Fennorio.Services.Sync.SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);

        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Same checks as OnMarkOrderedClicked, but only an "ordered" request can become "loaded".
    /// </summary>
    private async void OnMarkLoadedClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        var activeUserId = await App.Db.GetActiveUserIdAsync();
        string? transportRole = null;

        if (!string.IsNullOrWhiteSpace(activeUserId))
        {
            transportRole = await App.Db.GetTransportRoleForUserAsync(activeUserId);
        }

        bool isAllowed =
            string.Equals(transportRole, "dispatcher", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(transportRole, "supervisor", StringComparison.OrdinalIgnoreCase);

        if (!isAllowed)
            return;

        var row = await App.Db.GetTransportRequestByIdAsync(LocalId);
        if (row is null)
            return;

        if (!string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase))
            return;

        await App.Db.ChangeTransportRequestStatusLocalAsync(LocalId, "loaded");
        await Fennorio.Services.Sync.SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);

        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Accepts both "ordered" and "loaded", matching canMarkCompleted in LoadLocalAsync, so loading
    /// can be skipped.
    /// </summary>
    private async void OnMarkCompletedClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        var activeUserId = await App.Db.GetActiveUserIdAsync();
        string? transportRole = null;

        if (!string.IsNullOrWhiteSpace(activeUserId))
        {
            transportRole = await App.Db.GetTransportRoleForUserAsync(activeUserId);
        }

        bool isAllowed =
            string.Equals(transportRole, "dispatcher", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(transportRole, "supervisor", StringComparison.OrdinalIgnoreCase);

        if (!isAllowed)
            return;

        var row = await App.Db.GetTransportRequestByIdAsync(LocalId);
        if (row is null)
            return;

        bool isOrdered = string.Equals(row.Status, "ordered", StringComparison.OrdinalIgnoreCase);
        bool isLoaded = string.Equals(row.Status, "loaded", StringComparison.OrdinalIgnoreCase);

        if (!isOrdered && !isLoaded)
            return;

        await App.Db.ChangeTransportRequestStatusLocalAsync(LocalId, "completed");
        await Fennorio.Services.Sync.SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);

        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// Opens the separate comments page; the id is escaped so characters such as &amp; or = cannot
    /// break the query string.
    /// </summary>
    private async void OnCommentsClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        await Shell.Current.GoToAsync(
            $"TransportRequestCommentsPage?localId={Uri.EscapeDataString(LocalId)}");
    }

    /// <summary>
    /// Repeats the canEditRequest rule from LoadLocalAsync on fresh data: supervisors pass,
    /// dispatchers pass unless the request is completed, other roles are stopped.
    /// </summary>
    private async void OnEditClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        var activeUserId = await App.Db.GetActiveUserIdAsync();

        string? transportRole = null;
        if (!string.IsNullOrWhiteSpace(activeUserId))
        {
            transportRole = await App.Db.GetTransportRoleForUserAsync(activeUserId);
        }

        bool isDispatcher = string.Equals(transportRole, "dispatcher", StringComparison.OrdinalIgnoreCase);
        bool isSupervisor = string.Equals(transportRole, "supervisor", StringComparison.OrdinalIgnoreCase);

        if (!isDispatcher && !isSupervisor)
            return;

        var row = await App.Db.GetTransportRequestByIdAsync(LocalId);
        if (row is null)
            return;

        bool isCompleted = string.Equals(row.Status, "completed", StringComparison.OrdinalIgnoreCase);

        if (isDispatcher && isCompleted)
            return;

        await Shell.Current.GoToAsync(
            $"EditTransportRequestPage?localId={Uri.EscapeDataString(LocalId)}");
    }

    /// <summary>
    /// The send button and the entry's Completed event both go through SendCommentAsync.
    /// </summary>
    private async void OnSendCommentClicked(object? sender, EventArgs e)
    {
        await SendCommentAsync();
    }

    /// <summary>
    /// Lists who has seen the request, built from SeenByNames on the bound row.
    /// </summary>
    private async void OnSeenTapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is not Fennorio.Models.Transport.TransportRequestRow r)
            return;

        string message = Fennorio.Resources.Strings.AppResources.TransportSeenNoneMessage;

        if (!string.IsNullOrWhiteSpace(r.SeenByNames))
        {
            var items = new List<string>();

            // SeenByNames holds entries separated by character code 30, each a name and a
            // timestamp separated by code 31; empty entries are dropped by the split and entries
            // without exactly two parts are skipped.
            foreach (var raw in r.SeenByNames.Split((char)30, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = raw.Split((char)31);

                if (parts.Length != 2)
                    continue;

                string userName = parts[0];

                // A timestamp without an offset is read as UTC and kept in UTC, then shown in the
                // device's local time; an unparsable timestamp still lists the name, without a
                // time.
                if (!DateTimeOffset.TryParse(
                        parts[1],
                        null,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var seenAtUtc))
                {
                    items.Add(userName);
                    continue;
                }

                var seenAtLocal = seenAtUtc.LocalDateTime;
                items.Add($"{userName} — {seenAtLocal:dd.MM.yyyy HH:mm}");
            }

            // If no entry survives, the "none" message stays even though SeenByNames was not
            // blank.
            if (items.Any())
                message = string.Join(Environment.NewLine, items);
        }

        // The count in the title comes from SeenCount on the row.
        await DisplayAlertAsync(
            string.Format(Fennorio.Resources.Strings.AppResources.TransportSeenByTitleFormat, r.SeenCount),
            message,
            Fennorio.Resources.Strings.AppResources.Close);
    }

    private async void OnCommentCompleted(object? sender, EventArgs e)
    {
        await SendCommentAsync();
    }

    /// <summary>
    /// Saves a comment and optional photo locally, pushes, then resets the input and reloads the
    /// page. Whitespace-only text with no photo does nothing; a photo without text is saved with
    /// the text "[photo]".
    /// </summary>
    private async Task SendCommentAsync()
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        var text = NewCommentEntry.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(text) && _selectedPhoto is null)
            return;

        if (string.IsNullOrWhiteSpace(text) && _selectedPhoto is not null)
        {
            text = "[photo]";
        }

        // Disables both inputs for the duration so a second tap or Enter cannot start a duplicate
        // save; finally re-enables them whatever happens.
        SendCommentButton.IsEnabled = false;
        NewCommentEntry.IsEnabled = false;

        try
        {
            // The comment row is created before the photo is handled, and its id links the
            // attachment to it.
            var commentId = await App.Db.CreateTransportCommentLocalAsync(LocalId, text);

            if (_selectedPhoto is not null)
            {
                var attachmentLocalId = Guid.NewGuid().ToString();
                var companyId = await App.Db.GetActiveCompanyIdAsync();

                // Throwing here lands in the catch below, which logs and shows the save-failed
                // alert.
                if (string.IsNullOrWhiteSpace(companyId))
                    throw new InvalidOperationException("Active company is required for Transport attachment.");

                // The photo is copied to disk first, then recorded; if recording throws, the
                // copied file is deleted so no file stays without an attachment row, and the error
                // is rethrown to the outer handler.
                var savedPhoto = await SaveSelectedPhotoAsync(_selectedPhoto, companyId, attachmentLocalId);

                try
                {
                    await App.Db.CreateTransportAttachmentLocalAsync(
                        transportCommentId: commentId,
                        localPath: savedPhoto.LocalPath,
                        originalFileName: savedPhoto.OriginalFileName,
                        contentType: savedPhoto.ContentType,
                        sizeBytes: savedPhoto.SizeBytes,
                        sha256: null,
                        attachmentLocalId: attachmentLocalId);
                }
                catch
                {
                    if (File.Exists(savedPhoto.LocalPath))
                        File.Delete(savedPhoto.LocalPath);

                    throw;
                }
            }

            await Fennorio.Services.Sync.SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);

            // Input is cleared only after a successful save and push, so a failure keeps the text
            // and photo for another try.
            NewCommentEntry.Text = "";
            ClearSelectedPhoto();
            await LoadLocalAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TransportRequestDetailsPage: comment create failed.");

            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.Error,
                Fennorio.Resources.Strings.AppResources.TransportCommentSaveFailed,
                Fennorio.Resources.Strings.AppResources.OK);
        }
        finally
        {
            NewCommentEntry.IsEnabled = true;
            SendCommentButton.IsEnabled = true;
            // Refocuses the entry so the next comment can be typed straight away.
            NewCommentEntry.Focus();
        }
    }

    /// <summary>
    /// Picks at most one photo and shows it as a preview; an empty result leaves any earlier
    /// selection in place. Unsupported and permission failures get their own alerts, anything else
    /// is logged and reported generically.
    /// </summary>
    private async void OnSelectPhotoClicked(object? sender, EventArgs e)
    {
        try
        {
            var photos = await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions { SelectionLimit = 1 });

            if (photos.Count == 0)
                return;

            var photo = photos[0];

            _selectedPhoto = photo;

            SelectedPhotoNameLabel.Text = photo.FileName;

            // The picker stream is disposed when this method ends, so the bytes are copied to
            // memory and the preview factory builds a new stream over them on each call.
            await using var stream = await photo.OpenReadAsync();
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            var imageBytes = memoryStream.ToArray();

            SelectedPhotoImage.Source = ImageSource.FromStream(() =>
            {
                return new MemoryStream(imageBytes);
            });

            SelectedPhotoBorder.IsVisible = true;
        }
        catch (FeatureNotSupportedException)
        {
            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.Photo,
                Fennorio.Resources.Strings.AppResources.TransportPhotoNotSupportedMessage,
                Fennorio.Resources.Strings.AppResources.OK);
        }
        catch (PermissionException)
        {
            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.Permission,
                Fennorio.Resources.Strings.AppResources.TransportPhotoPermissionDeniedMessage,
                Fennorio.Resources.Strings.AppResources.OK);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TransportRequestDetailsPage: photo selection failed.");

            await DisplayAlertAsync(
                Fennorio.Resources.Strings.AppResources.Error,
                Fennorio.Resources.Strings.AppResources.TransportPhotoSelectionFailedMessage,
                Fennorio.Resources.Strings.AppResources.OK);
        }
    }

    private void OnRemovePhotoClicked(object? sender, EventArgs e)
    {
        ClearSelectedPhoto();
    }

    /// <summary>
    /// Carries the stored file's absolute path, the original file name, the picker's content type
    /// and the byte size from disk into CreateTransportAttachmentLocalAsync.
    /// </summary>
    private sealed class SavedTransportPhoto
    {
        public string LocalPath { get; init; } = "";
        public string OriginalFileName { get; init; } = "";
        public string? ContentType { get; init; }
        public long SizeBytes { get; init; }
    }

    /// <summary>
    /// Copies the picked photo into the attachment store under the company and attachment ids and
    /// returns what the attachment record needs. Throws on a null photo or blank ids.
    /// </summary>
    private static async Task<SavedTransportPhoto> SaveSelectedPhotoAsync(FileResult photo, string companyId, string attachmentLocalId)
    {
        if (photo is null) throw new ArgumentNullException(nameof(photo));
        if (string.IsNullOrWhiteSpace(companyId)) throw new ArgumentException("companyId is required.", nameof(companyId));
        if (string.IsNullOrWhiteSpace(attachmentLocalId)) throw new ArgumentException("attachmentLocalId is required.", nameof(attachmentLocalId));

        // 1) Bezpečné jméno souboru
        string originalFileName = string.IsNullOrWhiteSpace(photo.FileName) ? "photo.jpg" : photo.FileName;
        string safeName = originalFileName;

        // Replaces each character the platform forbids in file names with '_'; for example, on
        // Windows "a:b.png" becomes "a_b.png". The unmodified name is still returned as
        // OriginalFileName.
        foreach (var ch in Path.GetInvalidFileNameChars())
            safeName = safeName.Replace(ch, '_');

        // A name without an extension, such as "IMG_1", is stored with ".jpg".
        string ext = Path.GetExtension(safeName);
        if (string.IsNullOrWhiteSpace(ext))
            ext = ".jpg";

        // A fresh GUID in "N" form, 32 hex digits, names the stored file, so two photos with the
        // same original name do not overwrite each other.
        string storedFileName = $"{Guid.NewGuid():N}{ext}";

        // 2) Relativní + absolutní cesta
        var relativePath = Fennorio.Services.Attachments.AttachmentStoragePath.BuildRelative(
            companyId,
            "transport",
            attachmentLocalId,
            storedFileName);

        // The relative path is built first, then resolved to an absolute path, and its directory
        // is created if missing before the file is written.
        var destinationPath = Fennorio.Services.Attachments.AttachmentStoragePath.Resolve(relativePath);

        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // 3) Uložení souboru
        await using var source = await photo.OpenReadAsync();
        await using var destination = File.Create(destinationPath);
        await source.CopyToAsync(destination);
        // Flushing before reading FileInfo makes the reported size include every copied byte.
        await destination.FlushAsync();

        var info = new FileInfo(destinationPath);

        return new SavedTransportPhoto
        {
            LocalPath = destinationPath,
            OriginalFileName = originalFileName,
            ContentType = photo.ContentType,
            SizeBytes = info.Length
        };
    }

    /// <summary>
    /// Opens the full-size original, not the thumbnail, in a modal page; the tapped Image's
    /// BindingContext must be a comment row with an attachment whose file still exists, otherwise
    /// nothing happens.
    /// </summary>
    private async void OnCommentPhotoTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Image image)
            return;

        if (image.BindingContext is not Fennorio.Models.Transport.TransportCommentRow comment)
            return;

        if (comment.Attachment is null)
            return;

        var originalPath = comment.Attachment.LocalPath;

        if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
            return;

        var fullImage = new Microsoft.Maui.Controls.Image
        {
            Source = originalPath,
            Aspect = Microsoft.Maui.Aspect.AspectFit,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill,
        };

        var closeButton = new Microsoft.Maui.Controls.Button
        {
            Text = Fennorio.Resources.Strings.AppResources.Close,
            Margin = new Thickness(12),
        };

        var modalPage = new Microsoft.Maui.Controls.ContentPage
        {
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Black,
            Content = new Microsoft.Maui.Controls.Grid
            {
                RowDefinitions =
                {
                    new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Star },
                    new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto },
                },
                Children =
                {
                    fullImage,
                    closeButton,
                }
            }
        };

        // Rows are assigned after the grid is built; without them both children would sit in row 0
        // and the button would overlap the image.
        Microsoft.Maui.Controls.Grid.SetRow(fullImage, 0);
        Microsoft.Maui.Controls.Grid.SetRow(closeButton, 1);

        // The handler pops the modal through this page's Navigation, the same stack it was pushed
        // on.
        closeButton.Clicked += async (_, _) =>
        {
            await Navigation.PopModalAsync();
        };

        await Navigation.PushModalAsync(modalPage);
    }

    /// <summary>
    /// Returns a path to show for an attachment: null if the original is missing, the original
    /// itself when no directory can be derived or resizing fails, otherwise a cached JPEG in a
    /// "thumbnails" folder beside it.
    /// </summary>
    private static async Task<string?> CreateThumbnailIfNeededAsync(string? originalPath)
    {
        if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
            return null;

        var directory = Path.GetDirectoryName(originalPath);
        if (string.IsNullOrWhiteSpace(directory))
            return originalPath;

        var thumbnailsDir = Path.Combine(directory, "thumbnails");
        Directory.CreateDirectory(thumbnailsDir);

        var thumbnailPath = Path.Combine(
            thumbnailsDir,
            Path.GetFileNameWithoutExtension(originalPath) + "_thumb.jpg");

        // An existing thumbnail is reused as is, without comparing it to the original.
        if (File.Exists(thumbnailPath))
            return thumbnailPath;

        // Decoding, resizing and encoding run on a thread-pool thread so the UI thread is not
        // blocked while LoadLocalAsync loops over comments.
        return await Task.Run(() =>
        {
            using var original = SkiaSharp.SKBitmap.Decode(originalPath);
            if (original is null || original.Width <= 0 || original.Height <= 0)
                return originalPath;

            // Fits the image into a 720 by 720 box without enlarging: 3000×2000 gives scale
            // min(0.24, 0.36) = 0.24, so 720×480; 400×300 gives 1.8, capped to 1, so it stays
            // 400×300.
            float scale = Math.Min(720f / original.Width, 720f / original.Height);
            scale = Math.Min(scale, 1f);

            // Math.Max keeps each side at least 1 pixel after truncation, which matters for very
            // thin images.
            int targetWidth = Math.Max(1, (int)(original.Width * scale));
            int targetHeight = Math.Max(1, (int)(original.Height * scale));

            using var resized = original.Resize(
                new SkiaSharp.SKImageInfo(targetWidth, targetHeight),
                new SkiaSharp.SKSamplingOptions(
                    SkiaSharp.SKFilterMode.Linear,
                    SkiaSharp.SKMipmapMode.Linear));

            if (resized is null)
                return originalPath;

            using var image = SkiaSharp.SKImage.FromBitmap(resized);
            // Encoded as JPEG at quality 80; a null from Resize or Encode falls back to the
            // original path and no thumbnail file is written.
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80);

            if (data is null)
                return originalPath;

            using var output = File.Create(thumbnailPath);
            data.SaveTo(output);

            return thumbnailPath;
        });
    }

    /// <summary>
    /// Forgets the picked photo and hides its preview; used after a successful send and by the
    /// remove button.
    /// </summary>
    private void ClearSelectedPhoto()
    {
        _selectedPhoto = null;
        SelectedPhotoImage.Source = null;
        SelectedPhotoNameLabel.Text = "";
        SelectedPhotoBorder.IsVisible = false;
    }
}
