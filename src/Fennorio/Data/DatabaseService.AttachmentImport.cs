/*
 * Merges a batch of attachment records from the server API into the local SQLite attachments table
 * for the current session's company. The company id comes from the most recently updated live
 * session row. Each record's server ticket id is mapped to a local ticket id. The record is then
 * matched by client local id with an UPDATE, and if nothing matches it is inserted keyed on its
 * server id, with an upsert on id conflict. All writes share one transaction that is committed
 * only after every record is processed, so an exception leaves none of the batch applied.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Imports remote attachments from the server API into local state.
    /// This only writes server-side file metadata/storage references.
    /// It does NOT download actual file content bytes.
    /// </summary>
    public async Task ImportRemoteAttachmentsAsync(IEnumerable<AttachmentApiDto> remoteAttachments)
    {
        // A new connection is opened per call; leaving the method early disposes the uncommitted
        // transaction before the connection.
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        var companyId = "";

        await using (var companyCommand = connection.CreateCommand())
        {
            // The session lookup runs before the transaction begins; when several live sessions
            // exist, the newest updated_at_utc wins.
            companyCommand.CommandText = """
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;
""";

            var companyScalar = await companyCommand.ExecuteScalarAsync();
            companyId = companyScalar?.ToString() ?? "";
        }

        // A blank company id stops the import before any write, since every later query filters or
        // writes by it.
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        // Each command below is given this transaction, cast to SqliteTransaction, so that all
        // reads and writes run inside it.
        await using var transaction = await connection.BeginTransactionAsync();

        foreach (var remoteAttachment in remoteAttachments)
        {
            var serverId = remoteAttachment.Id;

            // Fallback example: a record with Id "s1" and a blank ClientLocalId is matched by
            // client_local_id "s1" and inserted with that value.
            var clientLocalId = string.IsNullOrWhiteSpace(remoteAttachment.ClientLocalId)
                ? serverId
                : remoteAttachment.ClientLocalId;

            // Timestamps are stored as round-trip "o" strings; createdAtUtc is used only by the
            // insert, because the update leaves created_at_utc untouched.
            var createdAtUtc = remoteAttachment.CreatedAtUtc.ToString("o");
            var updatedAtUtc = remoteAttachment.UpdatedAtUtc.ToString("o");
            var deletedAtUtc = remoteAttachment.DeletedAtUtc?.ToString("o");

            string? localTicketId = null;

            await using (var ticketCommand = connection.CreateCommand())
            {
                ticketCommand.Transaction = (SqliteTransaction)transaction;
                // Soft-deleted local tickets are not matched, so an attachment that points to one
                // fails the whole batch.
                ticketCommand.CommandText = """
SELECT id
FROM tickets
WHERE company_id = @company_id
  AND server_id = @server_ticket_id
  AND deleted_at_utc IS NULL
LIMIT 1;
""";

                ticketCommand.Parameters.AddWithValue("@company_id", companyId);
                ticketCommand.Parameters.AddWithValue("@server_ticket_id", remoteAttachment.TicketId);

                var ticketScalar = await ticketCommand.ExecuteScalarAsync();
                localTicketId = ticketScalar?.ToString();
            }

            // Throwing here, inside the open transaction, discards the rows already written for
            // earlier records in this batch.
            if (string.IsNullOrWhiteSpace(localTicketId))
            {
                throw new InvalidOperationException(
                    $"Local ticket not found for remote attachment ticketId={remoteAttachment.TicketId}.");
            }

            await using (var updateCommand = connection.CreateCommand())
            {
                updateCommand.Transaction = (SqliteTransaction)transaction;
                // Matching on company_id and client_local_id lets a row created locally adopt its
                // server id. Setting sync_state and retry_count to 0 and last_error to NULL resets
                // any earlier upload state, the same values the insert writes.
                updateCommand.CommandText = """
UPDATE attachments
SET
    server_id = @server_id,
    ticket_id = @ticket_id,
    created_by_user_id = @created_by_user_id,
    file_name = @file_name,
    content_type = @content_type,
    storage_path = @storage_path,
    sha256 = @sha256,
    size_bytes = @size_bytes,
    updated_at_utc = @updated_at_utc,
    deleted_at_utc = @deleted_at_utc,
    sync_state = 0,
    retry_count = 0,
    last_error = NULL,
    version = @version
WHERE company_id = @company_id
  AND client_local_id = @client_local_id;
""";

                updateCommand.Parameters.AddWithValue("@server_id", serverId);
                updateCommand.Parameters.AddWithValue("@ticket_id", localTicketId);
                // Blank or whitespace user ids are stored as NULL rather than as empty strings;
                // other nullable text fields map to NULL through DBNull.
                updateCommand.Parameters.AddWithValue(
                    "@created_by_user_id",
                    string.IsNullOrWhiteSpace(remoteAttachment.CreatedByUserId)
                        ? DBNull.Value
                        : remoteAttachment.CreatedByUserId);
                updateCommand.Parameters.AddWithValue("@file_name", remoteAttachment.FileName ?? (object)DBNull.Value);
                updateCommand.Parameters.AddWithValue("@content_type", remoteAttachment.ContentType ?? (object)DBNull.Value);
                updateCommand.Parameters.AddWithValue("@storage_path", remoteAttachment.StoragePath ?? (object)DBNull.Value);
                updateCommand.Parameters.AddWithValue("@sha256", remoteAttachment.Sha256 ?? (object)DBNull.Value);
                updateCommand.Parameters.AddWithValue("@size_bytes", remoteAttachment.SizeBytes);
                updateCommand.Parameters.AddWithValue("@updated_at_utc", updatedAtUtc);
                updateCommand.Parameters.AddWithValue("@deleted_at_utc", deletedAtUtc ?? (object)DBNull.Value);
                updateCommand.Parameters.AddWithValue("@version", remoteAttachment.Version);
                updateCommand.Parameters.AddWithValue("@company_id", companyId);
                updateCommand.Parameters.AddWithValue("@client_local_id", clientLocalId);

                var updatedRows = await updateCommand.ExecuteNonQueryAsync();
                // Any matched row finishes this record; continue skips the insert, and the using
                // block still disposes the command.
                if (updatedRows > 0)
                    continue;
            }

            await using (var insertCommand = connection.CreateCommand())
            {
                insertCommand.Transaction = (SqliteTransaction)transaction;
                // The server id becomes the local primary key. If a row with that id already
                // exists under another client local id, ON CONFLICT overwrites it, including
                // client_local_id. local_path and remote_url are NULL on a fresh insert but are
                // left out of the conflict update, so an existing row keeps them.
                insertCommand.CommandText = """
INSERT INTO attachments
(
    id,
    company_id,
    ticket_id,
    created_by_user_id,
    file_name,
    content_type,
    local_path,
    remote_url,
    storage_path,
    server_id,
    client_local_id,
    sha256,
    size_bytes,
    created_at_utc,
    updated_at_utc,
    deleted_at_utc,
    sync_state,
    retry_count,
    last_error,
    version
)
VALUES
(
    @id,
    @company_id,
    @ticket_id,
    @created_by_user_id,
    @file_name,
    @content_type,
    NULL,
    NULL,
    @storage_path,
    @server_id,
    @client_local_id,
    @sha256,
    @size_bytes,
    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,
    0,
    0,
    NULL,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    ticket_id = excluded.ticket_id,
    created_by_user_id = excluded.created_by_user_id,
    file_name = excluded.file_name,
    content_type = excluded.content_type,
    storage_path = excluded.storage_path,
    server_id = excluded.server_id,
    client_local_id = excluded.client_local_id,
    sha256 = excluded.sha256,
    size_bytes = excluded.size_bytes,
    created_at_utc = excluded.created_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    retry_count = excluded.retry_count,
    last_error = excluded.last_error,
    version = excluded.version;
""";

                insertCommand.Parameters.AddWithValue("@id", serverId);
                insertCommand.Parameters.AddWithValue("@company_id", companyId);
                insertCommand.Parameters.AddWithValue("@ticket_id", localTicketId);
                insertCommand.Parameters.AddWithValue(
                    "@created_by_user_id",
                    string.IsNullOrWhiteSpace(remoteAttachment.CreatedByUserId)
                        ? DBNull.Value
                        : remoteAttachment.CreatedByUserId);
                insertCommand.Parameters.AddWithValue("@file_name", remoteAttachment.FileName ?? (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@content_type", remoteAttachment.ContentType ?? (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@storage_path", remoteAttachment.StoragePath ?? (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@server_id", serverId);
                insertCommand.Parameters.AddWithValue("@client_local_id", clientLocalId);
                insertCommand.Parameters.AddWithValue("@sha256", remoteAttachment.Sha256 ?? (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@size_bytes", remoteAttachment.SizeBytes);
                insertCommand.Parameters.AddWithValue("@created_at_utc", createdAtUtc);
                insertCommand.Parameters.AddWithValue("@updated_at_utc", updatedAtUtc);
                insertCommand.Parameters.AddWithValue("@deleted_at_utc", deletedAtUtc ?? (object)DBNull.Value);
                insertCommand.Parameters.AddWithValue("@version", remoteAttachment.Version);

                // No row count is checked here: the statement either writes one row or throws.
                await insertCommand.ExecuteNonQueryAsync();
            }
        }

        // Nothing is committed until the whole loop has finished; an empty input commits an empty
        // transaction.
        await transaction.CommitAsync();
    }
}
