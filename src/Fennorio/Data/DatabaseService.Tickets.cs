/*
 * Reads, edits and annotates tickets in a local SQLite database, scoping every query or write to
 * the company of a row taken from the session table, the one with the latest updated_at_utc. Each
 * public method opens its own connection to DbPath, resolves that company (and, where needed, the
 * user) first, then runs one or more commands on the same connection. Reads map rows into
 * TicketRow, TicketDetailHeaderRow and TicketTimelineItem models. Writes mark tickets as locally
 * changed through sync_state and version, or record sync_queue entries. A later confirmation call
 * stores the server id and resets sync_state to 0.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns up to limit live tickets of the session's company, the most recently updated
        /// first, with factory, plant, line and module display names attached. It throws
        /// InvalidOperationException when no usable session company exists, so callers must handle
        /// the logged-out case. A limit of 0 yields an empty array; a negative limit means no upper
        /// bound in SQLite.
        /// </summary>
        public async Task<TicketRow[]> GetTicketsForListAsync(int limit = 200)
        {
            await using var conn = new SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            string companyId = "";

            await using (var cmdSession = conn.CreateCommand())
            {
                // Picks the newest non-deleted session row; ExecuteScalar returns null when there
                // is none, which becomes an empty string and then triggers the throw below.
                cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
                var c = await cmdSession.ExecuteScalarAsync();
                companyId = c?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException("No active session or CompanyId.");
            }

            var rows = new List<TicketRow>();

            // LEFT JOINs keep a ticket even when its factory, plant, line or module row is
            // missing; the matching *_name column is then NULL and maps to a null name. Sorting by
            // id DESC after updated_at_utc makes the order of tickets with equal timestamps
            // repeatable.
            await using (var cmd = conn.CreateCommand())
            {
                // Извличаме display имената през JOIN с factories/plants/lines/modules
                cmd.CommandText = @"
SELECT
    t.id,
    t.title,
    t.status,
    t.priority,

    t.factory_id,
    t.plant_id,
    t.line_id,
    t.module_id,

    f.name AS factory_name,
    p.name AS plant_name,
    l.name AS line_name,
    m.name AS module_name,

    t.sync_state,
    t.version,

    t.created_at_utc,
    t.updated_at_utc,
    t.deleted_at_utc
FROM tickets t
LEFT JOIN factories f ON f.id = t.factory_id
LEFT JOIN plants   p ON p.id = t.plant_id
LEFT JOIN lines    l ON l.id = t.line_id
LEFT JOIN modules  m ON m.id = t.module_id
WHERE t.company_id = @company_id
  AND t.deleted_at_utc IS NULL
ORDER BY t.updated_at_utc DESC, t.id DESC
LIMIT @limit;
";
                cmd.Parameters.AddWithValue("@company_id", companyId);
                cmd.Parameters.AddWithValue("@limit", limit);

                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // The three timestamps are read as text and converted by ToDateTime or
                    // ToNullableDateTime; a NULL column reaches those helpers as null.
                    var createdStr = r.IsDBNull(r.GetOrdinal("created_at_utc")) ? null : r.GetString(r.GetOrdinal("created_at_utc"));
                    var updatedStr = r.IsDBNull(r.GetOrdinal("updated_at_utc")) ? null : r.GetString(r.GetOrdinal("updated_at_utc"));
                    var deletedStr = r.IsDBNull(r.GetOrdinal("deleted_at_utc")) ? null : r.GetString(r.GetOrdinal("deleted_at_utc"));

                    // Title falls back to an empty string, while ids and names stay null when the
                    // column is NULL. Status, priority, sync_state and version are read with
                    // GetInt32 and no null check, so those columns must hold integers.
                    var row = new TicketRow
                    {
                        Id = r.GetString(r.GetOrdinal("id")),
                        Title = r.IsDBNull(r.GetOrdinal("title")) ? "" : r.GetString(r.GetOrdinal("title")),

                        Status = r.GetInt32(r.GetOrdinal("status")),
                        Priority = r.GetInt32(r.GetOrdinal("priority")),

                        FactoryId = r.IsDBNull(r.GetOrdinal("factory_id")) ? null : r.GetString(r.GetOrdinal("factory_id")),
                        PlantId = r.IsDBNull(r.GetOrdinal("plant_id")) ? null : r.GetString(r.GetOrdinal("plant_id")),
                        LineId = r.IsDBNull(r.GetOrdinal("line_id")) ? null : r.GetString(r.GetOrdinal("line_id")),
                        ModuleId = r.IsDBNull(r.GetOrdinal("module_id")) ? null : r.GetString(r.GetOrdinal("module_id")),

                        FactoryName = r.IsDBNull(r.GetOrdinal("factory_name")) ? null : r.GetString(r.GetOrdinal("factory_name")),
                        PlantName = r.IsDBNull(r.GetOrdinal("plant_name")) ? null : r.GetString(r.GetOrdinal("plant_name")),
                        LineName = r.IsDBNull(r.GetOrdinal("line_name")) ? null : r.GetString(r.GetOrdinal("line_name")),
                        ModuleName = r.IsDBNull(r.GetOrdinal("module_name")) ? null : r.GetString(r.GetOrdinal("module_name")),

                        SyncState = r.GetInt32(r.GetOrdinal("sync_state")),
                        Version = r.GetInt32(r.GetOrdinal("version")),

                        CreatedAtUtc = ToDateTime(createdStr),
                        UpdatedAtUtc = ToDateTime(updatedStr),
                        DeletedAtUtc = ToNullableDateTime(deletedStr),
                    };

                    rows.Add(row);
                }
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Loads one live ticket of the session's company with its description, location names and
        /// assignee name. It returns null when the id does not exist, belongs to another company or
        /// is soft-deleted. It throws InvalidOperationException when no session company is found.
        /// </summary>
        public async Task<TicketDetailHeaderRow?> GetTicketDetailHeaderAsync(string ticketId)
        {
            await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            // 1) Resolve CompanyId (по същия pattern като GetTicketsForListAsync)
            string companyId = "";
            await using (var cmdSession = conn.CreateCommand())
            {
                cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
                var c = await cmdSession.ExecuteScalarAsync();
                companyId = c?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException("No active session or CompanyId.");
            }

            // 2) Query header + display names
            await using (var cmd = conn.CreateCommand())
            {
                // COALESCE(NULLIF(display_name, ''), username) prefers a non-empty display name
                // and otherwise uses the username. For example, a display_name of '' with username
                // 'jdoe' gives 'jdoe'. With no assigned user, the LEFT JOIN gives NULL and
                // AssignedToUserName stays null.
                cmd.CommandText = @"
SELECT
    t.id,
    t.title,
    t.description,
    t.status,
    t.priority,

    t.factory_id,
    t.plant_id,
    t.line_id,
    t.module_id,

    f.name AS factory_name,
    p.name AS plant_name,
    l.name AS line_name,
    m.name AS module_name,
    t.assigned_to_user_id,
    COALESCE(NULLIF(u.display_name, ''), u.username) AS assigned_to_user_name,

    t.sync_state,
    t.version,

    t.created_at_utc,
    t.updated_at_utc,
    t.deleted_at_utc
FROM tickets t
LEFT JOIN factories f ON f.id = t.factory_id
LEFT JOIN plants   p ON p.id = t.plant_id
LEFT JOIN lines    l ON l.id = t.line_id
LEFT JOIN modules  m ON m.id = t.module_id
LEFT JOIN users    u ON u.id = t.assigned_to_user_id
WHERE t.company_id = @company_id
  AND t.deleted_at_utc IS NULL
  AND t.id = @ticket_id
LIMIT 1;";

                cmd.Parameters.AddWithValue("@company_id", companyId);
                cmd.Parameters.AddWithValue("@ticket_id", ticketId);

                await using var r = await cmd.ExecuteReaderAsync();
                // No matching row ends the method with null before any mapping runs.
                if (!await r.ReadAsync())
                    return null;

                var createdStr = r.IsDBNull(r.GetOrdinal("created_at_utc")) ? null : r.GetString(r.GetOrdinal("created_at_utc"));
                var updatedStr = r.IsDBNull(r.GetOrdinal("updated_at_utc")) ? null : r.GetString(r.GetOrdinal("updated_at_utc"));
                var deletedStr = r.IsDBNull(r.GetOrdinal("deleted_at_utc")) ? null : r.GetString(r.GetOrdinal("deleted_at_utc"));

                // Title and Description default to empty strings; every optional id and name stays
                // null when its column is NULL.
                var row = new TicketDetailHeaderRow
                {
                    Id = r.GetString(r.GetOrdinal("id")),

                    Title = r.IsDBNull(r.GetOrdinal("title")) ? "" : r.GetString(r.GetOrdinal("title")),
                    Description = r.IsDBNull(r.GetOrdinal("description")) ? "" : r.GetString(r.GetOrdinal("description")),

                    Status = r.GetInt32(r.GetOrdinal("status")),
                    Priority = r.GetInt32(r.GetOrdinal("priority")),

                    FactoryId = r.IsDBNull(r.GetOrdinal("factory_id")) ? null : r.GetString(r.GetOrdinal("factory_id")),
                    PlantId = r.IsDBNull(r.GetOrdinal("plant_id")) ? null : r.GetString(r.GetOrdinal("plant_id")),
                    LineId = r.IsDBNull(r.GetOrdinal("line_id")) ? null : r.GetString(r.GetOrdinal("line_id")),
                    ModuleId = r.IsDBNull(r.GetOrdinal("module_id")) ? null : r.GetString(r.GetOrdinal("module_id")),

                    FactoryName = r.IsDBNull(r.GetOrdinal("factory_name")) ? null : r.GetString(r.GetOrdinal("factory_name")),
                    PlantName = r.IsDBNull(r.GetOrdinal("plant_name")) ? null : r.GetString(r.GetOrdinal("plant_name")),
                    LineName = r.IsDBNull(r.GetOrdinal("line_name")) ? null : r.GetString(r.GetOrdinal("line_name")),
                    ModuleName = r.IsDBNull(r.GetOrdinal("module_name")) ? null : r.GetString(r.GetOrdinal("module_name")),
                    AssignedToUserId = r.IsDBNull(r.GetOrdinal("assigned_to_user_id")) ? null : r.GetString(r.GetOrdinal("assigned_to_user_id")),
                    AssignedToUserName = r.IsDBNull(r.GetOrdinal("assigned_to_user_name")) ? null : r.GetString(r.GetOrdinal("assigned_to_user_name")),

                    SyncState = r.GetInt32(r.GetOrdinal("sync_state")),
                    Version = r.GetInt32(r.GetOrdinal("version")),

                    CreatedAtUtc = ToDateTime(createdStr),
                    UpdatedAtUtc = ToDateTime(updatedStr),
                    DeletedAtUtc = ToDateTime(deletedStr),
                };

                return row;
            }
        }

        /// <summary>
        /// Builds one chronological timeline for a ticket from two sources: notes attached with
        /// entity_type 'ticket', and rows from ticket_activity. The two sets are merged in memory
        /// and sorted together. The session row also supplies the active user, which decides
        /// whether a note is marked as the viewer's own. It throws InvalidOperationException when
        /// no session company is found.
        /// </summary>
        public async Task<TicketTimelineItem[]> GetTicketTimelineAsync(string ticketId)
        {
            await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            // 1) Resolve CompanyId + active UserId (за IsMine)
            string companyId = "";
            string activeUserId = "";
            await using (var cmdSession = conn.CreateCommand())
            {
                cmdSession.CommandText = @"
SELECT company_id, user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
                // A reader is used here, not ExecuteScalar, because two columns are needed. With
                // no session row, both values stay empty strings.
                await using var r = await cmdSession.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    companyId = r.IsDBNull(r.GetOrdinal("company_id")) ? "" : r.GetString(r.GetOrdinal("company_id"));
                    activeUserId = r.IsDBNull(r.GetOrdinal("user_id")) ? "" : r.GetString(r.GetOrdinal("user_id"));
                }
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException("No active session or CompanyId.");
            }

            var items = new List<TicketTimelineItem>();

            // 2) Notes
            await using (var cmd = conn.CreateCommand())
            {
                // Only live notes of this company whose entity is this ticket are returned. The
                // users join supplies display_name, which may be NULL for an unknown author.
                cmd.CommandText = @"
SELECT
    n.id,
    n.content,
    n.created_by_user_id,
    u.display_name AS user_display_name,
    n.created_at_utc
FROM notes n
LEFT JOIN users u ON u.id = n.created_by_user_id
WHERE n.company_id = @company_id
  AND n.entity_type = 'ticket'
  AND n.entity_id = @ticket_id
  AND n.deleted_at_utc IS NULL
ORDER BY n.created_at_utc ASC, n.id ASC;";

                cmd.Parameters.AddWithValue("@company_id", companyId);
                cmd.Parameters.AddWithValue("@ticket_id", ticketId);

                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var userIdStr = r.IsDBNull(r.GetOrdinal("created_by_user_id")) ? null : r.GetString(r.GetOrdinal("created_by_user_id"));
                    var createdStr = r.IsDBNull(r.GetOrdinal("created_at_utc")) ? null : r.GetString(r.GetOrdinal("created_at_utc"));

                    // IsMine is true only when an active user id exists and equals the note
                    // author, compared ignoring case. A note with a null author, or any note
                    // viewed with an empty session user id, is never marked as the viewer's own.
                    items.Add(new TicketTimelineItem
                    {
                        Id = r.GetString(r.GetOrdinal("id")),
                        ItemType = "note",
                        Text = r.IsDBNull(r.GetOrdinal("content")) ? "" : r.GetString(r.GetOrdinal("content")),
                        UserId = userIdStr,
                        UserDisplayName = r.IsDBNull(r.GetOrdinal("user_display_name")) ? null : r.GetString(r.GetOrdinal("user_display_name")),
                        ActivityType = null,
                        PayloadJson = null,
                        TimestampUtc = ToTimestampUtc(createdStr),
                        IsMine = !string.IsNullOrWhiteSpace(activeUserId) && string.Equals(userIdStr, activeUserId, StringComparison.OrdinalIgnoreCase),
                        IsSystem = false
                    });
                }
            }

            // 3) Activities
            await using (var cmd = conn.CreateCommand())
            {
                // Activities are filtered by company, ticket and soft delete, in the same way as
                // notes, but use ticket_id and occurred_at_utc instead.
                cmd.CommandText = @"
SELECT
    a.id,
    a.activity_type,
    a.payload_json,
    a.user_id,
    u.display_name AS user_display_name,
    a.occurred_at_utc
FROM ticket_activity a
LEFT JOIN users u ON u.id = a.user_id
WHERE a.company_id = @company_id
  AND a.ticket_id = @ticket_id
  AND a.deleted_at_utc IS NULL
ORDER BY a.occurred_at_utc ASC, a.id ASC;";

                cmd.Parameters.AddWithValue("@company_id", companyId);
                cmd.Parameters.AddWithValue("@ticket_id", ticketId);

                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var activityType = r.IsDBNull(r.GetOrdinal("activity_type")) ? "" : r.GetString(r.GetOrdinal("activity_type"));
                    var payloadJson = r.IsDBNull(r.GetOrdinal("payload_json")) ? null : r.GetString(r.GetOrdinal("payload_json"));
                    var userIdStr = r.IsDBNull(r.GetOrdinal("user_id")) ? null : r.GetString(r.GetOrdinal("user_id"));
                    var occurredStr = r.IsDBNull(r.GetOrdinal("occurred_at_utc")) ? null : r.GetString(r.GetOrdinal("occurred_at_utc"));

                    // The display text comes from the payload's message, when present, before the
                    // activity type; see BuildActivityText.
                    var text = BuildActivityText(activityType, payloadJson);

                    // Activities are always flagged as system items and never as the viewer's own,
                    // whoever the user_id is.
                    items.Add(new TicketTimelineItem
                    {
                        Id = r.GetString(r.GetOrdinal("id")),
                        ItemType = "activity",
                        Text = text,
                        UserId = userIdStr,
                        UserDisplayName = r.IsDBNull(r.GetOrdinal("user_display_name")) ? null : r.GetString(r.GetOrdinal("user_display_name")),
                        ActivityType = activityType,
                        PayloadJson = payloadJson,
                        TimestampUtc = ToTimestampUtc(occurredStr),
                        IsMine = false,
                        IsSystem = true
                    });
                }
            }

            // 4) Combined ordering -> always by date (Activities are included in same timeline)
            items.Sort((a, b) =>
            {
                // Primary sort: timestamp ASC
                var c = a.TimestampUtc.CompareTo(b.TimestampUtc);
                // Equal timestamps fall through to the id comparison, so a note and an activity
                // with the same time keep a fixed order between calls.
                if (c != 0) return c;

                // Tie-breaker: Id ASC for deterministic output
                return string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
            });

            // Each SQL query already sorted its own rows; this in-memory sort is what interleaves
            // notes and activities.
            return items.ToArray();
        }

        /// <summary>
        /// Turns an activity into display text. A non-empty string "message" property on a JSON
        /// object payload takes priority. Otherwise the activity type is mapped to a fixed phrase.
        /// Unparsable JSON, a non-object root and a missing or non-string message are all ignored,
        /// and the fallback is used.
        /// </summary>
        private static string BuildActivityText(string activityType, string? payloadJson)
        {
            // 1) Ако payload_json има готов текст – вземаме него
            string? payloadMessage = null;

            // Null, empty or whitespace payloads skip parsing entirely.
            if (!string.IsNullOrWhiteSpace(payloadJson))
            {
                try
                {
                    // JsonDocument is disposed at the end of the try block, and GetString copies
                    // the value out first, so payloadMessage remains usable afterwards.
                    using var doc = JsonDocument.Parse(payloadJson);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        if (doc.RootElement.TryGetProperty("message", out var msgEl) &&
                            msgEl.ValueKind == JsonValueKind.String)
                        {
                            payloadMessage = msgEl.GetString();
                        }
                    }
                }
                catch
                {
                    // Ако JSON-ът е счупен – просто не го ползваме
                    payloadMessage = null;
                }
            }

            // A message made only of whitespace counts as absent and falls through to the activity
            // type mapping.
            if (!string.IsNullOrWhiteSpace(payloadMessage))
            {
                var msg = payloadMessage!.Trim();

                // Специална обработка за „Статусът е сменен на X“ → „Статусът е променен на: X“
                if (msg.StartsWith("Статусът е сменен на ", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the fixed prefix is replaced; the remainder is trimmed and kept. For
                    // example, "Статусът е сменен на  X " becomes the suffix "X" and returns
                    // "Статусът е променен на: X". The prefix check ignores case; any other
                    // message is returned trimmed but otherwise unchanged.
                    var suffix = msg.Substring("Статусът е сменен на ".Length).Trim();
                    return $"Статусът е променен на: {suffix}";
                }

                // Всички останали съобщения – връщаме ги БЕЗ промяна
                return msg;
            }

            // 2) Ако няма съобщение в payload_json – fallback към activity_type → локализиран превод
            if (string.IsNullOrWhiteSpace(activityType))
            {
                // A missing or blank activity type, with no payload message, yields this generic
                // English label.
                return "System activity";
            }

            // Нормализиране: и „име“, и числови кодове → един унифициран switch
            switch (activityType.Trim())
            {
                // The switch compares the trimmed type with exact, case-sensitive labels. Named
                // types TicketTaken, StatusChanged, AssignedChanged, TeamAdded and TeamRemoved
                // also accept the numeric codes "1" to "5". The other names have no numeric alias.
                case "TicketTaken":
                case "1":
                    return "Тикетът е поет";

                case "StatusChanged":
                case "2":
                    return "Статусът е променен";

                case "NewTicket":
                    return "Тикетът е създаден";

                case "AssignedChanged":
                case "3":
                    return "Назначението е променено";

                case "TeamAdded":
                case "4":
                    return "Добавен е екип";

                case "TeamRemoved":
                case "5":
                    return "Премахнат е екип";

                case "TicketClosed":
                    return "Тикетът е затворен";

                case "TicketDeferred":
                    return "Тикетът е отложен";

                case "TicketReopenedFromDeferred":
                    return "Тикетът е върнат от отложени";

                case "CallPromptAccepted":
                    return "Прието е обаждане";

                case "CallPromptDeclined":
                    return "Отказано е обаждане";

                // Unknown types are returned as received, without the trimming used for the
                // switch.
                default:
                    // fallback - показваме кода такъв, какъвто е
                    return activityType;
            }
        }

        /// <summary>
        /// Adds a note to a ticket and records a matching create entry in sync_queue on the same
        /// connection. It then returns a timeline item for immediate display. The note's generated
        /// GUID serves as its id, its client_local_id and the sync_queue entity_id, which ties the
        /// queued operation to the local row.
        /// </summary>
        public async Task<TicketTimelineItem> AddTicketNoteAsync(string ticketId, string text)
        {
            await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            // Resolve CompanyId and ActiveUserId from session (current login)
            string companyId = "";
            string userId = "";

            await using (var cmdSession = conn.CreateCommand())
            {
                // This session lookup has no deleted_at_utc filter and no empty-company check.
                // When no session row exists, companyId and userId stay empty strings and are
                // written as such.
                cmdSession.CommandText = @"
SELECT company_id, user_id
FROM session
ORDER BY updated_at_utc DESC
LIMIT 1;";

                await using var r = await cmdSession.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // Columns are read by position (0 = company_id, 1 = user_id) with GetString,
                    // so both must be non-NULL text in the chosen row.
                    companyId = r.GetString(0);   // TEXT
                    userId = r.GetString(1);      // TEXT
                }
            }

            // Insert note into notes table
            var noteId = Guid.NewGuid().ToString();
            // Round-trip "o" format gives an ISO 8601 string; the same value is used for created
            // and updated times in both inserts.
            var nowUtc = DateTime.UtcNow.ToString("o");

            await using (var insertNoteCmd = conn.CreateCommand())
            {
                // entity_type is fixed to 'ticket' and deleted_at_utc to NULL, so the new note
                // matches the notes query in GetTicketTimelineAsync.
                insertNoteCmd.CommandText = @"
INSERT INTO notes
(
    id,
    client_local_id,
    company_id,
    entity_type,
    entity_id,
    content,
    created_by_user_id,
    created_at_utc,
    updated_at_utc,
    deleted_at_utc
)
VALUES
(
    @id,
    @client_local_id,
    @company_id,
    'ticket',
    @ticket_id,
    @content,
    @user_id,
    @created_at,
    @updated_at,
    NULL
);";

                insertNoteCmd.Parameters.AddWithValue("@id", noteId);
                insertNoteCmd.Parameters.AddWithValue("@client_local_id", noteId);
                insertNoteCmd.Parameters.AddWithValue("@company_id", companyId);
                insertNoteCmd.Parameters.AddWithValue("@ticket_id", ticketId);
                insertNoteCmd.Parameters.AddWithValue("@content", text);
                insertNoteCmd.Parameters.AddWithValue("@user_id", userId);
                insertNoteCmd.Parameters.AddWithValue("@created_at", nowUtc);
                insertNoteCmd.Parameters.AddWithValue("@updated_at", nowUtc);

                await insertNoteCmd.ExecuteNonQueryAsync();
            }

            // Enqueue sync operation
            await using (var enqueueCmd = conn.CreateCommand())
            {
                // The queue row's entity_type is 'notes' and its entity_id is the note id. The
                // ticket id travels only inside the JSON payload as EntityId.
                enqueueCmd.CommandText = @"
            INSERT INTO sync_queue
            (
                id,
                company_id,
                entity_type,
                entity_id,
                operation,
                payload_json,
                created_at_utc,
                updated_at_utc,
                deleted_at_utc
            )
            VALUES
            (
                @queue_id,
                @company_id,
                'notes',
                @entity_id,
                'create',
                @payload,
                @created_at,
                @updated_at,
                NULL
            );";

                var queueId = Guid.NewGuid().ToString();

                // The anonymous payload is serialized with default System.Text.Json settings, so
                // property names keep their PascalCase spelling.
                var payloadObj = new
                {
                    ClientLocalId = noteId,
                    EntityType = "ticket",
                    EntityId = ticketId,
                    UserId = userId,
                    Content = text
                };

                var payloadJson = System.Text.Json.JsonSerializer.Serialize(payloadObj);

                enqueueCmd.Parameters.AddWithValue("@queue_id", queueId);
                enqueueCmd.Parameters.AddWithValue("@company_id", companyId);
                enqueueCmd.Parameters.AddWithValue("@entity_id", noteId);
                enqueueCmd.Parameters.AddWithValue("@payload", payloadJson);
                enqueueCmd.Parameters.AddWithValue("@created_at", nowUtc);
                enqueueCmd.Parameters.AddWithValue("@updated_at", nowUtc);

                await enqueueCmd.ExecuteNonQueryAsync();
            }

            // The returned item is flagged as the current user's note with an empty display name.
            // Its timestamp is read from the clock again, not parsed from nowUtc.
            return new TicketTimelineItem
            {
                Id = noteId,
                ItemType = "note",
                Text = text,
                UserId = userId,
                UserDisplayName = "", // optional
                TimestampUtc = DateTime.UtcNow,
                IsMine = true,
                IsSystem = false
            };
        }

        /// <summary>
        /// Applies a partial local edit to a live ticket of the session company. It sets sync_state
        /// to 1, stamps updated_at_utc and bumps version. It returns true when a row was updated.
        /// It returns false for a blank ticket id (before any database access) or when no live
        /// ticket matches. It throws InvalidOperationException when no session company is found.
        /// </summary>
        public async Task<bool> UpdateTicketHeaderLocalAsync(
            string ticketId,
            string? assignedToUserId = null,
            int? status = null,
            string? title = null,
            string? description = null,
            int? priority = null)
        {
            if (string.IsNullOrWhiteSpace(ticketId))
                return false;

            await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            // 1) Resolve CompanyId
            string companyId = "";
            await using (var cmdSession = conn.CreateCommand())
            {
                cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
                var c = await cmdSession.ExecuteScalarAsync();
                companyId = c?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException("No active session or CompanyId.");
            }

            var nowUtc = DateTime.UtcNow.ToString("o");

            // 2) Update tickets (partial update via COALESCE)
            await using (var cmd = conn.CreateCommand())
            {
                // COALESCE keeps the stored value for every null parameter. A field therefore
                // cannot be cleared to NULL through this method, though an empty string does
                // overwrite. The version CASE turns NULL or any value ≤ 0 into 1 and otherwise
                // adds one, for example 4 → 5.
                cmd.CommandText = @"
UPDATE tickets
SET
    assigned_to_user_id = COALESCE(@assigned_to_user_id, assigned_to_user_id),
    status             = COALESCE(@status, status),
    title              = COALESCE(@title, title),
    description        = COALESCE(@description, description),
    priority           = COALESCE(@priority, priority),

    updated_at_utc     = @updated_at_utc,
    sync_state         = 1,

    version            = CASE
                           WHEN @version IS NOT NULL THEN @version
                           WHEN COALESCE(version, 0) <= 0 THEN 1
                           ELSE version + 1
                         END
WHERE company_id = @company_id
  AND id = @ticket_id
  AND deleted_at_utc IS NULL;";

                // Null arguments are sent as DBNull.Value so COALESCE sees SQL NULL; the object?
                // cast lets the nullable values combine with DBNull in one expression.
                cmd.Parameters.AddWithValue("@assigned_to_user_id", (object?)assignedToUserId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@status", (object?)status ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@title", (object?)title ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@description", (object?)description ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@priority", (object?)priority ?? DBNull.Value);

                cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);
                cmd.Parameters.AddWithValue("@company_id", companyId);
                cmd.Parameters.AddWithValue("@ticket_id", ticketId);
                // @version is always NULL here, so the CASE never takes its first branch and the
                // version is always derived from the stored value.
                cmd.Parameters.AddWithValue("@version", DBNull.Value);

                // affected is 0 when the id, company or soft-delete filter excludes the ticket,
                // and the method then reports false.
                int affected = await cmd.ExecuteNonQueryAsync();
                return affected > 0;
            }           
        }

        /// <summary>
        /// Runs the local header update and, only when it matched a row, queues an "update" sync
        /// operation for the ticket. The queued payload carries the same optional values, with null
        /// for fields left unchanged.
        /// </summary>
        public async Task<bool> UpdateTicketHeaderLocalAndEnqueueAsync(
            string ticketId,
            string? assignedToUserId = null,
            int? status = null,
            string? title = null,
            string? description = null,
            int? priority = null)
        {
            // 1) Local UPDATE first (sync_state=1, bump version)
            var ok = await UpdateTicketHeaderLocalAsync(
                ticketId: ticketId,
                assignedToUserId: assignedToUserId,
                status: status,
                title: title,
                description: description,
                priority: priority);

            // A failed or unmatched local update returns false before anything is queued, so no
            // sync operation is queued for a ticket that was not changed locally.
            if (!ok)
                return false;

            // The request mirrors the arguments exactly, including nulls. Fields the caller did
            // not pass stay null in the queued payload, as they did in the local update.
            var payload = new Fennorio.Services.ApiClient.UpdateTicketRequest
            {
                AssignedToUserId = assignedToUserId,
                Status = status,
                Title = title,
                Description = description,
                Priority = priority
            };

            await EnqueueSyncOperationAsync("ticket", ticketId, "update", payload);
            return true;
        }

        /// <summary>
        /// Records the server's acknowledgement of a ticket created locally. It finds the live
        /// ticket of the session company by client_local_id, stores the server id, and takes the
        /// server's updated time and version as given. Blank ids throw ArgumentException before the
        /// database is opened; a missing session company throws InvalidOperationException.
        /// </summary>
        public async Task ConfirmTicketCreateEarlyAsync(
            string clientLocalId,
            string serverId,
            DateTime updatedAtUtc,
            int version)
        {
            if (string.IsNullOrWhiteSpace(clientLocalId))
                throw new ArgumentException("clientLocalId is required.", nameof(clientLocalId));

            if (string.IsNullOrWhiteSpace(serverId))
                throw new ArgumentException("serverId is required.", nameof(serverId));
                        
            // 1) Resolve CompanyId
            await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            string companyId = "";
            await using (var cmdSession = conn.CreateCommand())
            {
                cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var c = await cmdSession.ExecuteScalarAsync();
                companyId = c?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException("No active session or CompanyId.");
            }

            // 2) Update local ticket row:
            //    - server_id set
            //    - sync_state=0 (SYNCED)
            //    - version set
            await using var cmd = conn.CreateCommand();
            // The row is matched on client_local_id instead of id, because the local id is what
            // the create request carried. Version is overwritten outright, not bumped as in
            // UpdateTicketHeaderLocalAsync.
            cmd.CommandText = @"
UPDATE tickets
SET
    server_id = @server_id,
    updated_at_utc = @updated_at_utc,
    sync_state = 0,
    version = @version
WHERE company_id = @company_id
  AND client_local_id = @client_local_id
  AND deleted_at_utc IS NULL;";

            cmd.Parameters.AddWithValue("@server_id", serverId);
            // The "o" format writes a trailing Z only for a UTC DateTime. A Local value includes
            // an offset and an Unspecified value has no suffix, so callers should pass a UTC time.
            cmd.Parameters.AddWithValue("@updated_at_utc", updatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@version", version);

            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@client_local_id", clientLocalId);

            // The affected-row count is not inspected. If no live ticket carries that
            // client_local_id, nothing changes and the method still completes normally.
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
