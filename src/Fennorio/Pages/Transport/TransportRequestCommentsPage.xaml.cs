/*
 * Shows the comments of one transport request, chosen by the "localId" query value, and lets the
 * user add a comment with at most one photo. Loading reads the comments from App.Db, attaches each
 * comment's first attachment and builds a JPEG thumbnail beside the photo file. Sending writes the
 * comment row and, if there is a photo, a compressed copy in attachment storage plus its
 * attachment row, then starts a transport push and reloads. Three scroll handlers share one
 * cancellation source, so only the most recently scheduled scroll-to-bottom runs.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fennorio.Services.Attachments;
using Fennorio.Services.Sync;
using SkiaSharp;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages.Transport;

[QueryProperty(nameof(LocalId), "localId")]
public partial class TransportRequestCommentsPage : ContentPage
{
    /// <summary>
    /// Empty until navigation supplies it; loading and sending do nothing while it is blank.
    /// </summary>
    string _localId = "";
    /// <summary>
    /// The photo picked but not yet sent. Its presence alone is enough to send a comment with no
    /// text; it is cleared after a successful send or by the remove button.
    /// </summary>
    FileResult? _selectedPhoto;
    /// <summary>
    /// Each scroll handler cancels and disposes the previous source before scheduling its own
    /// delayed scroll, so a newer request replaces any pending one.
    /// </summary>
    CancellationTokenSource? _commentsScrollCts;
    /// <summary>
    /// Set by a load that found comments. It is cleared only after a container-size scroll
    /// succeeds, so a failed scroll leaves it set for the next size change.
    /// </summary>
    bool _scrollCommentsToBottomRequested;

    /// <summary>
    /// Filled from the "localId" query parameter through the QueryProperty attribute; setting it
    /// does not load anything, OnAppearing does.
    /// </summary>
    public string LocalId
    {
        get => _localId;
        set => _localId = value;
    }

    public TransportRequestCommentsPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        await LoadCommentsAsync();
    }

    async Task LoadCommentsAsync()
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        // Each comment issues its own attachment query below, so the load costs one query per
        // comment plus this one.
        var comments = await App.Db.GetTransportCommentsAsync(LocalId);

        foreach (var comment in comments)
        {
            var attachments = await App.Db.GetTransportAttachmentsForCommentAsync(comment.Id);
            // Only the first attachment is shown; any further attachments of the comment are
            // ignored here.
            comment.Attachment = attachments.FirstOrDefault();

            if (comment.Attachment is not null)
            {
                // Ends up null when the file is missing, or as the original path when no thumbnail
                // could be made.
                comment.Attachment.ThumbnailPath =
                    await CreateThumbnailIfNeededAsync(comment.Attachment.LocalPath);
            }
        }

        // The scroll is not done here; it is left to the size-change handler, which reads the
        // laid-out container height.
        BindableLayout.SetItemsSource(CommentsContainer, comments);

        var hasComments = comments.Any();
        NoCommentsLabel.IsVisible = !hasComments;

        // An empty list also clears any request left over from an earlier load.
        _scrollCommentsToBottomRequested = hasComments;
    }

    internal async Task ReloadAfterAppResumeAsync()
    {
        await LoadCommentsAsync();
    }

    void OnCommentsContainerSizeChanged(object? sender, EventArgs e)
    {
        if (!_scrollCommentsToBottomRequested)
            return;

        // A zero height means the container has not been laid out yet; a later size change will
        // try again.
        if (CommentsContainer.Height <= 0)
            return;

        _commentsScrollCts?.Cancel();
        _commentsScrollCts?.Dispose();
        _commentsScrollCts = new CancellationTokenSource();
        var token = _commentsScrollCts.Token;

        // With a 100 ms delay, a burst of size changes cancels each earlier timer, so only the
        // last one scrolls.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), async () =>
        {
            if (token.IsCancellationRequested)
                return;

            if (!_scrollCommentsToBottomRequested)
                return;

            try
            {
                // Passing the full content height as y aims at the bottom of the list; false skips
                // the animation.
                await CommentsScrollView.ScrollToAsync(
                    0,
                    CommentsContainer.Height,
                    false);

                _scrollCommentsToBottomRequested = false;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed because nothing awaits this dispatcher callback.
                await App.Log.ErrorAsync(ex, "TransportRequestCommentsPage: comments scroll failed.");
            }
        });
    }

    /// <summary>
    /// Scrolls after 300 ms whether or not a load asked for it; the height is checked when the
    /// callback fires, not when it is scheduled.
    /// </summary>
    void OnCommentEntryFocused(object? sender, FocusEventArgs e)
    {
        _commentsScrollCts?.Cancel();
        _commentsScrollCts?.Dispose();
        _commentsScrollCts = new CancellationTokenSource();
        var token = _commentsScrollCts.Token;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), async () =>
        {
            if (token.IsCancellationRequested)
                return;

            if (CommentsContainer.Height <= 0)
                return;

            try
            {
                await CommentsScrollView.ScrollToAsync(
                    0,
                    CommentsContainer.Height,
                    false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "TransportRequestCommentsPage: keyboard scroll failed.");
            }
        });
    }

    void OnCommentsScrollViewSizeChanged(object? sender, EventArgs e)
    {
        // Resizes only matter while the comment entry has focus, and focus is checked again when
        // the callback fires.
        if (!NewCommentEntry.IsFocused)
            return;

        if (CommentsContainer.Height <= 0)
            return;

        _commentsScrollCts?.Cancel();
        _commentsScrollCts?.Dispose();
        _commentsScrollCts = new CancellationTokenSource();
        var token = _commentsScrollCts.Token;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), async () =>
        {
            if (token.IsCancellationRequested)
                return;

            if (!NewCommentEntry.IsFocused)
                return;

            try
            {
                await CommentsScrollView.ScrollToAsync(
                    0,
                    CommentsContainer.Height,
                    false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "TransportRequestCommentsPage: resize scroll failed.");
            }
        });
    }

    async void OnSendCommentClicked(object? sender, EventArgs e)
    {
        await SendCommentAsync();
    }

    async void OnCommentCompleted(object? sender, EventArgs e)
    {
        await SendCommentAsync();
    }

    async Task SendCommentAsync()
    {
        if (string.IsNullOrWhiteSpace(LocalId))
            return;

        // A null entry text becomes an empty string, so the checks below treat it as no text.
        var content = NewCommentEntry.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(content) && _selectedPhoto is null)
            return;

        // A comment with only a photo is stored with the text "[photo]".
        if (string.IsNullOrWhiteSpace(content) && _selectedPhoto is not null)
            content = "[photo]";

        // Inputs are disabled so a second send cannot start while this one awaits; the finally
        // block re-enables them in every outcome.
        SendCommentButton.IsEnabled = false;
        NewCommentEntry.IsEnabled = false;
        SelectPhotoButton.IsEnabled = false;

        try
        {
            // The comment row is written first because the attachment row needs its id.
            var commentId = await App.Db.CreateTransportCommentLocalAsync(LocalId, content);

            if (_selectedPhoto is not null)
            {
                // The same id names the storage folder and the attachment row, so the file and its
                // record match.
                var attachmentLocalId = Guid.NewGuid().ToString();
                var companyId = await App.Db.GetActiveCompanyIdAsync();

                // The exception goes to the outer catch, which logs it and shows the save-failed
                // alert; the entry text and photo are kept because clearing happens only after
                // success.
                if (string.IsNullOrWhiteSpace(companyId))
                    throw new InvalidOperationException("Active company is required for Transport attachment.");

                var savedPhoto = await SaveSelectedPhotoAsync(
                    _selectedPhoto,
                    companyId,
                    attachmentLocalId);

                try
                {
                    await App.Db.CreateTransportAttachmentLocalAsync(
                        commentId,
                        savedPhoto.LocalPath,
                        savedPhoto.OriginalFileName,
                        savedPhoto.ContentType,
                        savedPhoto.SizeBytes,
                        sha256: null,
                        attachmentLocalId: attachmentLocalId);
                }
                catch
                {
                    // If the attachment row cannot be written, the file just moved into storage is
                    // deleted before rethrowing.
                    if (File.Exists(savedPhoto.LocalPath))
                        File.Delete(savedPhoto.LocalPath);

                    throw;
                }
            }
            // An exception from the push also lands in the catch below, and the text and photo
            // then stay in place.
            await SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);

            NewCommentEntry.Text = "";
            ClearSelectedPhoto();

            // Reloading shows the new comment and asks for a scroll to the bottom.
            await LoadCommentsAsync();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TransportRequestCommentsPage: comment create failed.");

            await DisplayAlertAsync(
                AppResources.Error,
                AppResources.TransportCommentSaveFailed,
                AppResources.OK);
        }
        finally
        {
            NewCommentEntry.IsEnabled = true;
            SendCommentButton.IsEnabled = true;
            SelectPhotoButton.IsEnabled = true;
            NewCommentEntry.Focus();
        }
    }

    async void OnSelectPhotoClicked(object? sender, EventArgs e)
    {
        try
        {
            // The sheet returns the text of the tapped button, which is compared with the same
            // localized strings below.
            var action = await DisplayActionSheetAsync(
                AppResources.TransportAddPhotoTitle,
                AppResources.Cancel,
                null,
                AppResources.Camera,
                AppResources.Gallery);

            if (string.IsNullOrWhiteSpace(action) || action == AppResources.Cancel)
                return;

            FileResult? photo = null;

            if (action == AppResources.Camera)
            {
                if (!MediaPicker.Default.IsCaptureSupported)
                {
                    await DisplayAlertAsync(
                        AppResources.Camera,
                        AppResources.TransportPhotoNotSupportedMessage,
                        AppResources.OK);

                    return;
                }

                photo = await MediaPicker.Default.CapturePhotoAsync();
            }
            else if (action == AppResources.Gallery)
            {
                // A selection limit of 1 keeps at most one photo; an empty result leaves photo
                // null and the method returns.
                var photos = await MediaPicker.Default.PickPhotosAsync(
                    new MediaPickerOptions
                    {
                        SelectionLimit = 1
                    });

                if (photos.Count > 0)
                    photo = photos[0];
            }

            if (photo is null)
                return;

            _selectedPhoto = photo;

            SelectedPhotoNameLabel.Text = photo.FileName;

            // Otetaan kuva hetkeksi replay-streamiin ja sitten heti ulos MediaPicker-contextista.
            using var stream = await photo.OpenReadAsync();

            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);

            // The bytes are held in an array so the preview factory can build a fresh stream on
            // each call, after both streams here are disposed.
            var imageBytes = memoryStream.ToArray();

            SelectedPhotoImage.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
            SelectedPhotoBorder.IsVisible = true;
        }
        catch (FeatureNotSupportedException)
        {
            await DisplayAlertAsync(
                AppResources.Photo,
                AppResources.TransportPhotoNotSupportedMessage,
                AppResources.OK);
        }
        catch (PermissionException)
        {
            await DisplayAlertAsync(
                AppResources.Permission,
                AppResources.TransportPhotoPermissionDeniedMessage,
                AppResources.OK);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TransportRequestCommentsPage: photo selection failed.");

            await DisplayAlertAsync(
                AppResources.Error,
                AppResources.TransportPhotoSelectionFailedMessage,
                AppResources.OK);
        }
    }

    void OnRemovePhotoClicked(object? sender, EventArgs e)
    {
        ClearSelectedPhoto();
    }

    /// <summary>
    /// Compresses the picked photo with ImageCompressionService, which yields a file path and a
    /// content type, and moves that file into attachment storage under the company, the "transport"
    /// module and the attachment id. The size is read after the move, and the user's file name is
    /// kept only as metadata. If the move fails, both the compressed file and any destination file
    /// are deleted before rethrowing.
    /// </summary>
    async Task<SavedTransportPhoto> SaveSelectedPhotoAsync(
    FileResult photo,
    string companyId,
    string attachmentLocalId)
    {
        if (photo is null)
            throw new ArgumentNullException(nameof(photo));

        if (string.IsNullOrWhiteSpace(companyId))
            throw new ArgumentException("companyId is required.", nameof(companyId));

        if (string.IsNullOrWhiteSpace(attachmentLocalId))
            throw new ArgumentException("attachmentLocalId is required.", nameof(attachmentLocalId));

        // Falls back to "photo.jpg" when the picker gives no name.
        var originalFileName = string.IsNullOrWhiteSpace(photo.FileName)
            ? "photo.jpg"
            : photo.FileName;

        using var sourceStream = await photo.OpenReadAsync();

        var compressionService = new Fennorio.Services.ImageCompressionService();

        var compressed = await compressionService.CompressImageForUploadAsync(
            sourceStream,
            originalFileName);

        // The "N" format gives 32 hex digits with no hyphens, for example a name like 3f2a…9c.jpg,
        // whatever name the photo had.
        var storedFileName = $"{Guid.NewGuid():N}.jpg";

        var relativePath = AttachmentStoragePath.BuildRelative(
            companyId,
            module: "transport",
            attachmentId: attachmentLocalId,
            fileName: storedFileName);

        var destinationPath = AttachmentStoragePath.Resolve(relativePath);

        var destinationDirectory = Path.GetDirectoryName(destinationPath);

        if (!string.IsNullOrWhiteSpace(destinationDirectory))
            Directory.CreateDirectory(destinationDirectory);

        try
        {
            // File.Move without overwrite throws if the destination exists, which sends the flow
            // into the cleanup below.
            File.Move(compressed.absolutePath, destinationPath);

            var fileInfo = new FileInfo(destinationPath);

            return new SavedTransportPhoto
            {
                LocalPath = destinationPath,
                OriginalFileName = originalFileName,
                ContentType = compressed.contentType,
                SizeBytes = fileInfo.Length
            };
        }
        catch
        {
            if (File.Exists(compressed.absolutePath))
                File.Delete(compressed.absolutePath);

            if (File.Exists(destinationPath))
                File.Delete(destinationPath);

            throw;
        }
    }

    /// <summary>
    /// Opens the full-size stored photo, not its thumbnail, in a modal viewer. The tap is ignored
    /// unless the sender is an Image bound to a TransportCommentRow whose attachment file exists.
    /// </summary>
    async void OnCommentPhotoTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.Image image)
            return;

        if (image.BindingContext is not Fennorio.Models.Transport.TransportCommentRow comment)
            return;

        var photoPath = comment.Attachment?.LocalPath;

        if (string.IsNullOrWhiteSpace(photoPath))
            return;

        if (!System.IO.File.Exists(photoPath))
            return;

        var viewerPage = new TransportPhotoViewerPage
        {
            PhotoPath = photoPath
        };

        await Navigation.PushModalAsync(viewerPage);
    }

    /// <summary>
    /// Writes "&lt;name&gt;_thumb.jpg" into a "thumbnails" folder beside the photo and reuses an
    /// existing one without checking whether it is current. Returns null when the original is
    /// missing. Returns the original path when there is no directory or when decoding, resizing or
    /// encoding fails. The image work runs on the thread pool.
    /// </summary>
    async Task<string?> CreateThumbnailIfNeededAsync(string? originalPath)
    {
        if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
            return null;

        var directory = Path.GetDirectoryName(originalPath);

        if (string.IsNullOrWhiteSpace(directory))
            return originalPath;

        var thumbnailDirectory = Path.Combine(directory, "thumbnails");

        Directory.CreateDirectory(thumbnailDirectory);

        var fileName = Path.GetFileNameWithoutExtension(originalPath);

        var thumbnailPath = Path.Combine(
            thumbnailDirectory,
            fileName + "_thumb.jpg");

        if (File.Exists(thumbnailPath))
            return thumbnailPath;

        return await Task.Run(() =>
        {
            using var original = SKBitmap.Decode(originalPath);

            if (original == null || original.Width <= 0 || original.Height <= 0)
                return originalPath;

            const int maxThumbnailSize = 720;

            // Picks the smaller of the two ratios so both sides fit in 720; for example, 4000×3000
            // gives min(0.18, 0.24) = 0.18, or about 720×540.
            var scale = Math.Min(
                (float)maxThumbnailSize / original.Width,
                (float)maxThumbnailSize / original.Height);

            // Smaller images are not enlarged: 600×400 gives 1.2, which is capped to 1.
            scale = Math.Min(scale, 1f);

            // Keeps every side at least 1 px; for example, a 10000×5 strip scaled by 0.072 would
            // otherwise have a height of 0.
            var width = Math.Max(1, (int)(original.Width * scale));
            var height = Math.Max(1, (int)(original.Height * scale));

            using var resized = original.Resize(
                new SKImageInfo(width, height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

            if (resized == null)
                return originalPath;

            using var image = SKImage.FromBitmap(resized);
            // JPEG at quality 80, whatever the format of the original.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 80);

            if (data == null)
                return originalPath;

            // File.Create overwrites any partial file that has the same name.
            using var destination = File.Create(thumbnailPath);
            data.SaveTo(destination);

            return thumbnailPath;
        });
    }

    /// <summary>
    /// Forgets the pending photo and hides its preview; the stored file, if any, is untouched.
    /// </summary>
    void ClearSelectedPhoto()
    {
        _selectedPhoto = null;

        SelectedPhotoImage.Source = null;
        SelectedPhotoNameLabel.Text = "";
        SelectedPhotoBorder.IsVisible = false;
    }

    /// <summary>
    /// Carries the stored file's details from SaveSelectedPhotoAsync to the attachment row;
    /// ContentType has no default, unlike the string properties above it.
    /// </summary>
    sealed class SavedTransportPhoto
    {
        public string LocalPath { get; init; } = "";
        public string OriginalFileName { get; init; } = "";
        public string ContentType { get; init; }
        public long SizeBytes { get; init; }
    }
}
