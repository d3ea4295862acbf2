/*
 * Keeps the local SQLite copy of transport seen records and the transport part of the sync_queue
 * table in step with the server. Each seen-record method opens its own connection and reads the
 * company_id of the most recently updated non-deleted session row. It scopes every write to that
 * company and throws when there is none. The queue methods form a job lifecycle: pick the oldest
 * eligible pending job, mark it sending, then either soft-delete it or record a failure with a
 * retry time.
 */
using Microsoft.Data.Sqlite;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Applies the server's reply for one locally created seen record by copying the server id,
    /// times and version onto the local row and clearing its sync state, retry count and error.
    /// Throws when either id is blank, when no session company is found, or when no row with that
    /// local id exists in that company.
    /// </summary>
    public async Task ConfirmTransportSeenUpsertAsync(
        string transportSeenLocalId,
        TransportSeenApiDto remoteSeen)
    {
        if (string.IsNullOrWhiteSpace(transportSeenLocalId))
            throw new ArgumentException(
                "transportSeenLocalId is required.",
                nameof(transportSeenLocalId));

        if (remoteSeen is null)
            throw new ArgumentNullException(nameof(remoteSeen));

        if (string.IsNullOrWhiteSpace(remoteSeen.Id))
            throw new InvalidOperationException(
                "Remote transport seen has no Id.");

        using var conn =
            new SqliteConnection($"Data Source={DbPath}");

        await conn.OpenAsync();

        var companyId = "";

        // Reads the company of the newest live session; if there is no row or company_id is NULL,
        // the value stays empty and the check below throws.
        var cmdSession = conn.CreateCommand();

        await using (cmdSession)
        {
            cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var result =
                await cmdSession.ExecuteScalarAsync();

            companyId =
                result?.ToString()
                ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException(
                "No active session or CompanyId.");

        var cmd = conn.CreateCommand();

        await using (cmd)
        {
            // Matching on the company as well as the local id means a row with the same id in
            // another company is never touched.
            cmd.CommandText = @"
UPDATE transport_seen
SET
    server_id = @server_id,
    seen_at_utc = @seen_at_utc,
    updated_at_utc = @updated_at_utc,
    sync_state = 0,
    retry_count = 0,
    last_error = NULL,
    version = @version
WHERE company_id = @company_id
  AND id = @local_id;";

            cmd.Parameters.AddWithValue(
                "@server_id",
                remoteSeen.Id);

            cmd.Parameters.AddWithValue(
                "@seen_at_utc",
                remoteSeen.SeenAtUtc.ToUniversalTime().ToString("o"));

            cmd.Parameters.AddWithValue(
                "@updated_at_utc",
                remoteSeen.UpdatedAtUtc.ToUniversalTime().ToString("o"));

            cmd.Parameters.AddWithValue(
                "@version",
                remoteSeen.Version);

            cmd.Parameters.AddWithValue(
                "@company_id",
                companyId);

            cmd.Parameters.AddWithValue(
                "@local_id",
                transportSeenLocalId);

            var affected =
                await cmd.ExecuteNonQueryAsync();

            // ExecuteNonQueryAsync returns the number of rows changed, so zero means the local id
            // was not present for this company.
            if (affected == 0)
                throw new InvalidOperationException(
                    "Local transport seen record was not found.");
        }
    }

    /// <summary>
    /// Merges the server's seen rows for one transport request into transport_seen inside a single
    /// transaction, committed only after every row is written. The caller's local request id is
    /// stored as transport_request_id for every row, and any request id carried by the remote rows
    /// is not used.
    /// </summary>
    public async Task UpsertTransportSeenForRequestAsync(
        string transportRequestLocalId,
        IReadOnlyList<TransportSeenApiDto> remoteSeenRows)
    {
        if (string.IsNullOrWhiteSpace(transportRequestLocalId))
            throw new ArgumentException(
                "transportRequestLocalId is required.",
                nameof(transportRequestLocalId));

        if (remoteSeenRows is null)
            throw new ArgumentNullException(nameof(remoteSeenRows));

        using var conn =
            new SqliteConnection($"Data Source={DbPath}");

        await conn.OpenAsync();

        var companyId = "";

        var cmdSession = conn.CreateCommand();

        await using (cmdSession)
        {
            cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var result =
                await cmdSession.ExecuteScalarAsync();

            companyId =
                result?.ToString()
                ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException(
                "No active session or CompanyId.");

        // BeginTransactionAsync is declared to return DbTransaction, hence the cast to
        // SqliteTransaction when each command is enlisted below.
        using var transaction =
            await conn.BeginTransactionAsync();

        foreach (var x in remoteSeenRows)
        {
            // A null element, or a row without an Id or UserId, is skipped without error.
            if (x is null ||
                string.IsNullOrWhiteSpace(x.Id) ||
                string.IsNullOrWhiteSpace(x.UserId))
                continue;

            // The remote Id fills id, server_id and client_local_id alike, so a row first inserted
            // here holds the same value in all three.
            var id = x.Id;

            cmdSession = conn.CreateCommand();

            await using (cmdSession)
            {
                // Microsoft.Data.Sqlite requires every command on a connection with a pending
                // transaction to be enlisted in it.
                cmdSession.Transaction = (SqliteTransaction)transaction;

                // The conflict target (company_id, transport_request_id, user_id) keeps at most
                // one seen row per user per request. On a match, the existing row keeps its id,
                // client_local_id and created_at_utc and takes the remote server id, times,
                // deleted state and version. For example, a later remote row for the same user and
                // request overwrites seen_at_utc instead of adding a row.
                cmdSession.CommandText = @"
INSERT INTO transport_seen
(
    id,
    company_id,

    server_id,
    client_local_id,

    transport_request_id,
    user_id,

    seen_at_utc,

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

    @transport_request_id,
    @user_id,

    @seen_at_utc,

    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,

    0,
    0,
    NULL,

    @version
)
ON CONFLICT(
    company_id,
    transport_request_id,
    user_id
)
DO UPDATE SET
    server_id = excluded.server_id,
    seen_at_utc = excluded.seen_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = 0,
    retry_count = 0,
    last_error = NULL,
    version = excluded.version;";

                cmdSession.Parameters.AddWithValue("@id", id);
                cmdSession.Parameters.AddWithValue("@company_id", companyId);

                cmdSession.Parameters.AddWithValue("@server_id", x.Id);
                cmdSession.Parameters.AddWithValue("@client_local_id", id);

                cmdSession.Parameters.AddWithValue(
                    "@transport_request_id",
                    transportRequestLocalId);

                cmdSession.Parameters.AddWithValue(
                    "@user_id",
                    x.UserId);

                // Times are converted to UTC and written in round-trip "o" form so stored values
                // share one text format.
                cmdSession.Parameters.AddWithValue(
                    "@seen_at_utc",
                    x.SeenAtUtc.ToUniversalTime().ToString("o"));

                cmdSession.Parameters.AddWithValue(
                    "@created_at_utc",
                    x.CreatedAtUtc.ToUniversalTime().ToString("o"));

                cmdSession.Parameters.AddWithValue(
                    "@updated_at_utc",
                    x.UpdatedAtUtc.ToUniversalTime().ToString("o"));

                // A missing deletion time is stored as NULL.
                cmdSession.Parameters.AddWithValue(
                    "@deleted_at_utc",
                    x.DeletedAtUtc.HasValue
                        ? x.DeletedAtUtc.Value.ToUniversalTime().ToString("o")
                        : DBNull.Value);

                cmdSession.Parameters.AddWithValue(
                    "@version",
                    x.Version);

                await cmdSession.ExecuteNonQueryAsync();
            }
        }

        // No row is visible to other connections until this commit; if an exception escapes
        // earlier, disposing the uncommitted transaction discards the rows already written.
        await transaction.CommitAsync();
    }
    
    /// <summary>
    /// Does the same merge as the per-request variant, but for rows from any request. Each row's
    /// TransportRequestId is a server id, and the local transport_requests row with that server_id
    /// in the same company supplies transport_request_id.
    /// </summary>
    public async Task UpsertTransportSeenAsync(
        IReadOnlyList<TransportSeenApiDto> remoteSeenRows)
    {
        if (remoteSeenRows is null)
            throw new ArgumentNullException(nameof(remoteSeenRows));

        using var conn =
            new SqliteConnection($"Data Source={DbPath}");

        await conn.OpenAsync();

        var companyId = "";

        var cmdSession = conn.CreateCommand();

        await using (cmdSession)
        {
            cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var result =
                await cmdSession.ExecuteScalarAsync();

            companyId =
                result?.ToString()
                ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException(
                "No active session or CompanyId.");

        using var transaction =
            await conn.BeginTransactionAsync();

        foreach (var x in remoteSeenRows)
        {
            // TransportRequestId is also required here because it is the lookup key for the local
            // request.
            if (x is null ||
                string.IsNullOrWhiteSpace(x.Id) ||
                string.IsNullOrWhiteSpace(x.TransportRequestId) ||
                string.IsNullOrWhiteSpace(x.UserId))
                continue;

            var id = x.Id;

            cmdSession = conn.CreateCommand();

            await using (cmdSession)
            {
                cmdSession.Transaction =
                    (SqliteTransaction)transaction;

                // INSERT ... SELECT yields a row only when a matching local request exists, and
                // LIMIT 1 takes the first if several do. When there is no match, the statement
                // inserts nothing and raises no error, so seen rows for requests not stored
                // locally are dropped. Conflict handling matches the per-request variant.
                cmdSession.CommandText = @"
INSERT INTO transport_seen
(
    id,
    company_id,

    server_id,
    client_local_id,

    transport_request_id,
    user_id,

    seen_at_utc,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    retry_count,
    last_error,

    version
)
SELECT
    @id,
    @company_id,

    @server_id,
    @client_local_id,

    transport_requests.id,
    @user_id,

    @seen_at_utc,

    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,

    0,
    0,
    NULL,

    @version
FROM transport_requests
WHERE transport_requests.company_id = @company_id
  AND transport_requests.server_id =
      @transport_request_server_id
LIMIT 1
ON CONFLICT(
    company_id,
    transport_request_id,
    user_id
)
DO UPDATE SET
    server_id = excluded.server_id,
    seen_at_utc = excluded.seen_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = 0,
    retry_count = 0,
    last_error = NULL,
    version = excluded.version;";

                cmdSession.Parameters.AddWithValue(
                    "@id",
                    id);

                cmdSession.Parameters.AddWithValue(
                    "@company_id",
                    companyId);

                cmdSession.Parameters.AddWithValue(
                    "@server_id",
                    x.Id);

                cmdSession.Parameters.AddWithValue(
                    "@client_local_id",
                    id);

                cmdSession.Parameters.AddWithValue(
                    "@transport_request_server_id",
                    x.TransportRequestId);

                cmdSession.Parameters.AddWithValue(
                    "@user_id",
                    x.UserId);

                cmdSession.Parameters.AddWithValue(
                    "@seen_at_utc",
                    x.SeenAtUtc
                        .ToUniversalTime()
                        .ToString("o"));

                cmdSession.Parameters.AddWithValue(
                    "@created_at_utc",
                    x.CreatedAtUtc
                        .ToUniversalTime()
                        .ToString("o"));

                cmdSession.Parameters.AddWithValue(
                    "@updated_at_utc",
                    x.UpdatedAtUtc
                        .ToUniversalTime()
                        .ToString("o"));

                cmdSession.Parameters.AddWithValue(
                    "@deleted_at_utc",
                    x.DeletedAtUtc.HasValue
                        ? x.DeletedAtUtc
                            .Value
                            .ToUniversalTime()
                            .ToString("o")
                        : DBNull.Value);

                cmdSession.Parameters.AddWithValue(
                    "@version",
                    x.Version);

                await cmdSession.ExecuteNonQueryAsync();
            }
        }

        await transaction.CommitAsync();
    }

/// <summary>
/// Marks the transport sync_queue row as currently sending.
/// </summary>
public async Task MarkTransportSyncQueueJobSendingAsync(string jobId, CancellationToken ct)
{
    using var conn = new SqliteConnection($"Data Source={DbPath}");
    await conn.OpenAsync(ct).ConfigureAwait(false);

    // The round-trip UTC text matches the form the picker compares against.
    var nowUtc = DateTime.UtcNow.ToString("o");

    using var cmd = conn.CreateCommand();
    // State 1 takes the job out of the picker, which selects only sync_state 0. It also stops the
    // job from blocking newer jobs for the same entity, because the blocking check counts only
    // state-0 rows.
    cmd.CommandText = @"
UPDATE sync_queue
SET
    sync_state = 1,
    updated_at_utc = @nowUtc
WHERE id = @id;";

    cmd.Parameters.AddWithValue("@id", jobId);
    cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
}

/// <summary>
/// Soft-deletes a transport sync_queue row.
/// </summary>
public async Task SoftDeleteTransportSyncQueueJobAsync(string jobId, CancellationToken ct)
{
    using var conn = new SqliteConnection($"Data Source={DbPath}");
    await conn.OpenAsync(ct).ConfigureAwait(false);

    var nowUtc = DateTime.UtcNow.ToString("o");

    using var cmd = conn.CreateCommand();
    // A set deleted_at_utc removes the job from picking and from the per-entity blocking check
    // while the row stays in the table; an unknown jobId changes nothing.
    cmd.CommandText = @"
UPDATE sync_queue
SET
    deleted_at_utc = @nowUtc,
    updated_at_utc = @nowUtc
WHERE id = @id;";

    cmd.Parameters.AddWithValue("@id", jobId);
    cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
}

/// <summary>
/// Picks the next ready pending transport sync_queue row.
/// Important: only the oldest job per entity key is eligible.
/// </summary>
public async Task<Fennorio.Models.Transport.TransportSyncQueueJob?> TryPickNextPendingTransportSyncQueueJobAsync(CancellationToken ct)
{
    using var conn = new SqliteConnection($"Data Source={DbPath}");
    await conn.OpenAsync(ct).ConfigureAwait(false);

    var nowUtc = DateTime.UtcNow.ToString("o");

    using var cmd = conn.CreateCommand();
    // A job is eligible when it is not deleted, is pending, has fewer than five attempts, has a
    // listed entity_type and operation pair, and its retry time is unset or reached. NOT EXISTS
    // blocks a job whenever an older pending job exists for the same company, entity type and
    // entity id, even if that older one awaits its retry time or has an unlisted operation.
    // Example: an update at T1 and a status at T2 for one request; T2 waits until T1 is marked
    // sending, deleted or reaches five attempts.
    cmd.CommandText = @"
SELECT
    id,
    entity_type,
    entity_id,
    operation,
    payload_json,
    attempt_count
FROM sync_queue
WHERE deleted_at_utc IS NULL
  AND sync_state = 0
  AND attempt_count < 5
  AND
  (
      (
          entity_type = 'transport_request'
          AND operation IN ('create', 'update', 'status', 'delete')
      )
      OR
      (
          entity_type = 'transport_comment'
          AND operation = 'create'
      )
      OR
      (
          entity_type = 'transport_attachment'
          AND operation = 'create'
      )
      OR
      (
          entity_type = 'transport_seen'
          AND operation = 'upsert'
      )
  )
   AND
  (
      next_try_at_utc IS NULL
      OR next_try_at_utc <= @nowUtc
  )

  AND NOT EXISTS
  (
      SELECT 1
      FROM sync_queue older
      WHERE older.company_id = sync_queue.company_id
        AND older.entity_type = sync_queue.entity_type
        AND older.entity_id = sync_queue.entity_id
        AND older.deleted_at_utc IS NULL
        AND older.sync_state = 0
        AND older.attempt_count < 5
        AND older.created_at_utc < sync_queue.created_at_utc
  )

ORDER BY created_at_utc ASC
LIMIT 1;";

    cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

    using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
    // Returns null when no job is eligible.
    if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        return null;

    // Columns 0 to 3 and 5 are read without NULL checks, so they must hold values; only
    // payload_json may be NULL.
    return new Fennorio.Models.Transport.TransportSyncQueueJob
    {
        Id = reader.GetString(0),
        EntityType = reader.GetString(1),
        EntityId = reader.GetString(2),
        Operation = reader.GetString(3),
        PayloadJson = reader.IsDBNull(4) ? null : reader.GetString(4),
        AttemptCount = reader.GetInt32(5)
    };
}

/// <summary>
/// Updates queue row after failed sync attempt.
/// </summary>
public async Task MarkTransportSyncQueueJobFailedAsync(
    string jobId,
    int attemptCount,
    string error,
    string nextTryAtUtc,
    CancellationToken ct)
{
    using var conn = new SqliteConnection($"Data Source={DbPath}");
    await conn.OpenAsync(ct).ConfigureAwait(false);

    var nowUtc = DateTime.UtcNow.ToString("o");

    using var cmd = conn.CreateCommand();
    // The caller supplies the new attempt count and retry time, and five or more attempts set
    // sync_state 2, which the picker never selects. Example: attemptCount 4 keeps state 0, so the
    // job is picked again once nextTryAtUtc is reached. attemptCount 5 parks the job at state 2,
    // where it no longer blocks newer jobs for its entity.
    cmd.CommandText = @"
UPDATE sync_queue
SET
    attempt_count = @attempt,
    last_error = @error,
    next_try_at_utc = @nextTry,
    updated_at_utc = @nowUtc,
    sync_state =
        CASE
            WHEN @attempt >= 5 THEN 2
            ELSE 0
        END
WHERE id = @id;";

    cmd.Parameters.AddWithValue("@id", jobId);
    cmd.Parameters.AddWithValue("@attempt", attemptCount);
    cmd.Parameters.AddWithValue("@error", error);
    cmd.Parameters.AddWithValue("@nextTry", nextTryAtUtc);
    cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
}
}
