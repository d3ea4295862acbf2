/*
 * Builds and converts paths for attachment files kept under the app data directory, laid out as
 * attachments/companyId/module/attachmentId/fileName. Each getter checks its arguments and builds
 * on the level above it, so the absolute getters and BuildRelative give the same layout. Resolve
 * turns a stored path into an absolute one under app data, and ToStoredPath does the reverse when
 * the file lies inside app data.
 */
using Microsoft.Maui.Storage;

namespace Fennorio.Services.Attachments;

public static class AttachmentStoragePath
{
    public static string GetAttachmentsRoot()
        => Path.Combine(FileSystem.AppDataDirectory, "attachments");

    public static string GetCompanyRoot(string companyId)
    {
        ValidateRequired(companyId, nameof(companyId));

        return Path.Combine(GetAttachmentsRoot(), companyId);
    }

    public static string GetModuleRoot(string companyId, string module)
    {
        ValidateRequired(companyId, nameof(companyId));
        ValidateRequired(module, nameof(module));

        return Path.Combine(GetCompanyRoot(companyId), module);
    }

    public static string GetAttachmentRoot(
        string companyId,
        string module,
        string attachmentId)
    {
        ValidateRequired(companyId, nameof(companyId));
        ValidateRequired(module, nameof(module));
        ValidateRequired(attachmentId, nameof(attachmentId));

        return Path.Combine(
            GetModuleRoot(companyId, module),
            attachmentId);
    }

    public static string GetFilePath(
        string companyId,
        string module,
        string attachmentId,
        string fileName)
    {
        // Only fileName is checked here because GetAttachmentRoot checks the other three.
        ValidateRequired(fileName, nameof(fileName));

        // Path.GetFileName drops any folder part of fileName, so "sub/a.pdf" becomes "a.pdf" and
        // no subfolders are added.
        return Path.Combine(
            GetAttachmentRoot(companyId, module, attachmentId),
            Path.GetFileName(fileName));
    }

    public static string BuildRelative(
        string companyId,
        string module,
        string attachmentId,
        string fileName)
    {
        ValidateRequired(companyId, nameof(companyId));
        ValidateRequired(module, nameof(module));
        ValidateRequired(attachmentId, nameof(attachmentId));
        ValidateRequired(fileName, nameof(fileName));

        // Same layout as GetFilePath without the app data prefix, so Resolve(BuildRelative(...))
        // equals GetFilePath(...) for the same inputs.
        string[] parts =
        [
            "attachments",
            companyId,
            module,
            attachmentId,
            Path.GetFileName(fileName)
        ];

        return Path.Combine(parts);
    }

    public static string Resolve(string relativePath)
    {
        ValidateRequired(relativePath, nameof(relativePath));

        // When relativePath is rooted, Path.Combine returns it unchanged, so absolute values kept
        // by ToStoredPath still resolve.
        return Path.Combine(FileSystem.AppDataDirectory, relativePath);
    }

    public static string ToStoredPath(string localPath)
    {
        ValidateRequired(localPath, nameof(localPath));

        // Relative input is returned unchanged.
        if (!Path.IsPathRooted(localPath))
            return localPath;

        var relative = Path.GetRelativePath(FileSystem.AppDataDirectory, localPath);
        // A path outside app data gives a result starting with "..", and a path on another root
        // comes back rooted; both keep the absolute path. Example: appdata/attachments/c/m/a/f.pdf
        // becomes attachments/c/m/a/f.pdf.
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? localPath : relative;
    }

    private static void ValidateRequired(string value, string parameterName)
    {
        // Null, empty or whitespace values throw an ArgumentException naming the parameter.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{parameterName} is required.", parameterName);
    }
}
