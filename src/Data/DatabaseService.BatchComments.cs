/*
 * Merges a batch of server transport comments into the local SQLite store under the company of the
 * most recently updated non-deleted session. The method opens its own connection and reads that
 * company id before any write. Then, in one transaction, it maps each comment's parent request to
 * a local id, tries an update matched by client local id, and falls back to an insert-or-overwrite
 * keyed on id. Entries without ids, or whose parent request is not found locally, are skipped. All
 * writes commit together at the end.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Every row written gets sync_state 0 and the incoming field values. A null sequence throws
    /// before anything is opened, and an empty sequence commits an empty transaction.
    /// </summary>
    public async Task UpsertBatchCommentsAsync(
    IEnumerable<Fennorio.Services.ApiClient.TransportCommentApiDto> remoteComments)
    {
        if (remoteComments == null)
            throw new ArgumentNullException(nameof(remoteComments));

        // Each call opens a fresh connection to DbPath, which is disposed when the method exits.
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";

        // ======================================================
        // READ ACTIVE COMPANY
        // ======================================================
        await using (var cmd = conn.CreateCommand())
        {
            // Takes the company from the session with the latest updated_at_utc, ignoring
            // soft-deleted sessions.
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var obj = await cmd.ExecuteScalarAsync();

            companyId = obj?.ToString() ?? "";
        }

        // Failing here means nothing has been written yet, because the transaction has not
        // started.
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        // A single transaction covers the whole batch, so an exception partway through disposes it
        // uncommitted and rolls back earlier rows of the same batch.
        await using var tx =
            await conn.BeginTransactionAsync();

        foreach (var serverComment in remoteComments)
        {
            // Both ids are needed: Id becomes server_id and TransportRequestId locates the parent,
            // so entries missing either are skipped without error.
            if (string.IsNullOrWhiteSpace(serverComment.Id) ||
                string.IsNullOrWhiteSpace(serverComment.TransportRequestId))
                continue;

            string localParentId = "";

            // ------------------------------------------------------
            // RESOLVE PARENT REQUEST
            // ------------------------------------------------------
            await using (var cmd = conn.CreateCommand())
            {
                // BeginTransactionAsync returns a DbTransaction. Microsoft.Data.Sqlite requires
                // commands on a connection with an open transaction to carry that transaction,
                // hence the cast and assignment on every command.
                cmd.Transaction = (SqliteTransaction)tx;

                // The parent may be known locally by its server_id or may have been stored with
                // its local id equal to the server id, so either match is accepted within the
                // active company. The local id found becomes the comment's transport_request_id.
                cmd.CommandText = @"
SELECT id
FROM transport_requests
WHERE company_id = @company_id
  AND (
        server_id = @server_id
        OR id = @server_id
      )
LIMIT 1;";

                cmd.Parameters.AddWithValue(
                    "@company_id",
                    companyId);

                cmd.Parameters.AddWithValue(
                    "@server_id",
                    serverComment.TransportRequestId);

                var obj =
                    await cmd.ExecuteScalarAsync();

                localParentId =
                    obj?.ToString() ?? "";
            }

            // without parent mapping skip
            if (string.IsNullOrWhiteSpace(localParentId))
                continue;

            // ------------------------------------------------------
            // PREPARE VALUES
            // ------------------------------------------------------
            string serverId = serverComment.Id;

            // With no client-side id, the server id stands in. For example, Id "c-7" with an empty
            // ClientLocalId gives clientLocalId "c-7", and that value later becomes the row's
            // primary key on insert.
            string clientLocalId =
                string.IsNullOrWhiteSpace(serverComment.ClientLocalId)
                    ? serverId
                    : serverComment.ClientLocalId;

            // The timestamps are converted to UTC and written as round-trip "o" text. A null
            // DeletedAtUtc stays null and is stored as NULL.
            string createdAtUtc =
                serverComment.CreatedAtUtc
                    .ToUniversalTime()
                    .ToString("o");

            string updatedAtUtc =
                serverComment.UpdatedAtUtc
                    .ToUniversalTime()
                    .ToString("o");

            string? deletedAtUtc =
                serverComment.DeletedAtUtc?
                    .ToUniversalTime()
                    .ToString("o");

            // ======================================================
            // UPDATE FIRST
            // ======================================================
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)tx;

                // Matching on company and client_local_id lets a comment created on this device,
                // and later returned by the server, overwrite its own row instead of creating a
                // duplicate. The row's id column is left unchanged.
                cmd.CommandText = @"
UPDATE transport_comments
SET
    server_id = @server_id,
    transport_request_id = @transport_request_id,
    author_user_id = @author_user_id,
    content = @content,
    created_at_utc = @created_at_utc,
    updated_at_utc = @updated_at_utc,
    deleted_at_utc = @deleted_at_utc,
    sync_state = 0,
    version = @version
WHERE company_id = @company_id
  AND client_local_id = @client_local_id;";

                cmd.Parameters.AddWithValue(
                    "@server_id",
                    serverId);

                cmd.Parameters.AddWithValue(
                    "@transport_request_id",
                    localParentId);

                cmd.Parameters.AddWithValue(
                    "@author_user_id",
                    serverComment.AuthorUserId ?? (object)DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@content",
                    serverComment.Content ?? (object)DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@created_at_utc",
                    createdAtUtc);

                cmd.Parameters.AddWithValue(
                    "@updated_at_utc",
                    updatedAtUtc);

                cmd.Parameters.AddWithValue(
                    "@deleted_at_utc",
                    deletedAtUtc ?? (object)DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@version",
                    serverComment.Version);

                cmd.Parameters.AddWithValue(
                    "@company_id",
                    companyId);

                cmd.Parameters.AddWithValue(
                    "@client_local_id",
                    clientLocalId);

                int rows =
                    await cmd.ExecuteNonQueryAsync();

                // A match means the comment is fully applied, so the insert step is skipped for
                // this entry.
                if (rows > 0)
                    continue;
            }

            // ======================================================
            // INSERT FALLBACK
            // ======================================================
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)tx;

                // The insert uses clientLocalId as the primary key. If a row with that id exists
                // but the update missed it, for example because it belongs to another company, ON
                // CONFLICT overwrites every column, company_id included, with the incoming values.
                cmd.CommandText = @"
INSERT INTO transport_comments
(
    id,
    company_id,
    server_id,
    client_local_id,

    transport_request_id,
    author_user_id,
    content,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    version
)
VALUES
(
    @id,
    @company_id,
    @server_id,
    @client_local_id,

    @transport_request_id,
    @author_user_id,
    @content,

    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,

    0,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    server_id = excluded.server_id,
    client_local_id = excluded.client_local_id,
    transport_request_id = excluded.transport_request_id,
    author_user_id = excluded.author_user_id,
    content = excluded.content,
    created_at_utc = excluded.created_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;";

                cmd.Parameters.AddWithValue(
                    "@id",
                    clientLocalId);

                cmd.Parameters.AddWithValue(
                    "@company_id",
                    companyId);

                cmd.Parameters.AddWithValue(
                    "@server_id",
                    serverId);

                cmd.Parameters.AddWithValue(
                    "@client_local_id",
                    clientLocalId);

                cmd.Parameters.AddWithValue(
                    "@transport_request_id",
                    localParentId);

                cmd.Parameters.AddWithValue(
                    "@author_user_id",
                    serverComment.AuthorUserId ?? (object)DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@content",
                    serverComment.Content ?? (object)DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@created_at_utc",
                    createdAtUtc);

                cmd.Parameters.AddWithValue(
                    "@updated_at_utc",
                    updatedAtUtc);

                cmd.Parameters.AddWithValue(
                    "@deleted_at_utc",
                    deletedAtUtc ?? (object)DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@version",
                    serverComment.Version);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        // Nothing from the batch becomes visible to other connections until this commit succeeds.
        await tx.CommitAsync();
    }

}
