// Stand-in for Essentials MediaPicker: a photo is a file path the user types into a "file" dialog (empty answer = cancel).
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.Media;

public class MediaPickerOptions
{
    public int SelectionLimit { get; set; } = 1;
}

public interface IMediaPicker
{
    bool IsCaptureSupported { get; }
    Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null);
    Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null);
}

public static class MediaPicker
{
    public static IMediaPicker Default { get; } = new ConsoleMediaPicker();

    sealed class ConsoleMediaPicker : IMediaPicker
    {
        public bool IsCaptureSupported => true;
        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Ask("Capture photo");

        /// <summary>
        /// Options are not read and at most one file comes back, while MAUI lets the user pick up
        /// to SelectionLimit photos.
        /// </summary>
        public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null)
        {
            var one = await Ask("Pick photos");
            return one == null ? new List<FileResult>() : new List<FileResult> { one };
        }

        static async Task<FileResult?> Ask(string title)
        {
            var path = await HeadlessHost.ShowDialog(new PendingDialog { Kind = "file", Title = title, Message = "path of an image file" });
            return string.IsNullOrWhiteSpace(path) ? null : new FileResult(Path.GetFullPath(path.Trim()));
        }
    }
}
