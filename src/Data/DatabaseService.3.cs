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
    public async Task<bool> EnsureTransportAttachmentExistsLocallyAsync(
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

        if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
            return false;

        var bytes = await api.DownloadAttachmentAsync(attachmentId, ct).ConfigureAwait(false);

        var safeFileName = string.IsNullOrWhiteSpace(fileName)
            ? $"attachment.bin"
            : fileName;

        foreach (var c in Path.GetInvalidFileNameChars())
            safeFileName = safeFileName.Replace(c, '_');

        var newPath = AttachmentStoragePath.GetFilePath(companyId, "tickets", attachmentId, safeFileName);

        var dir = Path.GetDirectoryName(newPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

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
            cmdUpdate.Parameters.AddWithValue("@updated_at_utc", DateTime.UtcNow.ToString("o"));
            cmdUpdate.Parameters.AddWithValue("@company_id", companyId);
            cmdUpdate.Parameters.AddWithValue("@id", attachmentId);

            var rows = await cmdUpdate.ExecuteNonQueryAsync(ct);
            return rows > 0;
        }
    }

    public async Task<TransportRequestRow[]> GetTransportRequestsAsync(int limit = 300)
{
    await using var conn = new SqliteConnection($"Data Source={DbPath}");
    await conn.OpenAsync();

    var list = new List<TransportRequestRow>();

    await using var cmd = conn.CreateCommand();
    cmd.CommandText = """
        SELECT *
        FROM transport_requests
        WHERE deleted_at_utc IS NULL
        ORDER BY id DESC
        LIMIT @limit;
        """;
    cmd.Parameters.AddWithValue("@limit", limit);

    await using var r = await cmd.ExecuteReaderAsync();
    while (await r.ReadAsync())
    {
        var row = new TransportRequestRow
        {
            Id = r["id"]?.ToString() ?? "",

            CompanyId = r["company_id"]?.ToString() ?? "",
            UserSubscriptionId = r["user_subscription_id"]?.ToString() ?? "",

            CategoryId = r["category_id"]?.ToString() ?? "",
            RequestDate = r["request_date"]?.ToString() ?? "",
            Time = r["time"]?.ToString() ?? "",
            Destination = r["destination"]?.ToString() ?? "",
            Description = r["description"]?.ToString() ?? "",
            AttachmentId = r["attachment_id"]?.ToString() ?? "",

            Kilometers = r["kilometers"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["kilometers"]),
            Points = r["points"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["points"]),

            StartLocation = r["start_location"]?.ToString() ?? "",
            EndLocation = r["end_location"]?.ToString() ?? "",

            ProcessState = r["process_state"]?.ToString() ?? Fennorio.Services.TransportProcessState.Draft,

            LocalPath = r["local_path"] == DBNull.Value ? null : r["local_path"]?.ToString(),

            CreatedAtUtc = r["created_at_utc"]?.ToString() ?? "",
            UpdatedAtUtc = r["updated_at_utc"]?.ToString() ?? "",
            DeletedAtUtc = r["deleted_at_utc"] is DBNull ? null : r["deleted_at_utc"]?.ToString(),
            LastSyncedAtUtc = r["last_synced_at_utc"] is DBNull ? null : r["last_synced_at_utc"]?.ToString()
        };
        list.Add(row);
    }
    return list.ToArray();
}
}
