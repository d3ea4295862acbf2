/*
 * Groups SyncService calls into named pull runs whose steps execute in a fixed order, each awaited
 * before the next. Most runs wrap every step in SafeSync, which logs to the optional ILogger and
 * to App.Log and swallows failures so later steps still run. RunTransportPullCheckedAsync instead
 * stops at the first failing step and reports the outcome as a bool.
 */
using Microsoft.Extensions.Logging;

namespace Fennorio.Services.Sync;

public sealed class SyncOrchestrator
{
    private readonly SyncService _syncService;
    /// <summary>
    /// Optional: every call on it is null-conditional, while App.Log is written in all cases.
    /// </summary>
    private readonly ILogger<SyncOrchestrator>? _logger;

    /// <summary>
    /// Full pull of every synced domain. The token is not checked between steps, and SafeSync also
    /// catches OperationCanceledException. A cancelled run therefore still attempts each remaining
    /// step and logs each failure instead of stopping.
    /// </summary>
    public async Task RunIncrementalPullAsync(CancellationToken ct)
    {
        await App.Log.InfoAsync("SyncOrchestrator: incremental pull started");

        await SafeSync("Users", () => _syncService.SyncUsersAsync(ct));
        await SafeSync("CurrentCompany", () => _syncService.SyncCurrentCompanyAsync(ct));
        await SafeSync("Factories", () => _syncService.SyncFactoriesAsync(ct));
        await SafeSync("AppModules", () => _syncService.SyncAppModulesAsync(ct));
        await SafeSync("UserFactories", () => _syncService.SyncUserFactoriesAsync(ct));
        await SafeSync("UserAppModules", () => _syncService.SyncUserAppModulesAsync(ct));
        await SafeSync("TransportUsers", () => _syncService.SyncTransportUsersAsync(ct));
        await SafeSync("OnCallAssignments", () => _syncService.SyncOnCallAssignmentsAsync(ct));
        await SafeSync("Plants", () => _syncService.SyncPlantsAsync(ct));
        await SafeSync("Lines", () => _syncService.SyncLinesAsync(ct));
        await SafeSync("Modules", () => _syncService.SyncModulesAsync(ct));
        await SafeSync("Statuses", () => _syncService.SyncStatusesAsync(ct));
        await SafeSync("IssueTypes", () => _syncService.SyncIssueTypesAsync(ct));
        await SafeSync("Teams", () => _syncService.SyncTeamsAsync(ct));
        await SafeSync("TeamMembers", () => _syncService.SyncTeamMembersAsync(ct));
        await SafeSync("Notes", () => _syncService.SyncNotesAsync(ct));
        await SafeSync("Tickets", () => _syncService.SyncTicketsPullConfirmAsync(ct));
        await SafeSync("Attachments", () => _syncService.SyncAttachmentsAsync(ct));
        await SafeSync("TicketActivity", () => _syncService.SyncTicketActivityAsync(ct));

        await App.Log.InfoAsync("SyncOrchestrator: incremental pull finished");
    }

    public SyncOrchestrator(SyncService syncService, ILogger<SyncOrchestrator>? logger = null)
    {
        _syncService = syncService;
        _logger = logger;
    }

    /// <summary>
    /// Failure boundary for one step: any exception, cancellation included, is logged under
    /// stepName and not rethrown. Callers therefore cannot tell from the returned task whether the
    /// step succeeded.
    /// </summary>
    private async Task SafeSync(string stepName, Func<Task> syncAction)
    {
        try
        {
            _logger?.LogInformation("SyncOrchestrator step started: {StepName}", stepName);
            await App.Log.InfoAsync($"SyncOrchestrator step started: {stepName}");

            await syncAction();

            _logger?.LogInformation("SyncOrchestrator step finished: {StepName}", stepName);
            await App.Log.InfoAsync($"SyncOrchestrator step finished: {stepName}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SyncOrchestrator step failed: {StepName}", stepName);
            await App.Log.ErrorAsync(ex, $"SyncOrchestrator step failed: {stepName}");
        }
    }

    /// <summary>
    /// Subset of the full pull covering tickets, their attachments and ticket activity, in the same
    /// order the full pull uses.
    /// </summary>
    public async Task RunTicketRelatedPullAsync(CancellationToken ct)
    {
        await App.Log.InfoAsync("SyncOrchestrator: ticket-related pull started");

        await SafeSync("Tickets", () => _syncService.SyncTicketsPullConfirmAsync(ct));
        await SafeSync("Attachments", () => _syncService.SyncAttachmentsAsync(ct));
        await SafeSync("TicketActivity", () => _syncService.SyncTicketActivityAsync(ct));

        await App.Log.InfoAsync("SyncOrchestrator: ticket-related pull finished");
    }

    /// <summary>
    /// Pulls notes and then ticket activity, keeping the relative order of the full pull.
    /// </summary>
    public async Task RunNoteRelatedPullAsync(CancellationToken ct)
    {
        await App.Log.InfoAsync("SyncOrchestrator: note-related pull started");

        await SafeSync("Notes", () => _syncService.SyncNotesAsync(ct));
        await SafeSync("TicketActivity", () => _syncService.SyncTicketActivityAsync(ct));

        await App.Log.InfoAsync("SyncOrchestrator: note-related pull finished");
    }

    /// <summary>
    /// Transport steps without start and finish log lines; a failure in one step is logged and does
    /// not stop the next.
    /// </summary>
    public async Task RunTransportPullAsync(CancellationToken ct)
    {
        await SafeSync("TransportRequests", () => _syncService.SyncTransportRequestsAsync(ct));
        await SafeSync("TransportComments", () => _syncService.SyncTransportCommentsAsync(ct));
        await SafeSync("TransportAttachments", () => _syncService.SyncTransportAttachmentsAsync(ct));
        await SafeSync("TransportSeen", () => _syncService.SyncTransportSeenAsync(ct));
    }

    /// <summary>
    /// Runs the same four steps without SafeSync. The first exception skips the remaining steps, is
    /// logged and turns into false, so true means all four finished. A cancellation also yields
    /// false rather than an exception.
    /// </summary>
    public async Task<bool> RunTransportPullCheckedAsync(CancellationToken ct)
    {
        try
        {
            await App.Log.InfoAsync("SyncOrchestrator checked Transport pull started.").ConfigureAwait(false);

            await _syncService.SyncTransportRequestsAsync(ct).ConfigureAwait(false);
            await _syncService.SyncTransportCommentsAsync(ct).ConfigureAwait(false);
            await _syncService.SyncTransportAttachmentsAsync(ct).ConfigureAwait(false);
            await _syncService.SyncTransportSeenAsync(ct).ConfigureAwait(false);

            await App.Log.InfoAsync("SyncOrchestrator checked Transport pull finished.").ConfigureAwait(false);

            return true;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SyncOrchestrator checked Transport pull failed.").ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Single-request variant of the TransportSeen step; the local id is passed through unchanged
    /// and failures are only logged.
    /// </summary>
    public async Task SyncTransportSeenForRequestAsync(
        string transportRequestLocalId,
        CancellationToken ct)
    {
        await SafeSync(
            "TransportSeen",
            () => _syncService.SyncTransportSeenForRequestAsync(transportRequestLocalId, ct));
    }
}
