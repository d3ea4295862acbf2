/*
 * Prepares a photo for upload by re-encoding it with SkiaSharp into a new file in the app data
 * "upload" folder. The path overload opens the source, calls the stream overload, and wraps the
 * result and the written file's length in a PreparedImage, which deconstructs into path, size and
 * content type. The stream overload buffers the input, rotates or flips the bitmap to match its
 * encoded origin, downscales it and writes JPEG. Input Skia cannot decode is copied unchanged as
 * application/octet-stream.
 */
using SkiaSharp;

namespace Fennorio.Services;

public sealed class PreparedImage
{
    public string FilePath { get; init; } = string.Empty;
    public string ContentType { get; init; } = "image/jpeg";
    public long FileSizeBytes { get; init; }

    public void Deconstruct(out string filePath, out long fileSizeBytes, out string contentType)
    {
        filePath = FilePath;
        fileSizeBytes = FileSizeBytes;
        contentType = ContentType;
    }
}

// Scales a photo down to at most MaxSide pixels on its long side and writes it as JPEG into a temporary file.
public sealed class ImageCompressionService
{
    private const int MaxSide = 1600;
    private const int JpegQuality = 80;

    public async Task<PreparedImage> CompressImageForUploadAsync(string sourcePath)
    {
        await using var source = File.OpenRead(sourcePath);
        var (absolutePath, contentType) = await CompressImageForUploadAsync(source, Path.GetFileName(sourcePath)).ConfigureAwait(false);
        return new PreparedImage { FilePath = absolutePath, ContentType = contentType, FileSizeBytes = new FileInfo(absolutePath).Length };
    }

    public async Task<(string absolutePath, string contentType)> CompressImageForUploadAsync(Stream source, string originalFileName)
    {
        // The bytes are buffered because they are needed twice: once for decoding and, if decoding
        // fails, for the raw copy.
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer).ConfigureAwait(false);
        var bytes = buffer.ToArray();

        var folder = Path.Combine(FileSystem.AppDataDirectory, "upload");
        // Each output gets a fresh GUID name, so earlier files are never overwritten, and none are
        // removed here.
        Directory.CreateDirectory(folder);

        using var codec = SKCodec.Create(new SKMemoryStream(bytes));
        using var bitmap = codec is null ? null : SKBitmap.Decode(codec);
        if (bitmap is null)
        {
            // Not an image Skia can read: send the file as it is.
            var rawPath = Path.Combine(folder, $"{Guid.NewGuid():N}{Path.GetExtension(originalFileName)}");
            await File.WriteAllBytesAsync(rawPath, bytes).ConfigureAwait(false);
            return (rawPath, "application/octet-stream");
        }

        // ApplyOrigin returns null for an upright or unlisted origin, so upright falls back to the
        // decoded bitmap. codec cannot be null here, because a null codec gives a null bitmap
        // above.
        using var oriented = ApplyOrigin(bitmap, codec!.EncodedOrigin);
        var upright = oriented ?? bitmap;

        // The scale never exceeds 1, so smaller images keep their size. For example, 4000x3000
        // gives 1600/4000 = 0.4 and a 1600x1200 result, while 1200x900 gives 1.0 and no resize.
        var scale = Math.Min(1.0, (double)MaxSide / Math.Max(upright.Width, upright.Height));
        using var scaled = scale < 1.0
            ? upright.Resize(new SKImageInfo((int)(upright.Width * scale), (int)(upright.Height * scale)), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            : null;
        using var image = SKImage.FromBitmap(scaled ?? upright);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);

        var path = Path.Combine(folder, $"{Guid.NewGuid():N}.jpg");
        await using (var output = File.Create(path))
            data.SaveTo(output);

        return (path, "image/jpeg");
    }

    private static SKBitmap? ApplyOrigin(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        // Each matrix moves the source into the output, and the width or height in the translation
        // slots shifts the flipped or rotated image back into non-negative coordinates. For
        // example, TopRight maps x to w - x, a horizontal mirror.
        float w = bitmap.Width, h = bitmap.Height;
        SKMatrix? matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            _ => null
        };
        if (matrix is null)
            return null;

        // The four origins that turn the image by a quarter swap the output's width and height.
        // For example, a 4000x3000 source with RightTop gives a 3000x4000 bitmap, mapping x to h -
        // y and y to x.
        var swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var result = new SKBitmap(swap ? bitmap.Height : bitmap.Width, swap ? bitmap.Width : bitmap.Height, bitmap.ColorType, bitmap.AlphaType);
        using var canvas = new SKCanvas(result);
        canvas.SetMatrix(matrix.Value);
        canvas.DrawBitmap(bitmap, 0, 0);
        return result;
    }
}
