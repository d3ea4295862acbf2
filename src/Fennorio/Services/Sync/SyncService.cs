/*
 * Pulls server records into the local database, one public method per kind of record, and returns
 * how many rows each fetch brought back. Most methods follow the same path: read a cursor stored
 * under a sync name, turn it into an optional lower time bound, fetch from ApiClient, upsert
 * through DatabaseService, then save a new cursor. Cursors in the first group hold the device
 * clock time taken before the fetch. The transport methods key their cursors by the active company
 * and advance them to the newest UpdatedAtUtc among the returned rows. Transport attachment sync
 * also writes the files to disk, and the per-request seen sync uses no cursor.
 */
using Fennorio.Data;

namespace Fennorio.Services.Sync;

public sealed class SyncService
{
    /// <summary>
    /// Source of every remote read here, including the raw bytes for transport attachments;
    /// assigned once in the constructor.
    /// </summary>
    private readonly ApiClient _api;

    /// <summary>
    /// Holds both the synced rows and the cursor text under each sync name, so one instance carries
    /// the data and the position of every pull.
    /// </summary>
    private readonly DatabaseService _db;

    /// <summary>
    /// Incremental pull of users. It is the only method in the first group to pass includeDeleted
    /// true, so users removed on the server come back in the batch and reach UpsertUsersAsync
    /// together with live ones. The result counts fetched rows, not rows that changed locally.
    /// </summary>
    public async Task<int> SyncUsersAsync(
        CancellationToken ct = default)
    {
        // The name read here must match the one written at the end of the method. If the two
        // differed, the stored cursor would never be read and every run would pass a null bound.
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "users");

        // Stays null when no cursor is stored yet or its text does not parse as a date, so the
        // fetch gets no sinceUtc value, as on a first run.
        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        // Captured before the fetch rather than after it, so the saved cursor is never later than
        // the moment the request started. The "o" round-trip format keeps full precision and the
        // UTC marker in the stored text.
        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var remoteUsers =
            await _api.GetUsersAsync(
                includeDeleted:
                    true,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        // The upsert happens before the cursor write. If the fetch or the upsert throws, the old
        // cursor survives and the next call repeats the same window, so the same rows may pass
        // through the upsert twice.
        await _db.UpsertUsersAsync(
                remoteUsers);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "users",
            value:
                newLastSyncUtc);

        // For example, 0 when the server reports nothing newer than the cursor; the cursor is
        // still moved forward in that case.
        return
            remoteUsers.Count;
    }

    /// <summary>
    /// Fetches the single current company on every call with no cursor. It returns 1 when a company
    /// was stored and 0 when the API gave back null.
    /// </summary>
    public async Task<int> SyncCurrentCompanyAsync(
    CancellationToken ct)
    {
        var currentCompany =
            await _api.GetCurrentCompanyAsync(
                ct);

        if (
            currentCompany is null)
        {
            // No write happens on null, so any company row already in the local database is left
            // unchanged.
            return 0;
        }

        await _db.UpsertCompanyAsync(
            company:
                currentCompany);

        return 1;
    }

    /// <summary>
    /// Same cursor flow as users under the "factories" name, but deleted rows are not requested.
    /// </summary>
    public async Task<int> SyncFactoriesAsync(
        CancellationToken ct)
    {
        // Each sync name has its own cursor, so factories can be current while another list lags
        // behind after a failed run.
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "factories");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // With includeDeleted false, removals on the server are not part of this batch, so the
        // upsert only adds or updates local factories.
        var remoteFactories =
            await _api.GetFactoriesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertFactoriesAsync(
                remoteFactories);

        // Written only after the upsert has finished, so a failure part-way keeps the previous
        // window for a retry.
        await _db.SetSyncMetaValueAsync(
            syncName:
                "factories",
            value:
                newLastSyncUtc);

        return
            remoteFactories.Count;
    }

    /// <summary>
    /// Incremental pull of user-to-factory links under the "user_factories" cursor, which is
    /// separate from the "factories" one.
    /// </summary>
    public async Task<int> SyncUserFactoriesAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "user_factories");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        // Taken before the request, like every clock-based cursor in this class.
        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var remoteUserFactories =
            await _api.GetUserFactoriesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        // The count returned below is the number of links fetched, whether or not they changed
        // local rows.
        await _db.UpsertUserFactoriesAsync(
                remoteUserFactories);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "user_factories",
            value:
                newLastSyncUtc);

        return
            remoteUserFactories.Count;
    }

    /// <summary>
    /// Incremental pull of app modules under the "app_modules" name, following the same
    /// read-fetch-upsert-save order as the methods above.
    /// </summary>
    public async Task<int> SyncAppModulesAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "app_modules");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // Deleted app modules are not requested, so rows removed on the server remain in the local
        // table as far as this method is concerned.
        var remoteAppModules =
            await _api.GetAppModulesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertAppModulesAsync(
                remoteAppModules);

        // Saving a name that the read above does not use would break incremental behaviour;
        // "app_modules" appears in both places.
        await _db.SetSyncMetaValueAsync(
            syncName:
                "app_modules",
            value:
                newLastSyncUtc);

        return
            remoteAppModules.Count;
    }

    /// <summary>
    /// Incremental pull of user-to-app-module links; the token defaults, so callers may omit it.
    /// </summary>
    public async Task<int> SyncUserAppModulesAsync(
        CancellationToken ct = default)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "user_app_modules");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        // The cursor value comes from the device clock, while the rows it filters are compared on
        // the server side.
        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var remoteUserAppModules =
            await _api.GetUserAppModulesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        // Upsert before the cursor save, so an exception here leaves the "user_app_modules" cursor
        // where it was.
        await _db.UpsertUserAppModulesAsync(
                remoteUserAppModules);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "user_app_modules",
            value:
                newLastSyncUtc);

        return
            remoteUserAppModules.Count;
    }

    /// <summary>
    /// Incremental pull of on-call assignments under the "on_call_assignments" cursor.
    /// </summary>
    public async Task<int> SyncOnCallAssignmentsAsync(
        CancellationToken ct = default)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "on_call_assignments");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // The bound is null on the first run or after an unreadable cursor, so that call fetches
        // without a lower time.
        var remoteAssignments =
            await _api.GetOnCallAssignmentsAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertOnCallAssignmentsAsync(
                remoteAssignments);

        // Moved forward even when the batch is empty, to the time captured before the fetch.
        await _db.SetSyncMetaValueAsync(
            syncName:
                "on_call_assignments",
            value:
                newLastSyncUtc);

        return
            remoteAssignments.Count;
    }

    /// <summary>
    /// Incremental pull of plants under the "plants" cursor; the token must be passed explicitly.
    /// </summary>
    public async Task<int> SyncPlantsAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "plants");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // The token given to the API call lets the caller abort the network request; nothing later
        // in this method checks it.
        var remotePlants =
            await _api.GetPlantsAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertPlantsAsync(
                remotePlants);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "plants",
            value:
                newLastSyncUtc);

        return
            remotePlants.Count;
    }

    /// <summary>
    /// Incremental pull of lines under the "lines" cursor.
    /// </summary>
    public async Task<int> SyncLinesAsync(
        CancellationToken ct = default)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "lines");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var remoteLines =
            await _api.GetLinesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        // Named argument lines: is passed straight through; the list is not filtered or
        // deduplicated here.
        await _db.UpsertLinesAsync(
            lines:
                remoteLines);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "lines",
            value:
                newLastSyncUtc);

        return
            remoteLines.Count;
    }

    /// <summary>
    /// Incremental pull under the "modules" name, which is a different cursor from "app_modules"
    /// above.
    /// </summary>
    public async Task<int> SyncModulesAsync(
    CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "modules");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var remoteModules =
            await _api.GetModulesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        // If this upsert throws, the "modules" cursor below is not written and the next call
        // fetches the same range again.
        await _db.UpsertModulesAsync(
            modules:
                remoteModules);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "modules",
            value:
                newLastSyncUtc);

        return
            remoteModules.Count;
    }

    /// <summary>
    /// Incremental pull of statuses under the "statuses" cursor.
    /// </summary>
    public async Task<int> SyncStatusesAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "statuses");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // Only rows changed after the stored time are requested once a cursor exists.
        var remoteStatuses =
            await _api.GetStatusesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertStatusesAsync(
            statuses:
                remoteStatuses);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "statuses",
            value:
                newLastSyncUtc);

        return
            remoteStatuses.Count;
    }

    /// <summary>
    /// Incremental pull of issue types under the "issue_types" cursor.
    /// </summary>
    public async Task<int> SyncIssueTypesAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "issue_types");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // Deleted issue types are excluded from the request, as in most methods of the first
        // group.
        var remoteIssueTypes =
            await _api.GetIssueTypesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertIssueTypesAsync(
            issueTypes:
                remoteIssueTypes);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "issue_types",
            value:
                newLastSyncUtc);

        return
            remoteIssueTypes.Count;
    }

    /// <summary>
    /// Incremental pull of teams under the "teams" cursor.
    /// </summary>
    public async Task<int> SyncTeamsAsync(
    CancellationToken ct = default)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "teams");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var remoteTeams =
            await _api.GetTeamsAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTeamsAsync(
            teams:
                remoteTeams);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "teams",
            value:
                newLastSyncUtc);

        return
            remoteTeams.Count;
    }

    /// <summary>
    /// Incremental pull of team memberships under "team_members", kept apart from the "teams"
    /// cursor so the two advance independently.
    /// </summary>
    public async Task<int> SyncTeamMembersAsync(
        CancellationToken ct = default)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "team_members");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // A first run with no cursor passes a null bound, so the whole membership list can arrive
        // in one batch.
        var remoteTeamMembers =
            await _api.GetTeamMembersAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTeamMembersAsync(
            teamMembers:
                remoteTeamMembers);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "team_members",
            value:
                newLastSyncUtc);

        return
            remoteTeamMembers.Count;
    }

    /// <summary>
    /// Incremental pull of transport users. Its cursor name is global, not company-scoped like the
    /// transport requests, comments, attachments and seen cursors further down.
    /// </summary>
    public async Task<int> SyncTransportUsersAsync(
        CancellationToken ct = default)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "transport_users");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var remoteTransportUsers =
            await _api.GetTransportUsersAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        // Upserted before the cursor save, so a failed run keeps the old "transport_users" window.
        await _db.UpsertTransportUsersAsync(
                remoteTransportUsers);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "transport_users",
            value:
                newLastSyncUtc);

        return
            remoteTransportUsers.Count;
    }

    /// <summary>
    /// Both services are required by every sync method; nothing here checks them for null.
    /// </summary>
    public SyncService(
        ApiClient api,
        DatabaseService db)
    {
        _api = api;
        _db = db;
    }

    /// <summary>
    /// Incremental pull of notes under the "notes" cursor.
    /// </summary>
    public async Task<int> SyncNotesAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "notes");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // Deleted notes are not requested in this batch.
        var remoteNotes =
            await _api.GetNotesAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertNotesAsync(
            notes:
                remoteNotes);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "notes",
            value:
                newLastSyncUtc);

        return
            remoteNotes.Count;
    }

    /// <summary>
    /// Pulls tickets incrementally under the "tickets" cursor name, with the same clock-based
    /// cursor as the other methods in the first group.
    /// </summary>
    public async Task<int> SyncTicketsPullConfirmAsync(
    CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "tickets");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // The fetched list is upserted and counted as a whole; no rows are skipped here.
        var tickets =
            await _api.GetTicketsAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTicketsAsync(
            tickets:
                tickets);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "tickets",
            value:
                newLastSyncUtc);

        return
            tickets.Count;
    }

    /// <summary>
    /// Incremental pull of ticket activity under "ticket_activity", a cursor separate from
    /// "tickets".
    /// </summary>
    public async Task<int> SyncTicketActivityAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "ticket_activity");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        // Activity rows are fetched independently of tickets, so activity can arrive for tickets
        // not yet synced locally if the two methods run out of order.
        var ticketActivities =
            await _api.GetTicketActivityAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTicketActivityAsync(
                ticketActivities);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "ticket_activity",
            value:
                newLastSyncUtc);

        return
            ticketActivities.Count;
    }

    /// <summary>
    /// Incremental pull of attachment records only: unlike the transport attachment method below,
    /// no file bytes are downloaded here.
    /// </summary>
    public async Task<int> SyncAttachmentsAsync(
        CancellationToken ct)
    {
        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncName: "attachments");

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var newLastSyncUtc =
            DateTime.UtcNow
                .ToString("o");

        var attachments =
            await _api.GetAttachmentsAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        // Only metadata is stored; the returned count is the number of records fetched.
        await _db.UpsertAttachmentsAsync(
            attachments:
                attachments);

        await _db.SetSyncMetaValueAsync(
            syncName:
                "attachments",
            value:
                newLastSyncUtc);

        return
            attachments.Count;
    }

    /// <summary>
    /// Pull transport requests from the server for the current company only.
    ///
    /// Security / isolation rules:
    /// - Uses the company currently selected in the mobile app.
    /// - Never uses companyId from the API response to switch local DB context.
    /// - Uses company-scoped incremental sync cursor:
    ///   transport_requests_{companyId}.
    /// </summary>
    public async Task<int> SyncTransportRequestsAsync(
        CancellationToken ct)
    {
        // The company comes from local state, never from the fetched rows, so the cursor name
        // below always reflects what is selected on the device.
        var companyId =
            await _db.GetActiveCompanyIdAsync();

        if (
            string.IsNullOrWhiteSpace(
                companyId))
        {
            // Throwing here, instead of falling back to an unscoped name, means transport rows and
            // cursors are never written without a company context.
            throw new InvalidOperationException(
                "Active company is required for Transport sync.");
        }

        // For example, company "c1" gives "transport_requests_c1"; switching to another company
        // reads a different cursor, so that company starts with a null bound.
        var syncMetaKey =
            $"transport_requests_{companyId}";

        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncMetaKey);

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        var remoteRequests =
            await _api.GetTransportRequestsAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTransportRequestsAsync(
            remoteRequests);

        // The guard keeps the cursor unchanged on an empty batch and keeps Max from running on an
        // empty list, where it would throw.
        if (
            remoteRequests.Count > 0)
        {
            // The cursor comes from server row times, not the device clock. For example, rows
            // updated at 10:00 and 10:05 store 10:05, and the next run asks for changes after that
            // time.
            var newCursorUtc =
                remoteRequests
                    .Max(
                        x => x.UpdatedAtUtc)
                    .ToString("o");

            await _db.SetSyncMetaValueAsync(
                syncMetaKey,
                newCursorUtc);
        }

        // ConfigureAwait(false) lets the rest of the method run off the caller's context; nothing
        // after it needs the UI thread.
        await App.Log.InfoAsync(
            $"Transport requests pull finished: " +
            $"requests={remoteRequests.Count}.")
            .ConfigureAwait(
                false);

        return
            remoteRequests.Count;
    }

    /// <summary>
    /// Pull transport comments from the server for the current company only.
    ///
    /// Security / isolation rules:
    /// - Uses the company currently selected in the mobile app.
    /// - Never uses companyId from the API response to switch local DB context.
    /// - Uses company-scoped incremental sync cursor:
    ///   transport_comments_{companyId}.
    /// </summary>
    public async Task<int> SyncTransportCommentsAsync(
        CancellationToken ct)
    {
        // Same company guard and scoped cursor as transport requests, under the
        // "transport_comments_" prefix.
        var companyId =
            await _db.GetActiveCompanyIdAsync();

        if (
            string.IsNullOrWhiteSpace(
                companyId))
        {
            throw new InvalidOperationException(
                "Active company is required for Transport sync.");
        }

        // Keyed per company, so comment cursors for different companies never overwrite one
        // another.
        var syncMetaKey =
            $"transport_comments_{companyId}";

        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncMetaKey);

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        // Comments are upserted as one batch; deleted ones are not requested.
        var remoteComments =
            await _api.GetTransportCommentsAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTransportCommentsAsync(
            remoteComments);

        // An empty batch leaves the cursor unchanged rather than moving it to the current time.
        if (
            remoteComments.Count > 0)
        {
            var newCursorUtc =
                remoteComments
                    .Max(
                        x => x.UpdatedAtUtc)
                    .ToString("o");

            await _db.SetSyncMetaValueAsync(
                syncMetaKey,
                newCursorUtc);
        }

        // The log records only the fetched count, with no company id.
        await App.Log.InfoAsync(
            $"Transport comments pull finished: " +
            $"comments={remoteComments.Count}.")
            .ConfigureAwait(
                false);

        return
            remoteComments.Count;
    }

    /// <summary>
    /// Pull transport attachments from the server for the current company only.
    ///
    /// Security / isolation rules:
    /// - Uses the company currently selected in the mobile app.
    /// - Never uses companyId from the API response to switch local DB context.
    /// - Uses company-scoped incremental sync cursor:
    ///   transport_attachments_{companyId}.
    /// </summary>
    public async Task<int> SyncTransportAttachmentsAsync(
        CancellationToken ct)
    {
        // The company id also forms part of each file's storage path below, so files for different
        // companies are kept in separate paths.
        var companyId =
            await _db.GetActiveCompanyIdAsync();

        if (
            string.IsNullOrWhiteSpace(
                companyId))
        {
            throw new InvalidOperationException(
                "Active company is required for Transport sync.");
        }

        var syncMetaKey =
            $"transport_attachments_{companyId}";

        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncMetaKey);

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        // Unlike requests and comments, deleted attachments are requested too, so the upsert
        // receives their deletion markers, and the loop below skips them for download.
        var remoteAttachments =
            await _api.GetTransportAttachmentsAsync(
                includeDeleted:
                    true,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTransportAttachmentsAsync(
            remoteAttachments);

        // Counts only files actually fetched in this run; attachments whose file already exists
        // are not included.
        var downloadedCount = 0;

        foreach (var remoteAttachment in remoteAttachments)
        {
            // Checked once per attachment, so cancelling stops between downloads. Files already
            // written stay on disk, but the cursor is not advanced.
            ct.ThrowIfCancellationRequested();

            // Deleted rows and rows with no server Id are skipped because the download needs that
            // Id; both were still upserted above.
            if (
                remoteAttachment.DeletedAtUtc
                    .HasValue ||
                string.IsNullOrWhiteSpace(
                    remoteAttachment.Id))
            {
                continue;
            }

            // ClientLocalId is used when present, otherwise the server Id. This single value keys
            // both the storage path and the local path update below.
            var attachmentLocalId =
                string.IsNullOrWhiteSpace(
                    remoteAttachment.ClientLocalId)
                    ? remoteAttachment.Id
                    : remoteAttachment.ClientLocalId;

            // Path.GetFileName drops any directory part, so "a/b/photo.jpg" becomes "photo.jpg".
            // If both names are blank, an attachment with Id "x" is saved as "x.bin".
            var fileName =
                !string.IsNullOrWhiteSpace(
                    remoteAttachment.StoredFileName)
                    ? Path.GetFileName(
                        remoteAttachment.StoredFileName)
                    : !string.IsNullOrWhiteSpace(
                        remoteAttachment.OriginalFileName)
                        ? Path.GetFileName(
                            remoteAttachment.OriginalFileName)
                        : remoteAttachment.Id + ".bin";

            // The relative form is what gets stored in the database; only the resolved absolute
            // form is used for file I/O.
            var relativePath =
                Fennorio.Services.Attachments
                    .AttachmentStoragePath
                    .BuildRelative(
                        companyId: companyId,
                        module: "transport",
                        attachmentId: attachmentLocalId,
                        fileName: fileName);

            var absolutePath =
                Fennorio.Services.Attachments
                    .AttachmentStoragePath
                    .Resolve(
                        relativePath);

            var directory =
                Path.GetDirectoryName(
                    absolutePath);

            // GetDirectoryName can return null or empty for a bare root; creation is skipped then.
            // CreateDirectory does nothing if the folder exists.
            if (
                !string.IsNullOrWhiteSpace(
                    directory))
            {
                Directory.CreateDirectory(
                    directory);
            }

            // A file that already exists at this path is kept and not fetched again, so rerunning
            // after a partial failure downloads only the missing files.
            if (
                !File.Exists(
                    absolutePath))
            {
                var bytes =
                    await _api.DownloadTransportAttachmentAsync(
                        remoteAttachment.Id,
                        ct);

                // Writes the whole byte array at once, creating or replacing the file, and honours
                // the token during the write.
                await File.WriteAllBytesAsync(
                    absolutePath,
                    bytes,
                    ct);

                downloadedCount++;
            }

            // Runs whether or not a download happened, so rows whose files came from an earlier
            // run still get their relative path recorded.
            await _db.SetTransportAttachmentLocalPathAsync(
                attachmentLocalId:
                    attachmentLocalId,
                localPath:
                    relativePath);
        }

        // Saved only after the loop. A download or write that throws ends the method before this
        // point, so the next run fetches the same batch again.
        if (
            remoteAttachments.Count > 0)
        {
            var newCursorUtc =
                remoteAttachments
                    .Max(
                        x => x.UpdatedAtUtc)
                    .ToString("o");

            await _db.SetSyncMetaValueAsync(
                syncMetaKey,
                newCursorUtc);
        }

        // Reports both the fetched count and the number of files downloaded, which can differ when
        // files already existed or rows were skipped.
        await App.Log.InfoAsync(
            $"Transport attachments pull finished: " +
            $"attachments={remoteAttachments.Count}, " +
            $"downloaded={downloadedCount}.")
            .ConfigureAwait(
                false);

        return
            remoteAttachments.Count;
    }

    /// <summary>
    /// Pull incremental transport seen rows from the server for the current company only.
    ///
    /// Security / isolation rules:
    /// - Uses the company currently selected in the mobile app.
    /// - Never uses companyId from the API response to switch local DB context.
    /// - Uses company-scoped incremental sync cursor:
    ///   transport_seen_{companyId}.
    ///
    /// It does not fetch seen rows request-by-request.
    /// </summary>
    public async Task<int> SyncTransportSeenAsync(
        CancellationToken ct)
    {
        // Same company guard as the other transport pulls; the cursor is "transport_seen_" plus
        // the company id.
        var companyId =
            await _db.GetActiveCompanyIdAsync();

        if (
            string.IsNullOrWhiteSpace(
                companyId))
        {
            throw new InvalidOperationException(
                "Active company is required for Transport sync.");
        }

        var syncMetaKey =
            $"transport_seen_{companyId}";

        var lastSyncUtcText =
            await _db.GetSyncMetaValueAsync(
                syncMetaKey);

        DateTime? updatedAfterUtc = null;

        if (
            !string.IsNullOrWhiteSpace(
                lastSyncUtcText)
            &&
            DateTime.TryParse(
                lastSyncUtcText,
                out var parsedLastSyncUtc))
        {
            updatedAfterUtc =
                parsedLastSyncUtc;
        }

        // One company-wide incremental request covers all seen rows, rather than one call per
        // transport request.
        var remoteSeenRows =
            await _api.GetTransportSeenAsync(
                includeDeleted:
                    false,
                sinceUtc:
                    updatedAfterUtc,
                ct:
                    ct);

        await _db.UpsertTransportSeenAsync(
            remoteSeenRows);

        // Advanced to the newest row time only when something came back, matching the other
        // transport cursors.
        if (
            remoteSeenRows.Count > 0)
        {
            var newCursorUtc =
                remoteSeenRows
                    .Max(
                        x => x.UpdatedAtUtc)
                    .ToString("o");

            await _db.SetSyncMetaValueAsync(
                syncMetaKey,
                newCursorUtc);
        }

        await App.Log.InfoAsync(
            $"Transport seen incremental pull finished: " +
            $"seen={remoteSeenRows.Count}.")
            .ConfigureAwait(
                false);

        return
            remoteSeenRows.Count;
    }

    /// <summary>
    /// Fetch transport seen rows for one local transport request and synchronize
    /// them into the local database.
    ///
    /// Resolution:
    /// 1. localTransportRequestId -> transport_requests.server_id
    /// 2. server_id -> seen rows from the server
    /// 3. server rows -> local database
    ///
    /// Guards:
    /// - If the local transport request has no server_id yet, this method exits.
    /// </summary>
    public async Task<int> SyncTransportSeenForRequestAsync(
        string transportRequestLocalId,
        CancellationToken ct)
    {
        // An empty id is rejected as a caller error, unlike the missing-server-id case below,
        // which only logs.
        if (
            string.IsNullOrWhiteSpace(
                transportRequestLocalId))
        {
            throw new ArgumentException(
                "transportRequestLocalId is required.",
                nameof(
                    transportRequestLocalId));
        }

        // Maps the local request id to its server id; a request that has not yet been sent to the
        // server has none.
        var serverId =
            await _db.GetTransportRequestServerIdAsync(
                transportRequestLocalId);

        if (
            string.IsNullOrWhiteSpace(
                serverId))
        {
            // Skipping is logged and returns 0, so callers cannot tell this case from a request
            // with no seen rows except through the log.
            await App.Log.InfoAsync(
                $"Transport seen pull skipped: " +
                $"request has no server_id. " +
                $"LocalId={transportRequestLocalId}.")
                .ConfigureAwait(
                    false);

            return 0;
        }

        // No cursor is read or written, so every call fetches the full seen list for this one
        // request.
        var remoteSeenRows =
            await _api.GetTransportSeenByRequestAsync(
                serverId,
                ct);

        // The local id, not the server id, is passed so the rows are linked to the local request
        // row.
        await _db.UpsertTransportSeenForRequestAsync(
            transportRequestLocalId,
            remoteSeenRows);

        await App.Log.InfoAsync(
            $"Transport seen pull finished: " +
            $"requestLocalId={transportRequestLocalId}, " +
            $"seen={remoteSeenRows.Count}.")
            .ConfigureAwait(
                false);

        // Count of seen rows the server returned for this request.
        return
            remoteSeenRows.Count;
    }
}
