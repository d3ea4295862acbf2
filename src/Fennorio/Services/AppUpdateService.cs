/*
 * Checks the update feed and downloads the package it names. AppUpdateCheckResult and
 * AppUpdateDownloadResult carry the outcome. Expected network, parsing and file failures come back
 * as a result with ErrorMessage set and Success false, not as exceptions. DownloadUpdateZipAsync
 * takes the check result and uses its DownloadUrl and LatestVersion.
 */
using System.Net.Http.Json;

namespace Fennorio.Services;

public sealed class AppUpdateCheckResult
{
    public bool Success { get; init; }
    public bool HasUpdate { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string? DownloadUrl { get; init; }
    public string? Notes { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class AppUpdateDownloadResult
{
    public bool Success { get; init; }
    public string? LocalFilePath { get; init; }
    public string? FolderPath { get; init; }
    public string? ErrorMessage { get; init; }
}

// Reads the update feed {version, apkUrl, zipUrl, notes} at App.UpdateFeedUrl and downloads the package it names.
public sealed class AppUpdateService
{
    /// <summary>
    /// One static client serves every instance. Its 60-second timeout surfaces as
    /// TaskCanceledException, which both methods catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static string GetCurrentVersionText() => AppInfo.VersionString;

    public async Task<AppUpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var current = GetCurrentVersionText();
        try
        {
            var feed = await Http.GetFromJsonAsync<UpdateFeed>(App.UpdateFeedUrl, ct).ConfigureAwait(false);
            // A missing feed or version is reported as a failed check, not as "no update".
            if (feed is null || string.IsNullOrWhiteSpace(feed.Version))
                return new AppUpdateCheckResult { CurrentVersion = current, ErrorMessage = "The update feed names no version." };

            // Android prefers the APK link and falls back to the ZIP; other platforms do the
            // reverse.
            var url = DeviceInfo.Platform == DevicePlatform.Android ? feed.ApkUrl ?? feed.ZipUrl : feed.ZipUrl ?? feed.ApkUrl;

            return new AppUpdateCheckResult
            {
                Success = true,
                HasUpdate = Version.TryParse(feed.Version, out var latest) && Version.TryParse(current, out var installed) && latest > installed,
                CurrentVersion = current,
                LatestVersion = feed.Version,
                DownloadUrl = string.IsNullOrWhiteSpace(url) ? null : new Uri(new Uri(App.UpdateFeedUrl), url).ToString(),
                Notes = feed.Notes
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or UriFormatException)
        {
            return new AppUpdateCheckResult { CurrentVersion = current, ErrorMessage = ex.Message };
        }
    }

    public async Task<AppUpdateDownloadResult> DownloadUpdateZipAsync(AppUpdateCheckResult update, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(update.DownloadUrl))
            return new AppUpdateDownloadResult { ErrorMessage = "The update has no download address." };

        try
        {
            var folder = Path.Combine(FileSystem.AppDataDirectory, "updates");
            Directory.CreateDirectory(folder);

            // The file name comes from the last segment of the download path. An empty segment
            // falls back to a name built from the latest version.
            var fileName = Path.GetFileName(new Uri(update.DownloadUrl).LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = $"Fennorio-{update.LatestVersion}.zip";

            var localPath = Path.Combine(folder, fileName);
            // The whole package is held in memory, then written. A file of the same name is
            // overwritten.
            var bytes = await Http.GetByteArrayAsync(update.DownloadUrl, ct).ConfigureAwait(false);
            await File.WriteAllBytesAsync(localPath, bytes, ct).ConfigureAwait(false);

            return new AppUpdateDownloadResult { Success = true, LocalFilePath = localPath, FolderPath = folder };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UriFormatException)
        {
            return new AppUpdateDownloadResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// GetFromJsonAsync uses web defaults, so camelCase feed keys such as apkUrl bind to these
    /// properties case-insensitively.
    /// </summary>
    private sealed class UpdateFeed
    {
        public string? Version { get; set; }
        public string? ApkUrl { get; set; }
        public string? ZipUrl { get; set; }
        public string? Notes { get; set; }
    }
}
