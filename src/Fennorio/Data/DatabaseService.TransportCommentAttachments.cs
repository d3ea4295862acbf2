/*
 * Lists the attachments linked to one transport comment, limited to the company of the current
 * session. It first reads the company id from the newest session row that is not soft-deleted and
 * fails if there is none. It then selects the matching transport_attachments rows, most recently
 * updated first. Each row is mapped into a TransportAttachmentRow, and the rows are returned as an
 * array.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using Fennorio.Models.Transport;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<TransportAttachmentRow[]> GetTransportCommentAttachmentsByCommentIdAsync(string transportCommentId)
    {
        // One connection per call, shared by the company lookup and the attachment query and
        // disposed on return.
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";

        using (var cmdCompany = conn.CreateCommand())
        {
            cmdCompany.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var result = await cmdCompany.ExecuteScalarAsync();
            // A missing session row gives null and a NULL company_id gives DBNull, which prints as
            // empty, so either one triggers the exception below.
            companyId = result?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        using var cmd = conn.CreateCommand();

        // There is no deleted_at_utc filter, so soft-deleted attachments are included. Ordering by
        // updated_at_utc DESC puts the latest change first, and no LIMIT applies.
        cmd.CommandText = @"
SELECT
    id,
    company_id,
    transport_task_id,
    transport_comment_id,
    original_file_name,
    stored_file_name,
    local_file_path,
    remote_blob_name,
    extension,
    content_type,
    size_bytes,
    sha256,
    sync_state,
    version,
    created_at_utc,
    updated_at_utc,
    deleted_at_utc
FROM transport_attachments
WHERE company_id = @company_id
  AND transport_comment_id = @transport_comment_id
ORDER BY updated_at_utc DESC;";

        cmd.Parameters.AddWithValue("@company_id", companyId);
        // An id belonging to another company, or with no attachments, simply matches no rows.
        cmd.Parameters.AddWithValue("@transport_comment_id", transportCommentId);

        using var reader = await cmd.ExecuteReaderAsync();

        var list = new List<TransportAttachmentRow>();

        while (await reader.ReadAsync())
        {
            // The three timestamps are read as raw strings, with NULL kept as null, before the
            // parse helpers turn them into values.
            var createdAtRaw = reader.IsDBNull(reader.GetOrdinal("created_at_utc"))
                ? null
                : reader.GetString(reader.GetOrdinal("created_at_utc"));

            var updatedAtRaw = reader.IsDBNull(reader.GetOrdinal("updated_at_utc"))
                ? null
                : reader.GetString(reader.GetOrdinal("updated_at_utc"));

            var deletedAtRaw = reader.IsDBNull(reader.GetOrdinal("deleted_at_utc"))
                ? null
                : reader.GetString(reader.GetOrdinal("deleted_at_utc"));

            // Optional text columns fall back to "", except transport_comment_id and
            // remote_blob_name, which stay null. The id, company, task, size, sync_state and
            // version columns have no null check and would throw on NULL.
            list.Add(new TransportAttachmentRow
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                CompanyId = reader.GetString(reader.GetOrdinal("company_id")),
                TransportTaskId = reader.GetString(reader.GetOrdinal("transport_task_id")),
                TransportCommentId = reader.IsDBNull(reader.GetOrdinal("transport_comment_id"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("transport_comment_id")),
                OriginalFileName = reader.IsDBNull(reader.GetOrdinal("original_file_name"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("original_file_name")),
                StoredFileName = reader.IsDBNull(reader.GetOrdinal("stored_file_name"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("stored_file_name")),
                LocalFilePath = reader.IsDBNull(reader.GetOrdinal("local_file_path"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("local_file_path")),
                RemoteBlobName = reader.IsDBNull(reader.GetOrdinal("remote_blob_name"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("remote_blob_name")),
                Extension = reader.IsDBNull(reader.GetOrdinal("extension"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("extension")),
                ContentType = reader.IsDBNull(reader.GetOrdinal("content_type"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("content_type")),
                SizeBytes = reader.GetInt64(reader.GetOrdinal("size_bytes")),
                Sha256 = reader.IsDBNull(reader.GetOrdinal("sha256"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("sha256")),
                SyncState = reader.GetInt32(reader.GetOrdinal("sync_state")),
                Version = reader.GetInt32(reader.GetOrdinal("version")),
                CreatedAtUtc = ParseUtc(createdAtRaw),
                UpdatedAtUtc = ParseUtc(updatedAtRaw),
                DeletedAtUtc = ParseNullableUtc(deletedAtRaw)
            });
        }

        // Returns an empty array, not null, when nothing matches.
        return list.ToArray();
    }
}
