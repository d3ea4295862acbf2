/*
 * Merges attachment records received from the server into the local SQLite table
 * transport_attachments, scoped to the company of the most recently updated session that is not
 * deleted. Each remote item is tied to a local transport comment by looking the server's comment
 * id up in either of two columns. Items with no id, no comment id or no matching comment are
 * skipped. A matching row is first updated by company and client_local_id; if none exists, an
 * insert is run that falls back to updating by primary key on conflict. All writes share one
 * transaction, committed only after the whole sequence is processed.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Because commit is the last step, an exception while enumerating the sequence or running any
    /// statement leaves the transaction uncommitted, and disposing it discards every row written so
    /// far.
    /// </summary>
    public async Task ApplyRemoteAttachmentsToLocalAsync(
        IEnumerable<TransportAttachmentApiDto> remoteAttachments)
    {
        if (remoteAttachments == null)
            throw new ArgumentNullException(nameof(remoteAttachments));

        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        // ExecuteScalar yields null when no session row exists and DBNull when company_id is NULL;
        // both become an empty string here, so either case reaches the exception below.
        string companyId = "";

        {
            await using var command = connection.CreateCommand();

            command.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var value = await command.ExecuteScalarAsync();
            companyId = value?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        // The transaction starts only after the session check, so a missing company throws before
        // anything is written.
        await using var transaction = await connection.BeginTransactionAsync();

        foreach (var item in remoteAttachments)
        {
            if (string.IsNullOrWhiteSpace(item.Id))
                continue;

            if (string.IsNullOrWhiteSpace(item.TransportCommentId))
                continue;

            string localTransportCommentId = "";

            {
                await using var command = connection.CreateCommand();

                // BeginTransactionAsync returns the base DbTransaction type, so it is cast.
                // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
                // transaction unless the command is assigned to it.
                command.Transaction = (SqliteTransaction)transaction;

                // The server's comment id is tried against both server_id and id, so a comment
                // resolves whether it carries the server id in server_id or uses it as its own id;
                // if the two columns match different rows, LIMIT 1 keeps one.
                command.CommandText = @"
SELECT id
FROM transport_comments
WHERE company_id = @company_id
  AND (
        server_id = @server_id
        OR id = @server_id
      )
LIMIT 1;";

                command.Parameters.AddWithValue("@company_id", companyId);
                command.Parameters.AddWithValue("@server_id", item.TransportCommentId);

                var value = await command.ExecuteScalarAsync();
                localTransportCommentId = value?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(localTransportCommentId))
                continue;

            string serverId = item.Id;

            // The local key prefers the client's id: ClientLocalId "abc" with Id "s1" gives "abc",
            // while a blank ClientLocalId gives "s1".
            string localAttachmentId = string.IsNullOrWhiteSpace(item.ClientLocalId)
                ? serverId
                : item.ClientLocalId;

            // The "o" format writes ISO 8601 round-trip text, so timestamps stored after UTC
            // conversion sort correctly as strings.
            string createdAtUtc = item.CreatedAtUtc.ToUniversalTime().ToString("o");
            string updatedAtUtc = item.UpdatedAtUtc.ToUniversalTime().ToString("o");

            string? deletedAtUtc = item.DeletedAtUtc.HasValue
                ? item.DeletedAtUtc.Value.ToUniversalTime().ToString("o")
                : null;

            int updatedRows = 0;

            {
                await using var command = connection.CreateCommand();

                command.Transaction = (SqliteTransaction)transaction;

                // The id and local_path columns are left out of this update, so a row's primary
                // key and any file path already recorded locally are kept. The sync fields are
                // reset because the row now mirrors the server.
                command.CommandText = @"
UPDATE transport_attachments
SET
    server_id = @server_id,
    transport_comment_id = @transport_comment_id,

    original_file_name = @original_file_name,
    stored_file_name = @stored_file_name,
    content_type = @content_type,

    size_bytes = @size_bytes,
    sha256 = @sha256,

    created_at_utc = @created_at_utc,
    updated_at_utc = @updated_at_utc,
    deleted_at_utc = @deleted_at_utc,

    sync_state = 0,
    retry_count = 0,
    last_error = NULL,

    version = @version
WHERE company_id = @company_id
  AND client_local_id = @client_local_id;";

                command.Parameters.AddWithValue("@server_id", serverId);
                command.Parameters.AddWithValue("@transport_comment_id", localTransportCommentId);
                command.Parameters.AddWithValue("@original_file_name",
                    item.OriginalFileName ?? (object)DBNull.Value);

                command.Parameters.AddWithValue("@stored_file_name",
                    item.StoredFileName ?? (object)DBNull.Value);

                command.Parameters.AddWithValue("@content_type",
                    item.ContentType ?? (object)DBNull.Value);

                command.Parameters.AddWithValue("@size_bytes", item.SizeBytes);
                command.Parameters.AddWithValue("@sha256", item.Sha256 ?? (object)DBNull.Value);

                command.Parameters.AddWithValue("@created_at_utc", createdAtUtc);
                command.Parameters.AddWithValue("@updated_at_utc", updatedAtUtc);
                command.Parameters.AddWithValue("@deleted_at_utc",
                    deletedAtUtc ?? (object)DBNull.Value);

                command.Parameters.AddWithValue("@version", item.Version);
                command.Parameters.AddWithValue("@company_id", companyId);
                command.Parameters.AddWithValue("@client_local_id", localAttachmentId);

                updatedRows = await command.ExecuteNonQueryAsync();
            }

            // ExecuteNonQuery returns the count of affected rows, so any positive value means an
            // existing row was updated and the insert is not needed.
            if (updatedRows > 0)
                continue;

            await using var insert = connection.CreateCommand();

            insert.Transaction = (SqliteTransaction)transaction;

            // A new row starts with a NULL local_path. If a row with the same id already exists
            // under another company or client_local_id, ON CONFLICT overwrites its fields instead
            // of failing, and it still leaves local_path as it was.
            insert.CommandText = @"
INSERT INTO transport_attachments
(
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
)
VALUES
(
    @id,
    @company_id,

    @server_id,
    @client_local_id,

    @transport_comment_id,

    @original_file_name,
    @stored_file_name,
    @content_type,

    @size_bytes,
    @sha256,

    NULL,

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
    server_id = excluded.server_id,
    client_local_id = excluded.client_local_id,
    transport_comment_id = excluded.transport_comment_id,
    original_file_name = excluded.original_file_name,
    stored_file_name = excluded.stored_file_name,
    content_type = excluded.content_type,
    size_bytes = excluded.size_bytes,
    sha256 = excluded.sha256,
    created_at_utc = excluded.created_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    retry_count = excluded.retry_count,
    last_error = excluded.last_error,
    version = excluded.version;";

            // id and client_local_id get the same value, so a later merge of this item finds the
            // row through the update step above.
            insert.Parameters.AddWithValue("@id", localAttachmentId);
            insert.Parameters.AddWithValue("@company_id", companyId);
            insert.Parameters.AddWithValue("@server_id", serverId);
            insert.Parameters.AddWithValue("@client_local_id", localAttachmentId);
            insert.Parameters.AddWithValue("@transport_comment_id", localTransportCommentId);

            insert.Parameters.AddWithValue("@original_file_name",
                item.OriginalFileName ?? (object)DBNull.Value);

            insert.Parameters.AddWithValue("@stored_file_name",
                item.StoredFileName ?? (object)DBNull.Value);

            insert.Parameters.AddWithValue("@content_type",
                item.ContentType ?? (object)DBNull.Value);

            insert.Parameters.AddWithValue("@size_bytes", item.SizeBytes);
            insert.Parameters.AddWithValue("@sha256", item.Sha256 ?? (object)DBNull.Value);

            insert.Parameters.AddWithValue("@created_at_utc", createdAtUtc);
            insert.Parameters.AddWithValue("@updated_at_utc", updatedAtUtc);
            insert.Parameters.AddWithValue("@deleted_at_utc",
                deletedAtUtc ?? (object)DBNull.Value);

            insert.Parameters.AddWithValue("@version", item.Version);

            await insert.ExecuteNonQueryAsync();
        }

        // Only this commit makes the updates and inserts from the loop visible, all together.
        await transaction.CommitAsync();
    }

}
