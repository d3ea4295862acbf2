/*
 * Drains a local queue of pending transport sync jobs, one job at a time, and pushes each to the
 * server through delegates passed in at construction. RunOnceAsync picks the next pending job,
 * marks it sending, deserializes its JSON payload according to entity type and operation, and
 * calls the matching push delegate. A success, a permanent failure or a conflict soft-deletes the
 * job. Other failures and any thrown exception go to HandleJobFailureAsync, which raises the
 * attempt count and schedules a retry with a stepped backoff. Conflicts that carry details are
 * also published through TransportConflictState.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fennorio.Data;
using Fennorio.Models.Transport;
using Fennorio.Services.Sync.Tickets.Push;
using Fennorio.Services.Transport;
using ApiClient = Fennorio.Services.ApiClient;

namespace Fennorio.Services.Sync.Transport;

/// <summary>
/// Keeps no mutable state of its own; all job state lives in the database rows reached through
/// DatabaseService.
/// </summary>
public sealed class TransportSyncQueueWorker
{
    private readonly DatabaseService _db;

    /// <summary>
    /// The four transport request delegates are required. The comment, attachment and seen
    /// delegates are optional and stay null when omitted. A job that needs a missing delegate
    /// throws inside the try and is handled as a retryable failure.
    /// </summary>
    private readonly Func<ApiClient.CreateTransportRequest, CancellationToken, Task<SyncQueueWorker.PushResult>> _pushTransportRequestCreate;
    private readonly Func<string, ApiClient.UpdateTransportRequest, CancellationToken, Task<SyncQueueWorker.PushResult>> _pushTransportRequestUpdate;
    private readonly Func<string, ApiClient.ChangeTransportRequestStatusRequest, CancellationToken, Task<SyncQueueWorker.PushResult>> _pushTransportRequestStatus;
    private readonly Func<string, CancellationToken, Task<SyncQueueWorker.PushResult>> _pushTransportRequestDelete;
    private readonly Func<ApiClient.CreateTransportComment, CancellationToken, Task<SyncQueueWorker.PushResult>>? _pushTransportCommentCreate;
    private readonly Func<ApiClient.CreateTransportAttachment, CancellationToken, Task<SyncQueueWorker.PushResult>>? _pushTransportAttachmentCreate;
    private readonly Func<ApiClient.CreateTransportSeen, CancellationToken, Task<SyncQueueWorker.PushResult>>? _pushTransportSeenUpsert;

    public TransportSyncQueueWorker(
        DatabaseService db,
        Func<ApiClient.CreateTransportRequest, CancellationToken, Task<SyncQueueWorker.PushResult>> pushTransportRequestCreate,
        Func<string, ApiClient.UpdateTransportRequest, CancellationToken, Task<SyncQueueWorker.PushResult>> pushTransportRequestUpdate,
        Func<string, ApiClient.ChangeTransportRequestStatusRequest, CancellationToken, Task<SyncQueueWorker.PushResult>> pushTransportRequestStatus,
        Func<string, CancellationToken, Task<SyncQueueWorker.PushResult>> pushTransportRequestDelete,
        Func<ApiClient.CreateTransportComment, CancellationToken, Task<SyncQueueWorker.PushResult>>? pushTransportCommentCreate = null,
        Func<ApiClient.CreateTransportAttachment, CancellationToken, Task<SyncQueueWorker.PushResult>>? pushTransportAttachmentCreate = null,
        Func<ApiClient.CreateTransportSeen, CancellationToken, Task<SyncQueueWorker.PushResult>>? pushTransportSeenUpsert = null)
    {
        _db = db;

        _pushTransportRequestCreate = pushTransportRequestCreate;
        _pushTransportRequestUpdate = pushTransportRequestUpdate;
        _pushTransportRequestStatus = pushTransportRequestStatus;
        _pushTransportRequestDelete = pushTransportRequestDelete;
        _pushTransportCommentCreate = pushTransportCommentCreate;
        _pushTransportAttachmentCreate = pushTransportAttachmentCreate;
        _pushTransportSeenUpsert = pushTransportSeenUpsert;
    }

    /// <summary>
    /// Keeps processing until the pick returns no job or cancellation is requested. A single
    /// failing job does not end the loop; it is recorded and the next pick follows.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A null result means nothing is pending, so the run ends normally.
            var job = await _db.TryPickNextPendingTransportSyncQueueJobAsync(ct)
                               .ConfigureAwait(false);

            if (job is null)
                return;

            // This call sits outside the try, so an exception here leaves RunOnceAsync instead of
            // being recorded against the job.
            await _db.MarkTransportSyncQueueJobSendingAsync(job.Id, ct)
                     .ConfigureAwait(false);

            try
            {
                SyncQueueWorker.PushResult push;

                // Dispatch uses exact, case-sensitive string matches on EntityType and then
                // Operation. Any unknown combination throws, and the catch below records it as a
                // failure with backoff rather than discarding it.
                switch (job.EntityType)
                {
                    case "transport_request":
                        switch (job.Operation)
                        {
                            case "create":
                                {
                                    var payload = Deserialize<ApiClient.CreateTransportRequest>(job.PayloadJson);
                                    push = await _pushTransportRequestCreate(payload, ct)
                                                 .ConfigureAwait(false);
                                    break;
                                }
                            case "update":
                                {
                                    var payload = Deserialize<ApiClient.UpdateTransportRequest>(job.PayloadJson);
                                    // Update, status and delete address the server record by
                                    // job.EntityId. Create sends only the deserialized payload.
                                    push = await _pushTransportRequestUpdate(job.EntityId, payload, ct)
                                                 .ConfigureAwait(false);
                                    break;
                                }
                            case "status":
                                {
                                    var payload = Deserialize<ApiClient.ChangeTransportRequestStatusRequest>(job.PayloadJson);
                                    push = await _pushTransportRequestStatus(job.EntityId, payload, ct)
                                                 .ConfigureAwait(false);
                                    break;
                                }
                            case "delete":
                                {
                                    // Delete never reads PayloadJson, so an empty payload is
                                    // acceptable for this operation only.
                                    push = await _pushTransportRequestDelete(job.EntityId, ct)
                                                 .ConfigureAwait(false);
                                    break;
                                }
                            default:
                                throw new InvalidOperationException(
                                    $"Unsupported transport sync operation: {job.EntityType}.{job.Operation}");
                        }
                        break;

                    case "transport_comment":
                        // The operation is checked before the delegate, so an unsupported
                        // operation reports that error even when no delegate is configured.
                        if (job.Operation != "create")
                            throw new InvalidOperationException($"Unsupported transport sync operation: {job.EntityType}.{job.Operation}");

                        if (_pushTransportCommentCreate is null)
                            throw new InvalidOperationException("Transport comment create push is not configured.");

                        {
                            var payload = Deserialize<ApiClient.CreateTransportComment>(job.PayloadJson);
                            push = await _pushTransportCommentCreate(payload, ct).ConfigureAwait(false);
                        }
                        break;

                    case "transport_attachment":
                        if (job.Operation != "create")
                            throw new InvalidOperationException($"Unsupported transport sync operation: {job.EntityType}.{job.Operation}");

                        if (_pushTransportAttachmentCreate is null)
                            throw new InvalidOperationException("Transport attachment create push is not configured.");

                        {
                            var payload = Deserialize<ApiClient.CreateTransportAttachment>(job.PayloadJson);
                            push = await _pushTransportAttachmentCreate(payload, ct).ConfigureAwait(false);
                        }
                        break;

                    case "transport_seen":
                        if (job.Operation != "upsert")
                            throw new InvalidOperationException($"Unsupported transport sync operation: {job.EntityType}.{job.Operation}");

                        if (_pushTransportSeenUpsert is null)
                            throw new InvalidOperationException("Transport seen upsert push is not configured.");

                        {
                            var payload = Deserialize<ApiClient.CreateTransportSeen>(job.PayloadJson);
                            push = await _pushTransportSeenUpsert(payload, ct).ConfigureAwait(false);
                        }
                        break;

                    default:
                        throw new InvalidOperationException(
                            $"Unsupported transport sync operation: {job.EntityType}.{job.Operation}");
                }

                // Success removes the job from the queue and moves straight on to the next pick.
                if (push.IsSuccess)
                {
                    await _db.SoftDeleteTransportSyncQueueJobAsync(job.Id, ct)
                             .ConfigureAwait(false);

                    await App.Log.InfoAsync(
                        $"TransportSyncQueue: pushed {job.EntityType}.{job.Operation} OK " +
                        $"(job {job.Id}).").ConfigureAwait(false);
                    continue;
                }

                // Permanent and Conflict failures are treated as final. Retrying the same payload
                // is not attempted, and the job is soft-deleted just like a success.
                if (push.FailureKind == SyncQueueWorker.PushFailureKind.Permanent ||
                    push.FailureKind == SyncQueueWorker.PushFailureKind.Conflict)
                {
                    // Details are published only when the exception is a
                    // TransportRequestConflictException. A conflict carrying any other exception,
                    // or none, is discarded without setting conflict state.
                    if (push.FailureKind == SyncQueueWorker.PushFailureKind.Conflict &&
                        push.Exception is TransportRequestConflictException conflict)
                    {
                        await App.Log.InfoAsync(
                            $"TransportSyncQueue: conflict details received. " +
                            $"TransportRequestId={conflict.TransportRequestId}, " +
                            $"ExpectedVersion={conflict.ExpectedVersion}, " +
                            $"CurrentVersion={conflict.CurrentVersion}, " +
                            $"UpdatedByUserId={conflict.UpdatedByUserId}, " +
                            $"UpdatedByDisplayName={conflict.UpdatedByDisplayName}, " +
                            $"UpdatedAtUtc={conflict.UpdatedAtUtc}.").ConfigureAwait(false);

                        // Copies the conflict fields one by one into a TransportConflictInfo after
                        // they are logged.
                        TransportConflictState.Set(new TransportConflictInfo
                        {
                            TransportRequestId = conflict.TransportRequestId,
                            ExpectedVersion = conflict.ExpectedVersion,
                            CurrentVersion = conflict.CurrentVersion,
                            UpdatedByUserId = conflict.UpdatedByUserId,
                            UpdatedByDisplayName = conflict.UpdatedByDisplayName,
                            UpdatedAtUtc = conflict.UpdatedAtUtc
                        });
                    }

                    await _db.SoftDeleteTransportSyncQueueJobAsync(job.Id, ct)
                             .ConfigureAwait(false);

                    await App.Log.InfoAsync(
                        $"TransportSyncQueue: discarded {job.EntityType}.{job.Operation} " +
                        $"without retry. " +
                        $"FailureKind={push.FailureKind}, " +
                        $"StatusCode={push.StatusCode}, " +
                        $"Error={push.ErrorMessage}, " +
                        $"JobId={job.Id}.").ConfigureAwait(false);
                    continue;
                }

                // Every remaining failure kind falls through to the retry path. A null
                // ErrorMessage is recorded as "Push failed".
                await HandleJobFailureAsync(job, push.ErrorMessage ?? "Push failed", ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // CancellationToken.None ensures the failure is still written when ct is already
                // cancelled. For example, a push that throws OperationCanceledException is
                // recorded with backoff, and the loop then exits on its next cancellation check.
                await HandleJobFailureAsync(job, ex.Message, CancellationToken.None, ex)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Records a failed attempt on the job row and logs it. The error text comes either from the
    /// push result or from the caught exception's message.
    /// </summary>
    private async Task HandleJobFailureAsync(
        TransportSyncQueueJob job,
        string error,
        CancellationToken ct,
        Exception? ex = null)
    {
        // The attempt count is derived from the job as it was picked, plus one. Example:
        // AttemptCount 2 gives newAttempt 3, a 20-second backoff, and a retry time 20 seconds
        // after now.
        var newAttempt = job.AttemptCount + 1;
        // Uses UTC and the round-trip "o" format, so the stored retry time is an ISO 8601 string
        // ending in Z.
        var nextRetry = DateTime.UtcNow
            .AddSeconds(GetBackoffSeconds(newAttempt))
            .ToString("o");

        await _db.MarkTransportSyncQueueJobFailedAsync(
                job.Id,
                newAttempt,
                error,
                nextRetry,
                ct)
                 .ConfigureAwait(false);

        // Caught exceptions are logged as errors together with the exception object. Failed push
        // results only produce an info line.
        if (ex is not null)
        {
            await App.Log.ErrorAsync(ex, "TransportSyncQueue job failed (id=" + job.Id + ")")
                     .ConfigureAwait(false);
        }
        else
        {
            await App.Log.InfoAsync(
                    "TransportSyncQueue job failed (id=" + job.Id + "): " + error)
                     .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Doubles from 5 seconds on attempt 1 up to 40 seconds on attempt 4, then stays at 80 seconds
    /// for attempt 5 and beyond. Any value outside 1 to 4, including zero or a negative number,
    /// also maps to 80.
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
    /// Payload problems surface as exceptions, and the catch in RunOnceAsync turns them into
    /// retryable failures. Empty or whitespace JSON throws here. Malformed JSON throws from
    /// JsonSerializer. The literal JSON null deserializes to null and hits the second check.
    /// Default serializer options apply, so property names must match case-sensitively.
    /// </summary>
    private static T Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidOperationException("sync_queue.payload_json is empty.");

        var value = JsonSerializer.Deserialize<T>(json);

        if (value is null)
            throw new InvalidOperationException("Failed to deserialize sync_queue.payload_json.");

        return value;
    }
}
