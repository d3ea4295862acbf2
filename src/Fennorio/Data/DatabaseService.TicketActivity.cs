/*
 * Stores ticket activity and tickets in the local SQLite database, both by merging records pulled
 * from the server and by creating new records on the device. Incoming activity is matched first to
 * a local ticket through its server id, then to an existing local row through its client-local id.
 * A row created offline is therefore rewritten in place with the server's id rather than
 * duplicated. Locally created activity and tickets get a fresh GUID used as both id and
 * client-local id, plus a pending "create" entry, written directly into sync_queue for activity
 * and passed to EnqueueSyncOperationAsync for tickets. Each method opens its own connection to
 * DbPath and takes the company id from the most recently updated non-deleted session row.
 */
using Fennorio.Models;
using Fennorio.Models.Sync;
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;


namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Merges server activity records into ticket_activity inside one transaction: nothing is
    /// committed until every record has been handled. With an empty sequence only the session
    /// lookup runs before the commit.
    /// </summary>
    public async Task UpsertTicketActivityAsync(IEnumerable<Services.ApiClient.TicketActivityApiDto> remote)
    {
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        // Every command below must be given this transaction explicitly, which is why each one
        // sets cmd.Transaction before executing.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        string companyId = "";

        await using var cmdSession = conn.CreateCommand();
        cmdSession.Transaction = tx;
        cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
        // If no live session row exists, companyId stays empty and is later written as NULL.
        // Unlike the two local-create methods, this path does not throw.
        companyId = (await cmdSession.ExecuteScalarAsync())?.ToString() ?? "";

        foreach (var x in remote)
        {
            // Defaults to the server's ticket id and is replaced when a local ticket carries that
            // id as server_id. For example, server ticket "S1" stored locally as "L1" makes the
            // activity point at "L1", while an unknown "S9" is kept as "S9".
            string localTicketId = x.TicketId;

            await using (var cmdTicket = conn.CreateCommand())
            {
                cmdTicket.Transaction = tx;
                cmdTicket.CommandText = @"
SELECT id
FROM tickets
WHERE server_id = @server_id
  AND deleted_at_utc IS NULL
LIMIT 1;";
                cmdTicket.Parameters.AddWithValue("@server_id", x.TicketId);

                var ticketId = (await cmdTicket.ExecuteScalarAsync())?.ToString();
                if (!string.IsNullOrWhiteSpace(ticketId))
                {
                    localTicketId = ticketId;
                }
            }

            string? existingLocalId = null;

            // Only records with a non-blank client-local id can match a row created on this
            // device. Otherwise existingLocalId stays null and the insert path below is taken.
            if (!string.IsNullOrWhiteSpace(x.ClientLocalId))
            {
                await using var cmdFind = conn.CreateCommand();
                cmdFind.Transaction = tx;
                cmdFind.CommandText = @"
SELECT id
FROM ticket_activity
WHERE client_local_id = @client_local_id
LIMIT 1;";
                cmdFind.Parameters.AddWithValue("@client_local_id", x.ClientLocalId);

                var found = await cmdFind.ExecuteScalarAsync();
                existingLocalId = found?.ToString();
            }

            if (!string.IsNullOrWhiteSpace(existingLocalId))
            {
                // IMPORTANT: update the existing LOCAL row and set id = server id
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Every column is overwritten from the server record, including created_at_utc.
                // The WHERE clause uses the old local id captured before the primary key changes,
                // so the lookup still hits the row being renamed.
                cmd.CommandText = @"
UPDATE ticket_activity
SET
    id = @id,
    client_local_id = @client_local_id,
    company_id = @company_id,
    ticket_id = @ticket_id,
    activity_type = @activity_type,
    payload_json = @payload_json,
    user_id = @user_id,
    occurred_at_utc = @occurred_at_utc,
    created_at_utc = @created_at_utc,
    updated_at_utc = @updated_at_utc,
    deleted_at_utc = @deleted_at_utc,
    sync_state = @sync_state,
    version = @version
WHERE id = @existing_local_id;";

                cmd.Parameters.AddWithValue("@id", x.Id); // set server id
                // A blank client-local id or user id is stored as NULL, not as an empty string.
                cmd.Parameters.AddWithValue("@client_local_id", !string.IsNullOrWhiteSpace(x.ClientLocalId) ? x.ClientLocalId : DBNull.Value);
                cmd.Parameters.AddWithValue("@company_id", !string.IsNullOrWhiteSpace(companyId) ? companyId : DBNull.Value);
                cmd.Parameters.AddWithValue("@ticket_id", localTicketId);
                // Activity type is stored as its ToString() text here, whereas
                // AddTicketActivityLocalAsync stores the int it is given.
                cmd.Parameters.AddWithValue("@activity_type", x.ActivityType.ToString());
                cmd.Parameters.AddWithValue("@payload_json", BuildPayloadJson(x.Message));
                cmd.Parameters.AddWithValue("@user_id", !string.IsNullOrWhiteSpace(x.UserId) ? x.UserId : DBNull.Value);
                // The server record supplies no separate occurrence time, so occurred_at_utc
                // copies CreatedAtUtc. All timestamps use the round-trip "o" format.
                cmd.Parameters.AddWithValue("@occurred_at_utc", x.CreatedAtUtc.ToString("o"));
                cmd.Parameters.AddWithValue("@created_at_utc", x.CreatedAtUtc.ToString("o"));
                cmd.Parameters.AddWithValue("@updated_at_utc", x.UpdatedAtUtc.ToString("o"));
                cmd.Parameters.AddWithValue("@deleted_at_utc", (object?)(x.DeletedAtUtc?.ToString("o")) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@sync_state", x.SyncState);
                cmd.Parameters.AddWithValue("@version", x.Version);
                cmd.Parameters.AddWithValue("@existing_local_id", existingLocalId);

                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                // No match → insert as-is
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // ON CONFLICT(id) makes pulling the same server id again refresh the existing row
                // instead of failing. created_at_utc is left out of the SET list, so it keeps the
                // value first stored.
                cmd.CommandText = @"
INSERT INTO ticket_activity (
    id,
    client_local_id,
    company_id,
    ticket_id,
    activity_type,
    payload_json,
    user_id,
    occurred_at_utc,
    created_at_utc,
    updated_at_utc,
    deleted_at_utc,
    sync_state,
    version
)
VALUES (
    @id,
    @client_local_id,
    @company_id,
    @ticket_id,
    @activity_type,
    @payload_json,
    @user_id,
    @occurred_at_utc,
    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,
    @sync_state,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    client_local_id = excluded.client_local_id,
    company_id = excluded.company_id,
    ticket_id = excluded.ticket_id,
    activity_type = excluded.activity_type,
    payload_json = excluded.payload_json,
    user_id = excluded.user_id,
    occurred_at_utc = excluded.occurred_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;";

                cmd.Parameters.AddWithValue("@id", x.Id);
                cmd.Parameters.AddWithValue("@client_local_id", !string.IsNullOrWhiteSpace(x.ClientLocalId) ? x.ClientLocalId : DBNull.Value);
                cmd.Parameters.AddWithValue("@company_id", !string.IsNullOrWhiteSpace(companyId) ? companyId : DBNull.Value);
                cmd.Parameters.AddWithValue("@ticket_id", localTicketId);
                cmd.Parameters.AddWithValue("@activity_type", x.ActivityType.ToString());
                cmd.Parameters.AddWithValue("@payload_json", BuildPayloadJson(x.Message));
                cmd.Parameters.AddWithValue("@user_id", !string.IsNullOrWhiteSpace(x.UserId) ? x.UserId : DBNull.Value);
                cmd.Parameters.AddWithValue("@occurred_at_utc", x.CreatedAtUtc.ToString("o"));
                cmd.Parameters.AddWithValue("@created_at_utc", x.CreatedAtUtc.ToString("o"));
                cmd.Parameters.AddWithValue("@updated_at_utc", x.UpdatedAtUtc.ToString("o"));
                cmd.Parameters.AddWithValue("@deleted_at_utc", (object?)(x.DeletedAtUtc?.ToString("o")) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@sync_state", x.SyncState);
                cmd.Parameters.AddWithValue("@version", x.Version);

                await cmd.ExecuteNonQueryAsync();
            }

            existingLocalId = null;
        }

        // Reached only after every record succeeds. An exception earlier leaves the transaction
        // uncommitted when it is disposed.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Builds a one-field JSON object by hand. Backslashes are escaped first so the backslashes
    /// added for quotes and control characters are not doubled. Only backslash, double quote, CR,
    /// LF and tab are escaped. Example: a"b becomes {"message":"a\"b"}, and null becomes
    /// {"message":""}.
    /// </summary>
    private static string BuildPayloadJson(string? message)
    {
        var safeMessage = message ?? string.Empty;

        safeMessage = safeMessage
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t");

        return "{\"message\":\"" + safeMessage + "\"}";
    }

    /// <summary>
    /// Records an activity created on this device and queues it for upload. A blank ticketId throws
    /// before the database is opened. A missing session company id throws before anything is
    /// written. userId is optional and stored as NULL when blank.
    /// </summary>
    public async Task AddTicketActivityLocalAsync(
        string ticketId,
        int activityType,
        string? message,
        string? userId = null)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));

        // Both inserts below run on this connection without a transaction, so each one is
        // committed on its own and the activity row is written before its queue entry.
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        // ✅ read CompanyId from session
        string companyId = "";
        await using (var cmdSession = conn.CreateCommand())
        {
            cmdSession.CommandText = @"
                    SELECT company_id
                    FROM session
                    WHERE deleted_at_utc IS NULL
                    ORDER BY updated_at_utc DESC
                    LIMIT 1;";
            companyId = (await cmdSession.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        // The same GUID serves as id and client_local_id. UpsertTicketActivityAsync later finds
        // this row by client_local_id and replaces id with the server's id.
        var id = Guid.NewGuid().ToString();
        var nowUtc = DateTime.UtcNow.ToString("o");

        await using var cmd = conn.CreateCommand();
        // A fresh local row always gets deleted_at_utc NULL, sync_state 0 and version 1 as SQL
        // literals.
        cmd.CommandText = @"
                INSERT INTO ticket_activity (
                    id,
                    client_local_id,
                    company_id,
                    ticket_id,
                    activity_type,
                    payload_json,
                    user_id,
                    occurred_at_utc,
                    created_at_utc,
                    updated_at_utc,
                    deleted_at_utc,
                    sync_state,
                    version
                )
                VALUES (
                    @id,
                    @client_local_id,
                    @company_id,
                    @ticket_id,
                    @activity_type,
                    @payload_json,
                    @user_id,
                    @occurred_at_utc,
                    @created_at_utc,
                    @updated_at_utc,
                    NULL,
                    0,
                    1
                );";

        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@client_local_id", id);
        cmd.Parameters.AddWithValue("@company_id", companyId);
        cmd.Parameters.AddWithValue("@ticket_id", ticketId);
        // The integer is stored as passed, with no check against known activity types.
        cmd.Parameters.AddWithValue("@activity_type", activityType);

        cmd.Parameters.AddWithValue("@payload_json", BuildPayloadJson(message));

        cmd.Parameters.AddWithValue("@user_id", !string.IsNullOrWhiteSpace(userId) ? userId : DBNull.Value);

        cmd.Parameters.AddWithValue("@occurred_at_utc", nowUtc);
        cmd.Parameters.AddWithValue("@created_at_utc", nowUtc);
        cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);

        await cmd.ExecuteNonQueryAsync();

        // also enqueue sync_queue create op
        var opId = Guid.NewGuid().ToString();

        await using var cmdQueue = conn.CreateCommand();
        // entity_type, operation, sync_state and attempt_count are literals. entity_id links the
        // queue entry to the activity row just inserted.
        cmdQueue.CommandText = @"
                INSERT INTO sync_queue (
                    id,
                    company_id,
                    entity_type,
                    entity_id,
                    operation,
                    payload_json,
                    created_at_utc,
                    updated_at_utc,
                    sync_state,
                    attempt_count                
                )
                VALUES (
                    @id,
                    @company_id,
                    'ticket_activity',
                    @entity_id,
                    'create',
                    @payload_json,
                    @created_at_utc,
                    @updated_at_utc,
                    0,
                    0
                );";

        cmdQueue.Parameters.AddWithValue("@id", opId);
        cmdQueue.Parameters.AddWithValue("@company_id", companyId);
        cmdQueue.Parameters.AddWithValue("@entity_id", id);

        // payload as JSON
        var queuePayload =
            "{" +
            $"\"ClientLocalId\":\"{id.Replace("\"", "\\\"")}\"," +
            $"\"TicketId\":\"{ticketId.Replace("\"", "\\\"")}\"," +
            $"\"ActivityType\":{activityType}," +
            $"\"Message\":{(message == null ? "null" : $"\"{message.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t")}\"")}," +
            $"\"UserId\":{(string.IsNullOrWhiteSpace(userId) ? "null" : $"\"{userId.Replace("\"", "\\\"")}\"")}" +
            "}";

        // The payload above is assembled by hand. ClientLocalId, TicketId and UserId escape only
        // double quotes. Message gets the same escaping as BuildPayloadJson, but a null message
        // becomes JSON null rather than an empty string, and a blank userId becomes null. Example:
        // ticket "T1", type 2, no message or user gives
        // {"ClientLocalId":"<id>","TicketId":"T1","ActivityType":2,"Message":null,"UserId":null}.
        cmdQueue.Parameters.AddWithValue("@payload_json", queuePayload);
        cmdQueue.Parameters.AddWithValue("@created_at_utc", nowUtc);
        cmdQueue.Parameters.AddWithValue("@updated_at_utc", nowUtc);

        await cmdQueue.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates a ticket on the device, queues a "create" sync operation for it and returns its new
    /// local id. It throws when no live session company id exists, before any insert.
    /// </summary>
    public async Task<string> CreateTicketLocalAsync(
    string factoryId,
    string teamId,
    string plantId,
    string lineId,
    string moduleId,
    string issueTypeId,
    string title,
    string description,
    int status = 0,
    int priority = 0,
    string? createdByUserId = null,
    string? assignedToUserId = null)
    {
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        // ✅ Get companyId from session
        string companyId = "";
        await using (var cmdSession = conn.CreateCommand())
        {
            cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            companyId = (await cmdSession.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        var id = Guid.NewGuid().ToString();
        var nowUtc = DateTime.UtcNow.ToString("o");

        // ✅ Insert ticket (local-first)
        await using (var cmd = conn.CreateCommand())
        {
            // server_id starts as NULL and is filled in only when a server copy is linked.
            // UpsertTicketActivityAsync relies on that column to map server ticket ids back to
            // this row. sync_state and version are both the literal 1.
            cmd.CommandText = @"
INSERT INTO tickets (
    id,
    company_id,
    server_id,
    client_local_id,

    plant_id,
    line_id,
    module_id,
    issue_type_id,

    title,
    description,
    status,
    priority,

    created_by_user_id,
    assigned_to_user_id,

    factory_id,
    team_id,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    version
)
VALUES (
    @id,
    @company_id,
    NULL,
    @client_local_id,

    @plant_id,
    @line_id,
    @module_id,
    @issue_type_id,

    @title,
    @description,
    @status,
    @priority,

    @created_by_user_id,
    @assigned_to_user_id,

    @factory_id,
    @team_id,

    @created_at_utc,
    @updated_at_utc,
    NULL,

    1,
    1
);";

            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@client_local_id", id);

            // The parameters are declared non-nullable, but a null still reaches the database as
            // NULL through the object cast. Empty strings are stored as empty strings.
            cmd.Parameters.AddWithValue("@plant_id", (object?)plantId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@line_id", (object?)lineId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@module_id", (object?)moduleId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@issue_type_id", (object?)issueTypeId ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@title", (object?)title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@description", (object?)description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@priority", priority);

            cmd.Parameters.AddWithValue("@created_by_user_id", (object?)createdByUserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@assigned_to_user_id", (object?)assignedToUserId ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@factory_id", (object?)factoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@team_id", (object?)teamId ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@created_at_utc", nowUtc);
            cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);

            await cmd.ExecuteNonQueryAsync();
        }

        // ✅ Enqueue sync using TicketCreatePayload (local-first)
        var payload = new TicketCreatePayload
        {
            Ticket = new TicketPayload
            {
                Id = id,
                ClientLocalId = id,
                FactoryId = factoryId,
                TeamId = teamId,
                PlantId = plantId,
                LineId = lineId,
                ModuleId = moduleId,
                IssueTypeId = issueTypeId,
                Title = title,
                Description = description,
                Status = status,
                Priority = priority,
                CreatedByUserId = createdByUserId,
                AssignedToUserId = assignedToUserId,
                CreatedAtUtc = nowUtc,
                UpdatedAtUtc = nowUtc
            },
            TeamIds = string.IsNullOrWhiteSpace(teamId) ? new List<string>() : new List<string> { teamId },
            Notes = new List<NotePayload>() // empty on create
        };

        // The ticket row is already written before this call, without a shared transaction. The
        // payload reuses the same id and nowUtc string as the row. TeamIds holds teamId only when
        // it is non-blank, and Notes is an empty list.
        await EnqueueSyncOperationAsync(
            entityType: "ticket",
            entityId: id,
            operationType: "create",
            request: payload);

        // The returned id is the local GUID, which is also the row's client_local_id.
        return id;
    }
}
