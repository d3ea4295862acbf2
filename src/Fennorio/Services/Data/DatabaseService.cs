/*
 * Reads the live attachments of one transport comment from the local SQLite database, limited to
 * the company of the newest non-deleted session. One connection serves two steps in order: a
 * scalar query finds the company id, then a parameterised query selects that comment's
 * attachments. Each row is mapped column by column into a TransportAttachmentRow. The result is
 * ordered oldest first, with id breaking ties.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        public async Task<TransportAttachmentRow[]> GetTransportAttachmentsForCommentAsync(string transportCommentId)
        {
            // A null, empty or whitespace-only id throws before any connection is opened, so a bad
            // argument never comes back as an empty result.
            if (string.IsNullOrWhiteSpace(transportCommentId))
                throw new ArgumentException("transportCommentId is required.", nameof(transportCommentId));

            // The single connection is shared by both queries and is disposed by await using when
            // the method returns or throws.
            await using var conn = new SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            string companyId = "";
            {
                await using var commandCompanyId = conn.CreateCommand();
                // If several sessions are not deleted, only the one with the latest updated_at_utc
                // decides the company.
                commandCompanyId.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
                var result = await commandCompanyId.ExecuteScalarAsync();
                // When there is no session row the scalar is null, and when company_id is NULL it
                // is DBNull, whose ToString gives an empty string, so both cases reach the check
                // below as "".
                companyId = result?.ToString() ?? "";
            }

            // Without a company the attachment query could not be scoped, so the method throws
            // instead of returning an empty array.
            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            var resultList = new List<TransportAttachmentRow>();

            await using var command = conn.CreateCommand();
            // Soft-deleted attachments are left out, and id is a second sort key so that
            // attachments sharing a created_at_utc still come back in a fixed order.
            command.CommandText = @"
SELECT
    id,
    company_id,

    server_id,
    client_local_id,

    transport_comment_id,

    original_file_name,
    stored_file_name,
    content_type,

    size_bytes,
    sha256,

    local_path,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    retry_count,
    last_error,

    version
FROM transport_attachments
WHERE company_id = @company_id
  AND transport_comment_id = @transport_comment_id
  AND deleted_at_utc IS NULL
ORDER BY created_at_utc ASC, id ASC;";

            // Both values are bound as parameters, so the comment id is never spliced into the SQL
            // text.
            command.Parameters.AddWithValue("@company_id", companyId);
            command.Parameters.AddWithValue("@transport_comment_id", transportCommentId);

            await using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // id, client_local_id, transport_comment_id, size_bytes, created_at_utc,
                // updated_at_utc, sync_state, retry_count and version are read with no null check,
                // so a NULL in any of them makes the getter throw and the whole read fails. The
                // other nullable columns map NULL to null, and local_path is passed through
                // AttachmentStoragePath.Resolve before it is stored.
                resultList.Add(new TransportAttachmentRow
                {
                    Id = reader.GetString(reader.GetOrdinal("id")),
                    CompanyId = reader.IsDBNull(reader.GetOrdinal("company_id"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("company_id")),

                    ServerId = reader.IsDBNull(reader.GetOrdinal("server_id"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("server_id")),

                    ClientLocalId = reader.GetString(reader.GetOrdinal("client_local_id")),
                    TransportCommentId = reader.GetString(reader.GetOrdinal("transport_comment_id")),

                    OriginalFileName = reader.IsDBNull(reader.GetOrdinal("original_file_name"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("original_file_name")),

                    StoredFileName = reader.IsDBNull(reader.GetOrdinal("stored_file_name"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("stored_file_name")),

                    ContentType = reader.IsDBNull(reader.GetOrdinal("content_type"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("content_type")),

                    SizeBytes = reader.GetInt64(reader.GetOrdinal("size_bytes")),

                    Sha256 = reader.IsDBNull(reader.GetOrdinal("sha256"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("sha256")),

                    LocalPath = reader.IsDBNull(reader.GetOrdinal("local_path"))
                        ? null
                        : global::Fennorio.Services.Attachments.AttachmentStoragePath.Resolve(reader.GetString(reader.GetOrdinal("local_path"))),

                    CreatedAtUtc = ParseUtcDateTime(reader.GetString(reader.GetOrdinal("created_at_utc"))),
                    UpdatedAtUtc = ParseUtcDateTime(reader.GetString(reader.GetOrdinal("updated_at_utc"))),

                    DeletedAtUtc = reader.IsDBNull(reader.GetOrdinal("deleted_at_utc"))
                        ? null
                        : ParseUtcDateTime(reader.GetString(reader.GetOrdinal("deleted_at_utc"))),

                    SyncState = reader.GetInt32(reader.GetOrdinal("sync_state")),
                    RetryCount = reader.GetInt32(reader.GetOrdinal("retry_count")),

                    LastError = reader.IsDBNull(reader.GetOrdinal("last_error"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("last_error")),

                    Version = reader.GetInt32(reader.GetOrdinal("version"))
                });
            }

            // When no rows match, the result is an empty array, not null.
            return resultList.ToArray();
        }
    }
}
