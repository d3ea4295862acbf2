/*
 * Drains a local SQLite sync_queue table one job at a time, pushing each job's JSON payload to the
 * server through delegates supplied at construction. Each pass picks the oldest due pending job,
 * marks it as sending, dispatches on entity type and operation, then either soft-deletes the row
 * on success or records the error and schedules a retry with growing backoff. Every database step
 * opens its own connection from the shared database path, so the steps do not share a transaction.
 * A job whose failures reach five is set to state 2, and the pick query no longer returns it.
 */
using static Fennorio.Services.ApiClient;
using Microsoft.Data.Sqlite;
using Fennorio.Data;
using Fennorio.Models.Sync;
using System.Data;
using System.Text.Json;

namespace Fennorio.Services.Sync.Tickets.Push;

public sealed class SyncQueueWorker
{
    private readonly DatabaseService _db;
    /// <summary>
    /// The update, activity and attachment delegates are optional constructor arguments. When one
    /// is null, jobs of that kind are recorded as failed attempts instead of being pushed.
    /// </summary>
    private readonly Func<TicketCreatePayload, CancellationToken, Task<PushResult>> _pushTicketCreate;
    private readonly Func<CreateNoteRequest, CancellationToken, Task<PushResult>> _pushNoteCreate;
    private readonly Func<CreateTicketActivityRequest, CancellationToken, Task<PushResult>> _pushTicketActivityCreate;
    private readonly Func<string, UpdateTicketRequest, CancellationToken, Task<PushResult>> _pushTicketUpdate;
    /// <summary>
    /// Arguments arrive in this order from the call site: ticket id, local file path, client local
    /// id, file name, content type.
    /// </summary>
    private readonly Func<string, string, string, string?, string?, CancellationToken, Task<PushResult>> _pushAttachmentCreate;

    public SyncQueueWorker(
        DatabaseService db,
        Func<TicketCreatePayload, CancellationToken, Task<PushResult>> pushTicketCreate,
        Func<CreateNoteRequest, CancellationToken, Task<PushResult>> pushNoteCreate,
        Func<string, UpdateTicketRequest, CancellationToken, Task<PushResult>>? pushTicketUpdate = null,
        Func<CreateTicketActivityRequest, CancellationToken, Task<PushResult>>? pushTicketActivityCreate = null,
        Func<string, string, string, string?, string?, CancellationToken, Task<PushResult>>? pushAttachmentCreate = null)
    {
        _db = db;

        _pushTicketCreate = pushTicketCreate;
        _pushNoteCreate = pushNoteCreate;
        _pushTicketUpdate = pushTicketUpdate;
        _pushTicketActivityCreate = pushTicketActivityCreate;
        _pushAttachmentCreate = pushAttachmentCreate;
    }

    /// <summary>
    /// Keeps picking jobs until none is due or cancellation is requested. Each job's outcome is
    /// written back before the next pick, so a failed job waits out its backoff before it can be
    /// picked again.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var job = await TryPickNextPendingJobAsync(ct).ConfigureAwait(false);
                if (job is null)
                {
                    return;
                }

                // State 1 takes the row out of the pick query, which only accepts state 0. A
                // failure sets it back to 0, or to 2 at five attempts. A success leaves it at 1
                // and soft-deletes it.
                await MarkJobSendingAsync(job.Id, ct).ConfigureAwait(false);

                try
                {
                    // Entity type and operation must match these literals exactly, including the
                    // singular "ticket" and the plural "notes" and "attachments".
                    if (job.EntityType == "ticket" && job.Operation == "create")
                    {
                        var payload = Deserialize<TicketCreatePayload>(job.PayloadJson);

                        var pushResult = await _pushTicketCreate(payload, ct).ConfigureAwait(false);

                        if (pushResult.IsSuccess)
                        {
                            await SoftDeleteJobAsync(job.Id, ct).ConfigureAwait(false);
                            await App.Log.InfoAsync($"SyncQueue: pushed ticket.create OK (job {job.Id}).").ConfigureAwait(false);
                            continue;
                        }

                        await HandleJobFailureAsync(job, pushResult.ErrorMessage ?? "Push failed", ct).ConfigureAwait(false);
                        continue;
                    }

                    if (job.EntityType == "ticket" && job.Operation == "update")
                    {
                        if (_pushTicketUpdate is null)
                        {
                            await HandleJobFailureAsync(job, "ticket/update push is not configured.", ct).ConfigureAwait(false);
                            continue;
                        }

                        var payload = Deserialize<UpdateTicketRequest>(job.PayloadJson);

                        // The API is called with the ticket's server id when one is stored. For
                        // example, a local ticket with no server_id yet is sent under its local
                        // id.
                        var remoteId = await TryGetTicketRemoteIdAsync(job.EntityId, ct).ConfigureAwait(false);
                        var ticketIdForApi = string.IsNullOrWhiteSpace(remoteId) ? job.EntityId : remoteId;

                        var pushResult = await _pushTicketUpdate(ticketIdForApi, payload, ct).ConfigureAwait(false);
                        if (pushResult.IsSuccess)
                        {
                            await SoftDeleteJobAsync(job.Id, ct).ConfigureAwait(false);
                            await App.Log.InfoAsync($"SyncQueue: pushed ticket.update OK (job {job.Id}).").ConfigureAwait(false);
                            continue;
                        }

                        await HandleJobFailureAsync(job, pushResult.ErrorMessage ?? "Push failed", ct).ConfigureAwait(false);
                        continue;
                    }

                    if (job.EntityType == "notes" && job.Operation == "create")
                    {
                        var payload = Deserialize<CreateNoteRequest>(job.PayloadJson);

                        var pushResult = await _pushNoteCreate(payload, ct).ConfigureAwait(false);

                        if (pushResult.IsSuccess)
                        {
                            await SoftDeleteJobAsync(job.Id, ct).ConfigureAwait(false);
                            await App.Log.InfoAsync($"SyncQueue: pushed notes.create OK (job {job.Id}).").ConfigureAwait(false);
                            continue;
                        }

                        await HandleJobFailureAsync(job, pushResult.ErrorMessage ?? "Push failed", ct).ConfigureAwait(false);
                        continue;
                    }

                    if (job.EntityType == "ticket_activity" && job.Operation == "create")
                    {
                        if (_pushTicketActivityCreate is null)
                        {
                            await HandleJobFailureAsync(job, "ticket_activity/create push is not configured.", ct).ConfigureAwait(false);
                            continue;
                        }

                        var payload = Deserialize<CreateTicketActivityRequest>(job.PayloadJson);

                        var pushResult = await _pushTicketActivityCreate(payload, ct).ConfigureAwait(false);

                        if (pushResult.IsSuccess)
                        {
                            await SoftDeleteJobAsync(job.Id, ct).ConfigureAwait(false);
                            await App.Log.InfoAsync($"SyncQueue: pushed ticket_activity.create OK (job {job.Id}).").ConfigureAwait(false);
                            continue;
                        }

                        await HandleJobFailureAsync(job, pushResult.ErrorMessage ?? "Push failed", ct).ConfigureAwait(false);
                        continue;
                    }
                    if (job.EntityType == "attachments" && job.Operation == "create")
                    {
                        if (_pushAttachmentCreate is null)
                        {
                            await HandleJobFailureAsync(job, "attachments/create push is not configured.", ct).ConfigureAwait(false);
                            continue;
                        }

                        var payload = Deserialize<AttachmentCreatePayload>(job.PayloadJson);

                        var pushResult = await _pushAttachmentCreate(
                            payload.TicketId,
                            payload.LocalPath,
                            payload.ClientLocalId,
                            payload.FileName,
                            payload.ContentType,
                            ct).ConfigureAwait(false);

                        if (pushResult.IsSuccess)
                        {
                            await SoftDeleteJobAsync(job.Id, ct).ConfigureAwait(false);
                            await App.Log.InfoAsync($"SyncQueue: pushed attachments.create OK (job {job.Id}).").ConfigureAwait(false);
                            continue;
                        }

                        await HandleJobFailureAsync(job, pushResult.ErrorMessage ?? "Push failed", ct).ConfigureAwait(false);
                        continue;
                    }

                    // An unknown type or operation still costs an attempt, so it is retried with
                    // backoff until the fifth failure marks it failed.
                    await HandleJobFailureAsync(
                        job,
                        $"Unsupported job: {job.EntityType}/{job.Operation}",
                        ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // This catches deserialization errors, delegate exceptions and cancellation
                    // during a push, so each of these counts as a failed attempt.
                    // CancellationToken.None lets the failure be recorded even after ct has been
                    // cancelled, and passing ex logs it as an error.
                    await HandleJobFailureAsync(job, ex.Message, CancellationToken.None, ex).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Reached when picking, marking, soft-deleting or failure recording throws. The error
            // is logged and rethrown, and the current job's row keeps whatever state it last
            // reached.
            await App.Log.ErrorAsync(ex, "SyncQueueWorker.RunOnceAsync failed.").ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Throws on a null or blank payload and on a JSON null literal, so callers never receive null.
    /// Default serializer options apply, so property names match case-sensitively.
    /// </summary>
    private static T Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidOperationException("sync_queue.payload_json is empty.");
        }

        var result = JsonSerializer.Deserialize<T>(json);
        if (result is null)
        {
            throw new InvalidOperationException("Failed to deserialize sync_queue.payload_json.");
        }

        return result;
    }

    /// <summary>
    /// ExecuteScalar yields null when no live row matches and DBNull when server_id is NULL. DBNull
    /// converts to an empty string, so both cases return null.
    /// </summary>
    private async Task<string?> TryGetTicketRemoteIdAsync(string localTicketId, CancellationToken ct)
    {
        await using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        await conn.OpenAsync(ct).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT server_id
FROM tickets
WHERE id = @id
  AND deleted_at_utc IS NULL
LIMIT 1;";
        cmd.Parameters.AddWithValue("@id", localTicketId);

        var value = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        var remoteId = value?.ToString();

        return string.IsNullOrWhiteSpace(remoteId) ? null : remoteId;
    }

    /// <summary>
    /// Returns the oldest live job by created_at_utc that is in state 0, has fewer than five
    /// attempts, is not one of the transport types and is due now. The due check compares
    /// round-trip "o" timestamps as strings, which only orders correctly when next_try_at_utc is
    /// stored in the same format.
    /// </summary>
    private async Task<SyncQueueJob?> TryPickNextPendingJobAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        await conn.OpenAsync(ct).ConfigureAwait(false);

        var nowUtc = DateTime.UtcNow.ToString("o");

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
        SELECT id, entity_type, entity_id, operation, payload_json, attempt_count
        FROM sync_queue
        WHERE deleted_at_utc IS NULL
          AND sync_state = 0
          AND attempt_count < 5
          AND entity_type NOT IN (
                                    'transport_request',
                                    'transport_comment',
                                    'transport_attachment',
                                    'transport_seen'
                                    )
          AND (next_try_at_utc IS NULL OR next_try_at_utc <= @nowUtc)
        ORDER BY created_at_utc ASC
        LIMIT 1;
        ";
        cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        return new SyncQueueJob
        {
            Id = r.GetString(0),
            EntityType = r.GetString(1),
            EntityId = r.GetString(2),
            Operation = r.GetString(3),
            PayloadJson = r.IsDBNull(4) ? null : r.GetString(4),
            AttemptCount = r.GetInt32(5)
        };
    }

    private async Task MarkJobSendingAsync(string jobId, CancellationToken ct)
    {
        await using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        await conn.OpenAsync(ct).ConfigureAwait(false);

        var nowUtc = DateTime.UtcNow.ToString("o");

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                UPDATE sync_queue
                SET sync_state = 1,
                    updated_at_utc = @nowUtc
                WHERE id = @id;
                ";
        cmd.Parameters.AddWithValue("@id", jobId);
        cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The row is kept with deleted_at_utc set, which removes it from the pick query.
    /// </summary>
    private async Task SoftDeleteJobAsync(string jobId, CancellationToken ct)
    {
        await using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        await conn.OpenAsync(ct).ConfigureAwait(false);

        var nowUtc = DateTime.UtcNow.ToString("o");

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                    UPDATE sync_queue
                    SET deleted_at_utc = @nowUtc,
                        updated_at_utc = @nowUtc
                    WHERE id = @id;
                    ";
        cmd.Parameters.AddWithValue("@id", jobId);
        cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private async Task HandleJobFailureAsync(
        SyncQueueJob job,
        string error,
        CancellationToken ct,
        Exception? ex = null)
    {
        // AttemptCount is the value read when the job was picked. For example, a job picked with 2
        // fails as attempt 3 and gets a next try 20 seconds out.
        var newAttempt = job.AttemptCount + 1;
        var nowUtc = DateTime.UtcNow.ToString("o");
        var nextTry = DateTime.UtcNow.AddSeconds(GetBackoffSeconds(newAttempt)).ToString("o");

        await using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        await conn.OpenAsync(ct).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // The fifth failure sets state 2, which takes the job permanently out of picking.
        // next_try_at_utc is still written for it.
        cmd.CommandText = @"
UPDATE sync_queue
SET attempt_count = @attempt,
    last_error = @err,
    next_try_at_utc = @nextTry,
    updated_at_utc = @nowUtc,
    sync_state = CASE WHEN @attempt >= 5 THEN 2 ELSE 0 END
WHERE id = @id;
";
        cmd.Parameters.AddWithValue("@id", job.Id);
        cmd.Parameters.AddWithValue("@attempt", newAttempt);
        cmd.Parameters.AddWithValue("@err", error);
        cmd.Parameters.AddWithValue("@nextTry", nextTry);
        cmd.Parameters.AddWithValue("@nowUtc", nowUtc);

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // Exceptions are logged as errors with the exception attached. Plain push failures and
        // unsupported jobs are logged at info level with the message text.
        if (ex is not null)
        {
            await App.Log.ErrorAsync(ex, $"SyncQueue job failed (id={job.Id})").ConfigureAwait(false);
        }
        else
        {
            await App.Log.InfoAsync($"SyncQueue job failed (id={job.Id}): {error}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Doubles from 5 seconds per attempt, giving 5, 10, 20 and 40. Attempt 5 and beyond map to 80,
    /// though attempt 5 already moves the job to state 2.
    /// </summary>
    private static int GetBackoffSeconds(int attempt) => attempt switch
    {
        1 => 5,
        2 => 10,
        3 => 20,
        4 => 40,
        _ => 80
    };

    /// <summary>
    /// Snapshot of one sync_queue row taken at pick time. Its fields are not refreshed after the
    /// row is updated.
    /// </summary>
    private sealed class SyncQueueJob
    {
        public string Id { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Operation { get; set; }
        public string? PayloadJson { get; set; }
        public int AttemptCount { get; set; }
    }

    /// <summary>
    /// The worker passes TicketId, LocalPath, ClientLocalId, FileName and ContentType to the
    /// attachment delegate.
    /// </summary>
    private sealed class AttachmentCreatePayload
    {
        public string AttachmentId { get; set; }
        public string TicketId { get; set; }
        public string ClientLocalId { get; set; }
        public string LocalPath { get; set; }
        public string FileName { get; set; }
        public string? ContentType { get; set; }
        public long SizeBytes { get; set; }
        public string? Sha256 { get; set; }
    }
    /// <summary>
    /// The worker checks only IsSuccess, so every failure kind gets the same retry and backoff
    /// handling there.
    /// </summary>
    public enum PushFailureKind
    {
        None = 0,
        Transient = 1,
        Permanent = 2,
        Conflict = 3
    }
    /// <summary>
    /// Setters are private, so instances come only from the factory methods below.
    /// </summary>
    public sealed class PushResult
    {
        public bool IsSuccess { get; private set; }
        public PushFailureKind FailureKind { get; private set; }
        public int? StatusCode { get; private set; }
        public string? ErrorMessage { get; private set; }
        public Exception? Exception { get; private set; }

        public static PushResult Ok()
            => new()
            {
                IsSuccess = true,
                FailureKind = PushFailureKind.None
            };

        /// <summary>
        /// A failure created without an explicit kind is classified as Transient.
        /// </summary>
        public static PushResult Fail(string error)
            => new()
            {
                IsSuccess = false,
                FailureKind = PushFailureKind.Transient,
                ErrorMessage = error
            };

        public static PushResult Fail(
            PushFailureKind failureKind,
            string error,
            int? statusCode = null,
            Exception? exception = null)
            => new()
            {
                IsSuccess = false,
                FailureKind = failureKind,
                StatusCode = statusCode,
                ErrorMessage = error,
                Exception = exception
            };
    }

}
