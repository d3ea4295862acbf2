/*
 * Coordinates synchronization between the local database and the backend from one static entry
 * point used by the rest of the app. Public methods lazily create two queue workers, one for
 * tickets, notes, activities and attachments and one for transport items, and hand them the
 * private push callbacks. Those callbacks call App.Api, record server results in App.Db, and turn
 * every exception into a failed PushResult. The main work of each run happens while holding one
 * shared SemaphoreSlim: most runs try to take it with a zero timeout and log a skip when another
 * run holds it, while the notification pull waits for it. A typical run pings the backend, stops
 * if a changed security domain shows the session user deleted, pushes the local queue and then
 * pulls. Domain markers for "security", "access" and "transport" are stored locally only after
 * that domain's step completes.
 */
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using Fennorio.Models.Sync;
using Fennorio.Services.Sync.Tickets.Push;
using Fennorio.Services.Sync.Transport;
using static Fennorio.Services.Sync.Tickets.Push.SyncQueueWorker;

namespace Fennorio.Services.Sync
{
    /// <summary>
    /// Static, so the workers, the gate and the ping service are shared by every caller in the
    /// process.
    /// </summary>
    public static class SyncBootstrapper
    {
        /// <summary>
        /// Created once when the type is first used and reused by every CanStartSyncAsync call.
        /// </summary>
        private static readonly CheckOnlineService _checkOnlineService = new();

        /// <summary>
        /// Called at the start of every run. A successful ping yields true; otherwise it writes one
        /// info log line and yields false, and the caller returns normally without reporting an
        /// error.
        /// </summary>
        private static async Task<bool> CanStartSyncAsync(CancellationToken ct)
        {
            var isOnline = await _checkOnlineService.PingAsync(ct).ConfigureAwait(false);

            if (isOnline)
                return true;

            await App.Log.InfoAsync(
                "SyncBootstrapper: Sync skipped because backend is unavailable.")
                .ConfigureAwait(false);

            return false;
        }

        /// <summary>
        /// Initial and maximum count are both 1, so at most one run holds it at a time. Every
        /// Release sits in a finally that is entered only after a successful wait. This matters
        /// because releasing a SemaphoreSlim past its maximum count throws SemaphoreFullException.
        /// </summary>
        private static readonly SemaphoreSlim _syncGate = new(1, 1);

        /// <summary>
        /// Both workers stay null until EnsureWorkerCreated runs. The guarded methods dereference
        /// them with ! and rely on their public callers having called it first.
        /// </summary>
        private static SyncQueueWorker? _worker;
        private static TransportSyncQueueWorker? _transportWorker;

        /// <summary>
        /// Each worker is built only while its field is null, so later calls keep the existing
        /// instances and whatever state they hold.
        /// </summary>
        public static void EnsureWorkerCreated()
        {
            if (_worker is null)
            {
                // The five callbacks are passed positionally, so their order must match the worker
                // constructor: ticket create, note create, ticket update, activity create,
                // attachment create.
                _worker = new SyncQueueWorker(
                    App.Db,
                    PushTicketCreateAsync,
                    PushNoteCreateAsync,
                    PushTicketUpdateAsync,
                    PushTicketActivityCreateAsync,
                    PushAttachmentCreateAsync);
            }

            // Called unconditionally, so one call prepares both workers even when the ticket
            // worker already existed.
            EnsureTransportWorkerCreated();
        }

        /// <summary>
        /// Full sync. After the ping and the security check, the order is: stale-job recovery,
        /// ticket queue push, transport queue push (only with transport access), incremental pull,
        /// transport pull (only with transport access). Skips return normally, so a caller cannot
        /// tell a skipped run from a completed one.
        /// </summary>
        private static async Task RunOnceGuardedAsync(CancellationToken ct)
        {
            // A zero timeout makes WaitAsync return false at once when another run holds the gate,
            // so concurrent triggers are dropped rather than queued. A token that is already
            // cancelled makes it throw OperationCanceledException here, before the try, so nothing
            // is released.
            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync("SyncBootstrapper: RunOnce skipped (already running).")
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                // Returning inside the try still runs the finally, so an unreachable backend never
                // leaves the gate held.
                if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                    return;

                await App.Log.InfoAsync("SyncBootstrapper: RunOnce started.").ConfigureAwait(false);

                // A new gate service is created per run; nothing from it is kept between runs.
                var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

                bool hasSecurityChanges;

                // Only HttpRequestException is absorbed and treated as "no security change", so
                // the run goes on and meets any network error in the push itself. Any other
                // exception reaches the outer catch and fails the run.
                try
                {
                    hasSecurityChanges =
                        await statusGate.HasDomainChangesAsync("security", ct).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Security pre-push check unavailable. " +
                        "RunOnce will continue with normal network handling.")
                        .ConfigureAwait(false);

                    hasSecurityChanges = false;
                }

                if (hasSecurityChanges)
                {
                    // The core returns true when the session user is deleted and false when not.
                    // It returns null when the server sends no security marker or no session user
                    // is stored. Only true stops the run; false and null both continue to the
                    // push.
                    var securityResult = await RunSecurityChangedCoreAsync(ct).ConfigureAwait(false);

                    if (securityResult == true)
                    {
                        await App.Log.InfoAsync(
                            "SyncBootstrapper: RunOnce stopped because current user is security-revoked.")
                            .ConfigureAwait(false);

                        return;
                    }
                }

                // Runs before the ticket worker's pass, so stale jobs left in the sending state by
                // an earlier start are soft-deleted first.
                await RunSyncQueueRecoveryCheckAsync(ct).ConfigureAwait(false);

                // The ! holds because every public entry point that leads here calls
                // EnsureWorkerCreated first.
                await _worker!.RunOnceAsync(ct).ConfigureAwait(false);

                // Transport access is read once from the locally stored menu modules and reused
                // for both the transport push and the transport pull below. A module with Code
                // "Transport" also counts, since the comparison ignores case.
                var modules = await App.Db.GetAppMenuModulesAsync().ConfigureAwait(false);

                var hasTransportAccess = modules.Exists(module =>
                    string.Equals(module.Code, "transport", StringComparison.OrdinalIgnoreCase));

                if (hasTransportAccess)
                    await _transportWorker!.RunOnceAsync(ct).ConfigureAwait(false);

                // The incremental pull runs after both pushes, so queued local changes are sent
                // before server changes are pulled.
                await App.Orchestrator.RunIncrementalPullAsync(ct).ConfigureAwait(false);

                if (hasTransportAccess)
                {
                    await App.Orchestrator.RunTransportPullAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Transport access not available. Transport startup sync skipped.")
                        .ConfigureAwait(false);
                }

                await App.Log.InfoAsync("SyncBootstrapper: RunOnce finished.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so the caller still sees the failure; the finally
                // releases the gate either way.
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunOnce failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }


        /// <summary>
        /// Ticket-only variant of RunOnceGuardedAsync: same gate, ping and security check, then the
        /// ticket worker push and a ticket-related pull. It does no stale-job recovery and touches
        /// no transport data.
        /// </summary>
        private static async Task RunTicketRelatedGuardedAsync(CancellationToken ct)
        {
            // Shares _syncGate with every other run, so a full sync in progress turns this call
            // into a logged no-op.
            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync("SyncBootstrapper: RunTicketRelated skipped (already running).")
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                    return;

                await App.Log.InfoAsync("SyncBootstrapper: RunTicketRelated started.")
                    .ConfigureAwait(false);

                var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

                bool hasSecurityChanges;

                // Same handling as in RunOnceGuardedAsync: an unreachable security check counts as
                // no change.
                try
                {
                    hasSecurityChanges =
                        await statusGate.HasDomainChangesAsync("security", ct).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Security pre-push check unavailable. " +
                        "RunTicketRelated will continue with normal network handling.")
                        .ConfigureAwait(false);

                    hasSecurityChanges = false;
                }

                if (hasSecurityChanges)
                {
                    var securityResult = await RunSecurityChangedCoreAsync(ct).ConfigureAwait(false);

                    if (securityResult == true)
                    {
                        await App.Log.InfoAsync(
                            "SyncBootstrapper: RunTicketRelated stopped because current user is security-revoked.")
                            .ConfigureAwait(false);

                        return;
                    }
                }

                await _worker!.RunOnceAsync(ct).ConfigureAwait(false);

                // Pulls after the push, the same push-then-pull order as the full run.
                await App.Orchestrator.RunTicketRelatedPullAsync(ct).ConfigureAwait(false);

                await App.Log.InfoAsync("SyncBootstrapper: RunTicketRelated finished.")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunTicketRelated failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }
        /// <summary>
        /// Note-only variant: the same checks and the same ticket worker push, followed by a
        /// note-related pull instead of a ticket-related one.
        /// </summary>
        private static async Task RunNoteRelatedGuardedAsync(CancellationToken ct)
        {
            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync("SyncBootstrapper: RunNoteRelated skipped (already running).")
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                    return;

                await App.Log.InfoAsync("SyncBootstrapper: RunNoteRelated started.")
                    .ConfigureAwait(false);

                var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

                bool hasSecurityChanges;

                try
                {
                    hasSecurityChanges =
                        await statusGate.HasDomainChangesAsync("security", ct).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Security pre-push check unavailable. " +
                        "RunNoteRelated will continue with normal network handling.")
                        .ConfigureAwait(false);

                    hasSecurityChanges = false;
                }

                if (hasSecurityChanges)
                {
                    var securityResult = await RunSecurityChangedCoreAsync(ct).ConfigureAwait(false);

                    if (securityResult == true)
                    {
                        await App.Log.InfoAsync(
                            "SyncBootstrapper: RunNoteRelated stopped because current user is security-revoked.")
                            .ConfigureAwait(false);

                        return;
                    }
                }

                await _worker!.RunOnceAsync(ct).ConfigureAwait(false);

                await App.Orchestrator.RunNoteRelatedPullAsync(ct).ConfigureAwait(false);

                await App.Log.InfoAsync("SyncBootstrapper: RunNoteRelated finished.")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunNoteRelated failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }

        /// <summary>
        /// Recovers jobs left in the sending state. It lists them and writes one log line per job
        /// with its id, entity, operation, attempt count and update time. It then soft-deletes them
        /// and, when at least one was removed, tells the user on the main thread. What counts as
        /// stale is decided inside App.Db.
        /// </summary>
        private static async Task RunSyncQueueRecoveryCheckAsync(CancellationToken ct)
        {
            // Cancellation is checked only here; the database calls below take no token.
            ct.ThrowIfCancellationRequested();

            var staleJobs = await App.Db.GetStaleSendingSyncQueueJobsAsync()
                .ConfigureAwait(false);

            // An empty result means nothing is logged per job, nothing is deleted and no alert is
            // shown.
            if (staleJobs.Length == 0)
                return;

            await App.Log.InfoAsync(
                $"SyncQueueRecovery: stale sending jobs found={staleJobs.Length}.")
                .ConfigureAwait(false);

            // Job details are logged before the delete, so the log keeps them after the rows are
            // soft-deleted.
            foreach (var job in staleJobs)
            {
                await App.Log.InfoAsync(
                    $"SyncQueueRecovery: stale job " +
                    $"id={job.Id}, " +
                    $"entity_type={job.EntityType}, " +
                    $"entity_id={job.EntityId}, " +
                    $"operation={job.Operation}, " +
                    $"attempt_count={job.AttemptCount}, " +
                    $"updated_at_utc={job.UpdatedAtUtc}.")
                    .ConfigureAwait(false);
            }

            // The alert depends on the count returned by the delete, not on the length of the list
            // logged above, since the two come from separate database calls.
            var recoveredCount =
                await App.Db.SoftDeleteStaleSendingSyncQueueJobsAsync().ConfigureAwait(false);

            await App.Log.InfoAsync(
                $"SyncQueueRecovery: stale sending jobs soft-deleted={recoveredCount}.")
                .ConfigureAwait(false);

            if (recoveredCount > 0)
            {
                // BeginInvokeOnMainThread only queues the lambda, so recovery returns without
                // waiting for the alert. The lambda is async void, so its own catch is the only
                // place an exception from showing the alert is handled.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // When Shell.Current is null or not a Page, no alert is shown and nothing
                        // is logged.
                        if (Shell.Current is Page currentPage)
                        {
                            // User-facing Bulgarian text. The title reports an interrupted
                            // synchronization. The body says an unfinished operation from a
                            // previous start was found and that recent changes may not have been
                            // saved.
                            await currentPage.DisplayAlertAsync(
                                "Прекъсната синхронизация",
                                "Открита е незавършена операция от предишно стартиране. Една или повече последни промени може да не са записани. Провери съответния запис.",
                                "OK");
                        }
                    }
                    catch (Exception ex)
                    {
                        await App.Log.ErrorAsync(
                            ex,
                            "SyncQueueRecovery: notification display failed.");
                    }
                });
            }
        }

        /// <summary>
        /// With no session it returns at once, without creating workers. Otherwise the bearer token
        /// is set before the run, so every API call in it carries that token. The token value
        /// itself is not checked here.
        /// </summary>
        public static async Task TryRunOnceOnAppStartAsync(
            bool hasSession,
            string token,
            CancellationToken ct)
        {
            if (!hasSession)
                return;

            EnsureWorkerCreated();
            App.Api.SetBearerToken(token);
            await RunOnceGuardedAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Creating the workers first is what makes the ! dereferences in RunOnceGuardedAsync hold.
        /// </summary>
        public static async Task RunOnceAsync(CancellationToken ct = default)
        {
            EnsureWorkerCreated();
            await RunOnceGuardedAsync(ct).ConfigureAwait(false);
        }

        public static async Task RunTicketRelatedSyncAsync(CancellationToken ct = default)
        {
            EnsureWorkerCreated();
            await RunTicketRelatedGuardedAsync(ct).ConfigureAwait(false);
        }

        public static async Task RunNoteRelatedSyncAsync(CancellationToken ct = default)
        {
            EnsureWorkerCreated();
            await RunNoteRelatedGuardedAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true when the session user is deleted and false when not. It returns null when
        /// offline, when the security domain is unchanged, when another run holds the gate, when
        /// the server marker is missing, or when no session user is stored. The ping and the change
        /// check run before the gate is taken, so they can happen while another sync is in
        /// progress. An HttpRequestException from the change check is not caught here and reaches
        /// the caller.
        /// </summary>
        public static async Task<bool?> RunSecurityIfChangedAsync(CancellationToken ct)
        {
            if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                return null;

            var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

            if (!await statusGate.HasDomainChangesAsync("security", ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Security domain unchanged. Check skipped.")
                    .ConfigureAwait(false);

                return null;
            }

            // The gate is taken only after a change is known, so an unchanged domain never
            // competes for it.
            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: RunSecurityIfChanged skipped (sync already running).")
                    .ConfigureAwait(false);

                return null;
            }

            try
            {
                return await RunSecurityChangedCoreAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunSecurityIfChanged failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }

        /// <summary>
        /// Every caller in this class holds _syncGate when calling it. It needs the server's
        /// security marker and a stored session user, then refreshes users through App.Sync and
        /// checks whether the session user is now marked deleted. The marker is stored only for a
        /// user who is not deleted, so for a deleted user the local security marker keeps its
        /// previous value.
        /// </summary>
        private static async Task<bool?> RunSecurityChangedCoreAsync(CancellationToken ct)
        {
            // Only the "security" entry of the status map is read. A map without that key yields
            // null before any user data is touched.
            if (!(await App.Api.GetSyncStatusAsync(ct).ConfigureAwait(false)).TryGetValue(
                    "security",
                    out long serverMarker))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Security server marker missing.")
                    .ConfigureAwait(false);

                return null;
            }

            var sessionUserId = await App.Db.GetSessionUserIdAsync().ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(sessionUserId))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Session user missing during security check.")
                    .ConfigureAwait(false);

                return null;
            }

            // Users are refreshed before IsUserDeletedAsync, so the deleted check reads the local
            // data as left by this refresh.
            await App.Sync.SyncUsersAsync(ct).ConfigureAwait(false);

            var isDeleted = await App.Db.IsUserDeletedAsync(sessionUserId).ConfigureAwait(false);

            if (!isDeleted)
                await App.Db.SetDomainMarkerAsync("security", serverMarker).ConfigureAwait(false);

            await App.Log.InfoAsync(
                $"SyncBootstrapper: Security domain processed. " +
                $"Marker={serverMarker}, " +
                $"UserDeleted={isDeleted}.")
                .ConfigureAwait(false);

            return isDeleted;
        }

        /// <summary>
        /// Copies the local ticket into the create request field by field. After the server
        /// answers, ConfirmTicketCreateEarlyAsync links the local row, by its ClientLocalId, to the
        /// returned server id, update time and version. Every exception, including cancellation,
        /// becomes PushResult.Fail with the exception message, leaving the retry decision to the
        /// queue worker.
        /// </summary>
        private static async Task<PushResult> PushTicketCreateAsync(
            TicketCreatePayload payload,
            CancellationToken ct)
        {
            try
            {
                var dto = new ApiClient.CreateTicketRequest
                {
                    ClientLocalId = payload.Ticket.ClientLocalId,
                    FactoryId = payload.Ticket.FactoryId,
                    TeamId = payload.Ticket.TeamId,
                    PlantId = payload.Ticket.PlantId,
                    LineId = payload.Ticket.LineId,
                    ModuleId = payload.Ticket.ModuleId,
                    IssueTypeId = payload.Ticket.IssueTypeId,
                    Title = payload.Ticket.Title,
                    Description = payload.Ticket.Description,
                    Status = payload.Ticket.Status,
                    Priority = payload.Ticket.Priority,
                    CreatedByUserId = payload.Ticket.CreatedByUserId,
                    AssignedToUserId = payload.Ticket.AssignedToUserId
                };

                var created = await App.Api.CreateTicketAsync(dto, ct).ConfigureAwait(false);

                await App.Db.ConfirmTicketCreateEarlyAsync(
                        payload.Ticket.ClientLocalId,
                        created.Id,
                        created.UpdatedAtUtc,
                        created.Version)
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    "SyncBootstrapper: TicketCreate push ok. Confirm delegated to orchestrator.")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: TicketCreate push failed.")
                .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// A null response is read as the ticket not existing on the server and becomes a failure
        /// with a fixed message. Unlike the transport update push, nothing is written to the local
        /// database on success.
        /// </summary>
        private static async Task<PushResult> PushTicketUpdateAsync(
            string ticketId,
            ApiClient.UpdateTicketRequest payload,
            CancellationToken ct)
        {
            try
            {
                var updated = await App.Api.UpdateTicketAsync(ticketId, payload, ct).ConfigureAwait(false);

                if (updated is null)
                {
                    await App.Log.InfoAsync(
                        $"SyncBootstrapper: TicketUpdate push returned not found for ticketId={ticketId}.")
                        .ConfigureAwait(false);

                    return PushResult.Fail("Ticket not found on server.");
                }

                await App.Log.InfoAsync(
                    $"SyncBootstrapper: TicketUpdate push ok for ticketId={ticketId}. Confirm delegated to orchestrator.")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    $"SyncBootstrapper: TicketUpdate push failed for ticketId={ticketId}.")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }
        /// <summary>
        /// ticketId is a local id. The server id of the non-deleted ticket and the user id of the
        /// most recently updated non-deleted session row are both read on one connection, and the
        /// upload targets the server ticket. If the ticket has no server id or is deleted locally,
        /// the push fails without an upload. A missing session user is passed on as null.
        /// </summary>
        private static async Task<PushResult> PushAttachmentCreateAsync(
            string ticketId,
            string localPath,
            string clientLocalId,
            string fileName,
            string contentType,
            CancellationToken ct)
        {
            try
            {
                string? remoteTicketId = null;
                string? createdByUserId = null;

                // await using disposes the connection when the method exits, on both the success
                // and the failure path.
                await using var conn = App.Db.OpenConnection();
                await conn.OpenAsync(ct).ConfigureAwait(false);

                await using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
            SELECT server_id
            FROM tickets
            WHERE id = @id
              AND deleted_at_utc IS NULL
            LIMIT 1;";

                    cmd.Parameters.AddWithValue("@id", ticketId);

                    var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // No row gives a null scalar, and a NULL column gives DBNull, whose ToString
                    // is an empty string. The IsNullOrWhiteSpace check below treats both the same.
                    remoteTicketId = scalar?.ToString();
                }

                await using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
            SELECT user_id
            FROM session
            WHERE deleted_at_utc IS NULL
            ORDER BY updated_at_utc DESC
            LIMIT 1;";

                    var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    createdByUserId = scalar?.ToString();
                }

                // The server-id check comes after both queries, so the session row is read even
                // when the push then fails.
                if (string.IsNullOrWhiteSpace(remoteTicketId))
                {
                    await App.Log.InfoAsync(
                        $"SyncBootstrapper: AttachmentCreate skipped - no server_id for local ticketId={ticketId}.")
                        .ConfigureAwait(false);

                    // A missing server id is reported as a plain failure, in the same form as any
                    // other error.
                    return PushResult.Fail("Ticket server_id not found.");
                }

                await App.Api
                    .UploadAttachmentAsync(
                        remoteTicketId,
                        localPath,
                        clientLocalId,
                        fileName,
                        contentType,
                        createdByUserId,
                        ct)
                    .ConfigureAwait(false);

                await App.Log.InfoAsync("SyncBootstrapper: AttachmentCreate push ok.")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: AttachmentCreate push failed.")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// The payload is sent as received; no id translation is done here, and the server response
        /// is not used.
        /// </summary>
        private static async Task<PushResult> PushNoteCreateAsync(
            ApiClient.CreateNoteRequest payload,
            CancellationToken ct)
        {
            try
            {
                await App.Api.CreateNoteAsync(payload, ct).ConfigureAwait(false);
                await App.Log.InfoAsync("SyncBootstrapper: NoteCreate push ok.").ConfigureAwait(false);
                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: NoteCreate push failed.")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// payload.TicketId holds the local ticket id. A new request is built with the server id in
        /// its place and the other four fields copied, leaving the queued payload unchanged. For
        /// example, local id "L1" with server_id "S9" is sent as TicketId "S9".
        /// </summary>
        private static async Task<PushResult> PushTicketActivityCreateAsync(
            ApiClient.CreateTicketActivityRequest payload,
            CancellationToken ct)
        {
            try
            {
                string? remoteTicketId = null;

                await using var conn = App.Db.OpenConnection();
                await conn.OpenAsync(ct).ConfigureAwait(false);

                await using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT server_id
FROM tickets
WHERE id = @id
  AND deleted_at_utc IS NULL
LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", payload.TicketId);

                    var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    remoteTicketId = scalar?.ToString();
                }

                if (string.IsNullOrWhiteSpace(remoteTicketId))
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: TicketActivityCreate skipped - no server_id for local ticketId=" +
                        payload.TicketId + ".")
                        .ConfigureAwait(false);

                    return PushResult.Fail("Ticket server_id not found.");
                }

                var serverPayload = new ApiClient.CreateTicketActivityRequest
                {
                    ClientLocalId = payload.ClientLocalId,
                    TicketId = remoteTicketId,
                    UserId = payload.UserId,
                    ActivityType = payload.ActivityType,
                    Message = payload.Message
                };

                await App.Api.CreateTicketActivityAsync(serverPayload, ct).ConfigureAwait(false);
                await App.Log.InfoAsync("SyncBootstrapper: TicketActivityCreate push ok.").ConfigureAwait(false);
                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: TicketActivityCreate push failed.")
                    .ConfigureAwait(false);
                return PushResult.Fail(ex.Message);
            }
        }
        /// <summary>
        /// Seven callbacks are passed positionally, in the order the transport worker constructor
        /// expects: request create, update, status change, delete, comment create, attachment
        /// create, seen upsert.
        /// </summary>
        private static void EnsureTransportWorkerCreated()
        {
            if (_transportWorker is not null)
                return;

            _transportWorker = new TransportSyncQueueWorker(
                App.Db,
                PushTransportRequestCreateAsync,
                PushTransportRequestUpdateAsync,
                PushTransportRequestStatusAsync,
                PushTransportRequestDeleteAsync,
                PushTransportCommentCreateAsync,
                PushTransportAttachmentCreateAsync,
                PushTransportSeenUpsertAsync
            );
        }
        /// <summary>
        /// The payload goes to the server unchanged. The response's id, update time and version are
        /// then stored against the payload's ClientLocalId through
        /// ConfirmTransportRequestCreateEarlyAsync.
        /// </summary>
        private static async Task<PushResult> PushTransportRequestCreateAsync(
            ApiClient.CreateTransportRequest payload,
            CancellationToken ct)
        {
            try
            {
                var created = await App.Api
                    .CreateTransportRequestAsync(payload, ct)
                    .ConfigureAwait(false);

                await App.Db
                    .ConfirmTransportRequestCreateEarlyAsync(
                        payload.ClientLocalId,
                        created.Id,
                        created.UpdatedAtUtc,
                        created.Version)
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    "SyncBootstrapper: TransportRequestCreate push ok. ServerId=" +
                    created.Id + ".")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    "SyncBootstrapper: TransportRequestCreate push failed.")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }
        /// <summary>
        /// transportRequestId is passed straight to the API as the server id. On success the
        /// returned request is upserted locally, so the local row takes the server's values.
        /// </summary>
        private static async Task<PushResult> PushTransportRequestUpdateAsync(
            string transportRequestId,
            ApiClient.UpdateTransportRequest payload,
            CancellationToken ct)
        {
            try
            {
                var updated = await App.Api
                    .UpdateTransportRequestAsync(transportRequestId, payload, ct)
                    .ConfigureAwait(false);

                await App.Db
                    .UpsertTransportRequestsAsync(new[] { updated })
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    "SyncBootstrapper: TransportRequestUpdate push ok. ServerId=" +
                    updated.Id + ".")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (HttpRequestException ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    $"SyncBootstrapper: TransportRequestUpdate push failed. " +
                    $"ServerId={transportRequestId}, " +
                    $"StatusCode={(int?)ex.StatusCode}.")
                    .ConfigureAwait(false);

                // HTTP failures are classified for the worker: 403 is Permanent, 409 is Conflict,
                // and any other code, including no code at all, is Transient. For example, a 500
                // gives Transient with statusCode 500, and a connection failure with no response
                // gives Transient with statusCode null.
                var kind = ex.StatusCode switch
                {
                    System.Net.HttpStatusCode.Forbidden =>
                        PushFailureKind.Permanent,

                    System.Net.HttpStatusCode.Conflict =>
                        PushFailureKind.Conflict,

                    _ =>
                        PushFailureKind.Transient
                };

                // The result carries the kind, the message, the numeric status code and the
                // exception itself.
                return PushResult.Fail(
                    kind,
                    ex.Message,
                    statusCode: ex.StatusCode is null
                        ? null
                        : (int)ex.StatusCode.Value,
                    exception: ex);
            }
            catch (Exception ex)
            {
                // Any exception other than HttpRequestException falls back to the single-message
                // Fail overload, with no failure kind or status code.
                await App.Log.ErrorAsync(
                    ex,
                    "SyncBootstrapper: TransportRequestUpdate push failed. ServerId=" +
                    transportRequestId + ".")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }
        /// <summary>
        /// Same shape as the update push: the response is upserted locally. Every exception, HTTP
        /// ones included, becomes a plain Fail with no failure kind or status code.
        /// </summary>
        private static async Task<PushResult> PushTransportRequestStatusAsync(
            string transportRequestId,
            ApiClient.ChangeTransportRequestStatusRequest payload,
            CancellationToken ct)
        {
            try
            {
                var updated = await App.Api
                    .ChangeTransportRequestStatusAsync(transportRequestId, payload, ct)
                    .ConfigureAwait(false);

                await App.Db
                    .UpsertTransportRequestsAsync(new[] { updated })
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    $"SyncBootstrapper: TransportRequestStatus push ok. " +
                    $"ServerId={updated.Id}, Status={updated.Status}.")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    "SyncBootstrapper: TransportRequestStatus push failed. ServerId=" +
                    transportRequestId + ".")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }
        /// <summary>
        /// On success nothing local is changed; only the server call and a log line happen.
        /// </summary>
        private static async Task<PushResult> PushTransportRequestDeleteAsync(
            string transportRequestId,
            CancellationToken ct)
        {
            try
            {
                await App.Api
                    .DeleteTransportRequestAsync(transportRequestId, ct)
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    "SyncBootstrapper: TransportRequestDelete push ok. ServerId=" +
                    transportRequestId + ".")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (HttpRequestException ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    $"SyncBootstrapper: TransportRequestDelete push failed. " +
                    $"ServerId={transportRequestId}, " +
                    $"StatusCode={(int?)ex.StatusCode}.")
                    .ConfigureAwait(false);

                // Here 404 is also Permanent, unlike in the update push: deleting a request the
                // server no longer has gives Permanent with statusCode 404. Unlike the update
                // push, the exception itself is not attached to the result.
                var kind = ex.StatusCode switch
                {
                    System.Net.HttpStatusCode.Forbidden =>
                        PushFailureKind.Permanent,

                    System.Net.HttpStatusCode.NotFound =>
                        PushFailureKind.Permanent,

                    System.Net.HttpStatusCode.Conflict =>
                        PushFailureKind.Conflict,

                    _ =>
                        PushFailureKind.Transient
                };

                return PushResult.Fail(
                    kind,
                    ex.Message,
                    statusCode: ex.StatusCode is null
                        ? null
                        : (int)ex.StatusCode.Value);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    "SyncBootstrapper: TransportRequestDelete push failed. ServerId=" +
                    transportRequestId + ".")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }
        /// <summary>
        /// The server's created comment, carrying its server id and ClientLocalId, is upserted into
        /// the local database.
        /// </summary>
        private static async Task<PushResult> PushTransportCommentCreateAsync(
            ApiClient.CreateTransportComment payload,
            CancellationToken ct)
        {
            try
            {
                var created = await App.Api
                    .CreateTransportCommentAsync(payload, ct)
                    .ConfigureAwait(false);

                await App.Db
                    .UpsertTransportCommentsAsync(new[] { created })
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    $"SyncBootstrapper: TransportCommentCreate push ok. " +
                    $"ServerId={created.Id}, " +
                    $"ClientLocalId={created.ClientLocalId}.")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    "SyncBootstrapper: TransportCommentCreate push failed. ClientLocalId=" +
                    payload.ClientLocalId + ".")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }
        /// <summary>
        /// The parent comment must already have a server id. When it does not, the
        /// InvalidOperationException thrown here is caught by this method's own catch and returned
        /// as a Fail with its message. Otherwise the file is uploaded against the server comment
        /// id, and the server's attachment record is stored against the local AttachmentId.
        /// </summary>
        private static async Task<PushResult> PushTransportAttachmentCreateAsync(
            ApiClient.CreateTransportAttachment payload,
            CancellationToken ct)
        {
            try
            {
                var transportCommentServerId =
                    await App.Db
                        .GetTransportCommentServerIdAsync(payload.TransportCommentId)
                        .ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(transportCommentServerId))
                {
                    throw new InvalidOperationException(
                        "Transport comment has no server_id yet. LocalId=" +
                        payload.TransportCommentId);
                }

                // A rooted path is used as is, and a relative one is resolved through
                // AttachmentStoragePath. For example, "x/photo.jpg" goes through Resolve, while an
                // already absolute path does not.
                var absolutePath = Path.IsPathRooted(payload.LocalPath)
                    ? payload.LocalPath
                    : Attachments.AttachmentStoragePath.Resolve(payload.LocalPath);

                var created = await App.Api
                    .UploadTransportAttachmentAsync(
                        transportCommentServerId,
                        payload.ClientLocalId,
                        absolutePath,
                        payload.OriginalFileName,
                        payload.ContentType,
                        ct)
                    .ConfigureAwait(false);

                await App.Db
                    .ConfirmTransportAttachmentCreateAsync(
                        payload.AttachmentId,
                        created)
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    $"SyncBootstrapper: TransportAttachmentCreate push ok. " +
                    $"ServerId={created.Id}, " +
                    $"ClientLocalId={created.ClientLocalId}, " +
                    $"CommentServerId={transportCommentServerId}.")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    $"SyncBootstrapper: TransportAttachmentCreate push failed. " +
                    $"AttachmentLocalId={payload.AttachmentId}, " +
                    $"CommentLocalId={payload.TransportCommentId}.")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Needs the server id of the parent request, looked up and failing in the same way as the
        /// transport attachment push. The server's seen record is then stored against the local
        /// TransportSeenId.
        /// </summary>
        private static async Task<PushResult> PushTransportSeenUpsertAsync(
            ApiClient.CreateTransportSeen payload,
            CancellationToken ct)
        {
            try
            {
                var transportRequestServerId =
                    await App.Db
                        .GetTransportRequestServerIdAsync(payload.TransportRequestId)
                        .ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(transportRequestServerId))
                {
                    throw new InvalidOperationException(
                        "Transport request has no server_id yet. LocalId=" +
                        payload.TransportRequestId);
                }

                // The server call takes only the request's server id; no other payload field is
                // sent.
                var remoteSeen = await App.Api
                    .MarkTransportSeenAsync(transportRequestServerId, ct)
                    .ConfigureAwait(false);

                await App.Db
                    .ConfirmTransportSeenUpsertAsync(
                        payload.TransportSeenId,
                        remoteSeen)
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    $"SyncBootstrapper: TransportSeen upsert push ok. " +
                    $"ServerId={remoteSeen.Id}, " +
                    $"RequestServerId={transportRequestServerId}.")
                    .ConfigureAwait(false);

                return PushResult.Ok();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    $"SyncBootstrapper: TransportSeen upsert push failed. " +
                    $"SeenLocalId={payload.TransportSeenId}, " +
                    $"RequestLocalId={payload.TransportRequestId}.")
                    .ConfigureAwait(false);

                return PushResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Transport access is checked before the gate is touched, so a user without the module
        /// gets a log line and no ping. The remaining checks happen inside the guarded method.
        /// </summary>
        public static async Task RunTransportRelatedSyncAsync(CancellationToken ct)
        {
            var modules = await App.Db.GetAppMenuModulesAsync().ConfigureAwait(false);

            var hasTransportAccess = modules.Exists(module =>
                string.Equals(module.Code, "transport", StringComparison.OrdinalIgnoreCase));

            if (!hasTransportAccess)
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Transport access not available. Transport related sync skipped.")
                    .ConfigureAwait(false);

                return;
            }

            EnsureWorkerCreated();
            await RunTransportRelatedGuardedAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the transport access flag after the access domain changed. It returns null when
        /// offline, when the domain is unchanged, when another run holds the gate, when the server
        /// marker is missing, or when no active user is stored. No security check is made here.
        /// </summary>
        public static async Task<bool?> RunTransportAccessIfChangedAsync(CancellationToken ct)
        {
            if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                return null;

            var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

            if (!await statusGate.HasDomainChangesAsync("access", ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Access domain unchanged. Check skipped.")
                    .ConfigureAwait(false);

                return null;
            }

            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: RunTransportAccessIfChanged skipped (sync already running).")
                    .ConfigureAwait(false);

                return null;
            }

            try
            {
                if (!(await App.Api.GetSyncStatusAsync(ct).ConfigureAwait(false)).TryGetValue(
                        "access",
                        out long serverMarker))
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Access server marker missing.")
                        .ConfigureAwait(false);

                    return null;
                }

                // Module access is refreshed before the local rows are read, so the rows read
                // below are the ones left after this refresh.
                await App.Sync.SyncUserAppModulesAsync(ct).ConfigureAwait(false);

                // The active user is read here, whereas the security check reads the session user.
                var activeUserId = await App.Db.GetActiveUserIdAsync().ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(activeUserId))
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Active user missing during access check.")
                        .ConfigureAwait(false);

                    return null;
                }

                var accessRows =
                    await App.Db.ReadUserAppModuleAccessRowsAsync(activeUserId).ConfigureAwait(false);

                // The first row with module code "transport" decides, and with no such row the
                // result is false. For example, rows for "tickets" and "Transport" with HasAccess
                // false give false.
                var hasTransportAccess = false;

                foreach (var row in accessRows)
                {
                    if (string.Equals(row.ModuleCode, "transport", StringComparison.OrdinalIgnoreCase))
                    {
                        hasTransportAccess = row.HasAccess;
                        break;
                    }
                }

                // The marker is stored whatever the access result, unlike the security marker,
                // which is held back for a deleted user.
                await App.Db.SetDomainMarkerAsync("access", serverMarker).ConfigureAwait(false);

                await App.Log.InfoAsync(
                    $"SyncBootstrapper: Access domain processed. " +
                    $"Marker={serverMarker}, " +
                    $"TransportAccess={hasTransportAccess}.")
                    .ConfigureAwait(false);

                return hasTransportAccess;
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunTransportAccessIfChanged failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }

        /// <summary>
        /// Returns true only when the transport pull fully succeeded and the marker was stored. The
        /// ping, the module access check and the change check all run before the gate. A false
        /// result can mean offline, no access, an unchanged domain, a busy gate, a missing marker
        /// or a partial pull.
        /// </summary>
        public static async Task<bool> RunTransportIfChangedAsync(CancellationToken ct)
        {
            if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                return false;

            var modules = await App.Db.GetAppMenuModulesAsync().ConfigureAwait(false);

            var hasTransportAccess = modules.Exists(module =>
                string.Equals(module.Code, "transport", StringComparison.OrdinalIgnoreCase));

            if (!hasTransportAccess)
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Transport access not available. Transport pull skipped.")
                    .ConfigureAwait(false);

                return false;
            }

            var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

            // The change check comes after the access check, so a user without access never
            // reaches it.
            if (!await statusGate.HasDomainChangesAsync("transport", ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Transport domain unchanged. Pull skipped.")
                    .ConfigureAwait(false);

                return false;
            }

            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: RunTransportIfChanged skipped (sync already running).")
                    .ConfigureAwait(false);

                return false;
            }

            try
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: RunTransportIfChanged started.")
                    .ConfigureAwait(false);

                // The server marker is read before the pull starts, so the value stored afterwards
                // is the one seen when the pull began.
                if (!(await App.Api.GetSyncStatusAsync(ct).ConfigureAwait(false)).TryGetValue(
                        "transport",
                        out long serverMarker))
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Transport server marker missing.")
                        .ConfigureAwait(false);

                    return false;
                }

                var isFullSuccess =
                    await App.Orchestrator.RunTransportPullCheckedAsync(ct).ConfigureAwait(false);

                // After a partial pull the marker keeps its old value, and false is returned
                // without an exception.
                if (!isFullSuccess)
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Transport pull was not fully successful. Domain marker was not updated.")
                        .ConfigureAwait(false);

                    return false;
                }

                await App.Db.SetDomainMarkerAsync("transport", serverMarker).ConfigureAwait(false);

                await App.Log.InfoAsync(
                    $"SyncBootstrapper: RunTransportIfChanged finished. " +
                    $"Marker={serverMarker}.")
                    .ConfigureAwait(false);

                return true;
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunTransportIfChanged failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }

        /// <summary>
        /// Unlike the other runs, it waits for the gate instead of skipping, so a notification pull
        /// queues behind a running sync. Cancellation while waiting throws before the try, with
        /// nothing to release. It checks neither transport access nor the domain marker, and stores
        /// no marker.
        /// </summary>
        public static async Task<bool> RunTransportPullForNotificationAsync(CancellationToken ct)
        {
            await _syncGate.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                // The ping runs only after the gate is taken, so a long wait is followed by a
                // fresh reachability check.
                if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                    return false;

                await App.Log.InfoAsync(
                    "SyncBootstrapper: Transport notification pull started.")
                    .ConfigureAwait(false);

                var isFullSuccess =
                    await App.Orchestrator.RunTransportPullCheckedAsync(ct).ConfigureAwait(false);

                if (!isFullSuccess)
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Transport notification pull was not fully successful.")
                        .ConfigureAwait(false);

                    return false;
                }

                await App.Log.InfoAsync(
                    "SyncBootstrapper: Transport notification pull finished.")
                    .ConfigureAwait(false);

                return true;
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    "SyncBootstrapper: Transport notification pull failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }
        /// <summary>
        /// Checks transport access from the local menu modules before any worker is created or the
        /// gate is taken.
        /// </summary>
        public static async Task RunTransportPushAsync(CancellationToken ct)
        {
            var modules = await App.Db.GetAppMenuModulesAsync().ConfigureAwait(false);

            var hasTransportAccess = modules.Exists(module =>
                string.Equals(module.Code, "transport", StringComparison.OrdinalIgnoreCase));

            if (!hasTransportAccess)
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: Transport access not available. Transport push skipped.")
                    .ConfigureAwait(false);

                return;
            }

            EnsureWorkerCreated();
            await RunTransportPushGuardedAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// No access check is made here. A blank id is rejected in the guarded method before the
        /// gate is taken.
        /// </summary>
        public static async Task RunTransportSeenPullAsync(
            string transportRequestLocalId,
            CancellationToken ct)
        {
            EnsureWorkerCreated();

            await RunTransportSeenPullGuardedAsync(
                    transportRequestLocalId,
                    ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Transport variant of the full run: ping and security check, then the transport worker
        /// push and a transport pull. It does not check transport access itself;
        /// RunTransportRelatedSyncAsync does that before calling it.
        /// </summary>
        private static async Task RunTransportRelatedGuardedAsync(CancellationToken ct)
        {
            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync("SyncBootstrapper: RunTransportRelated skipped (already running).")
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                    return;

                await App.Log.InfoAsync("SyncBootstrapper: RunTransportRelated started.")
                    .ConfigureAwait(false);

                var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

                bool hasSecurityChanges;

                try
                {
                    hasSecurityChanges =
                        await statusGate.HasDomainChangesAsync("security", ct).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Security pre-push check unavailable. " +
                        "Transport related sync will continue with normal network handling.")
                        .ConfigureAwait(false);

                    hasSecurityChanges = false;
                }

                if (hasSecurityChanges)
                {
                    var securityResult = await RunSecurityChangedCoreAsync(ct).ConfigureAwait(false);

                    if (securityResult == true)
                    {
                        await App.Log.InfoAsync(
                            "SyncBootstrapper: RunTransportRelated stopped because current user is security-revoked.")
                            .ConfigureAwait(false);

                        return;
                    }
                }

                // Push before pull, the same order as the full run.
                await _transportWorker!.RunOnceAsync(ct).ConfigureAwait(false);

                await App.Orchestrator.RunTransportPullAsync(ct).ConfigureAwait(false);

                await App.Log.InfoAsync("SyncBootstrapper: RunTransportRelated finished.")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunTransportRelated failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }
        /// <summary>
        /// Push-only: after the ping and the security check it runs one pass of the transport
        /// worker and pulls nothing.
        /// </summary>
        private static async Task RunTransportPushGuardedAsync(CancellationToken ct)
        {
            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync("SyncBootstrapper: RunTransportPush skipped (sync already running).")
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                    return;

                await App.Log.InfoAsync("SyncBootstrapper: RunTransportPush started.")
                    .ConfigureAwait(false);

                var statusGate = new Fennorio.Services.SyncStatus.SyncStatusGateService();

                bool hasSecurityChanges;

                try
                {
                    hasSecurityChanges =
                        await statusGate.HasDomainChangesAsync("security", ct).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    await App.Log.InfoAsync(
                        "SyncBootstrapper: Security pre-push check unavailable. " +
                        "Transport push will continue with normal network handling.")
                        .ConfigureAwait(false);

                    hasSecurityChanges = false;
                }

                if (hasSecurityChanges)
                {
                    var securityResult = await RunSecurityChangedCoreAsync(ct).ConfigureAwait(false);

                    if (securityResult == true)
                    {
                        await App.Log.InfoAsync(
                            "SyncBootstrapper: RunTransportPush stopped because current user is security-revoked.")
                            .ConfigureAwait(false);

                        return;
                    }
                }

                await _transportWorker!.RunOnceAsync(ct).ConfigureAwait(false);

                await App.Log.InfoAsync("SyncBootstrapper: RunTransportPush finished.")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper: RunTransportPush failed.")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }
        /// <summary>
        /// Pulls the seen data of one transport request, identified by its local id, through the
        /// orchestrator. Unlike the other guarded runs, it makes no security check.
        /// </summary>
        private static async Task RunTransportSeenPullGuardedAsync(
            string transportRequestLocalId,
            CancellationToken ct)
        {
            // Validated before the gate, so a blank id throws ArgumentException without ever
            // holding it.
            if (string.IsNullOrWhiteSpace(transportRequestLocalId))
            {
                throw new ArgumentException(
                    "transportRequestLocalId is required.",
                    nameof(transportRequestLocalId));
            }

            if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await App.Log.InfoAsync(
                    "SyncBootstrapper: RunTransportSeenPull skipped (sync already running).")
                    .ConfigureAwait(false);

                return;
            }

            try
            {
                if (!await CanStartSyncAsync(ct).ConfigureAwait(false))
                    return;

                await App.Log.InfoAsync(
                    "SyncBootstrapper: RunTransportSeenPull started. " +
                    "RequestLocalId=" +
                    transportRequestLocalId +
                    ".")
                    .ConfigureAwait(false);

                await App.Orchestrator
                    .SyncTransportSeenForRequestAsync(
                        transportRequestLocalId,
                        ct)
                    .ConfigureAwait(false);

                await App.Log.InfoAsync(
                    "SyncBootstrapper: RunTransportSeenPull finished. " +
                    "RequestLocalId=" +
                    transportRequestLocalId +
                    ".")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(
                    ex,
                    "SyncBootstrapper: RunTransportSeenPull failed. " +
                    "RequestLocalId=" +
                    transportRequestLocalId +
                    ".")
                    .ConfigureAwait(false);

                throw;
            }
            finally
            {
                _syncGate.Release();
            }
        }
    }
}
