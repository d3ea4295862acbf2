/*
 * Ensures a ticket attachment's file exists on local disk, downloading it only when needed. The
 * company comes from the newest undeleted session row, and the attachment's stored local path is
 * looked up for that company. If that file exists, the method stops there. Otherwise it downloads
 * the bytes through the API client, writes them under a path built from company, "tickets",
 * attachment id and a cleaned file name, and records that path on the attachment row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Fennorio.Services;
using Fennorio.Services.Attachments;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Returns false when the file was already present, or when the update matched no undeleted
    /// attachment row even though a download was written; returns true only once the new path is
    /// saved.
    /// </summary>
    public async Task<bool> EnsureAttachmentExistsLocallyAsync(
    ApiClient api,
    string attachmentId,
    string fileName,
    CancellationToken ct = default)
    {
        if (api == null)
            throw new ArgumentNullException(nameof(api));

        if (string.IsNullOrWhiteSpace(attachmentId))
            throw new ArgumentException("attachmentId is required.", nameof(attachmentId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync(ct);

        string companyId = "";
        string localPath = null;

        await using (var cmdSession = conn.CreateCommand())
        {
            // The most recently updated undeleted session decides the company; no row leaves
            // companyId empty, so the next check throws.
            cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var v = await cmdSession.ExecuteScalarAsync(ct);
            companyId = v?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var cmdPath = conn.CreateCommand())
        {
            cmdPath.CommandText = @"
SELECT local_path
FROM attachments
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL
LIMIT 1;";

            cmdPath.Parameters.AddWithValue("@company_id", companyId);
            cmdPath.Parameters.AddWithValue("@id", attachmentId);

            var v = await cmdPath.ExecuteScalarAsync(ct);
            localPath = v?.ToString();
        }

        // A stored path whose file is gone from disk falls through to a fresh download.
        if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
            return false;

        var bytes = await api.DownloadAttachmentAsync(attachmentId, ct).ConfigureAwait(false);

        var safeFileName = string.IsNullOrWhiteSpace(fileName)
            ? $"attachment.bin"
            : fileName;

        // Each character the platform forbids in file names becomes '_', so "a/b.pdf" is stored as
        // "a_b.pdf".
        foreach (var c in Path.GetInvalidFileNameChars())
            safeFileName = safeFileName.Replace(c, '_');

        var newPath = AttachmentStoragePath.GetFilePath(companyId, "tickets", attachmentId, safeFileName);

        var dir = Path.GetDirectoryName(newPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // The file is written before the row is updated, so it stays on disk even if the update
        // then matches nothing.
        await File.WriteAllBytesAsync(newPath, bytes, ct).ConfigureAwait(false);

        await using (var cmdUpdate = conn.CreateCommand())
        {
            cmdUpdate.CommandText = @"
UPDATE attachments
SET
    local_path = @local_path,
    updated_at_utc = @updated_at_utc
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL;";

            cmdUpdate.Parameters.AddWithValue("@local_path", newPath);
            // The round-trip "o" format stores the time as ISO 8601 text.
            cmdUpdate.Parameters.AddWithValue("@updated_at_utc", DateTime.UtcNow.ToString("o"));
            cmdUpdate.Parameters.AddWithValue("@company_id", companyId);
            cmdUpdate.Parameters.AddWithValue("@id", attachmentId);

            var rows = await cmdUpdate.ExecuteNonQueryAsync(ct);
            return rows > 0;
        }
    }

}
