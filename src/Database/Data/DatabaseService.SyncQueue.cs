/*
 * Keeps outgoing sync work and sync bookkeeping in the local SQLite database.
 * EnqueueSyncOperationAsync serializes a request object to JSON with a PascalCase naming policy
 * and inserts it into sync_queue as a new job for the active company. SetSyncMetaValueAsync
 * upserts a key/value row in sync_meta, and the marker helpers build keys for domain markers and
 * ticket conversation versions, then parse the stored text back with the invariant culture. Each
 * call opens its own connection from DbPath.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Fennorio.Data;

public partial class DatabaseService
{
    //--------------------------------------------
    // sync_queue: one pending push job (sync_state 0) for the active company
    //--------------------------------------------
    private async Task EnqueueSyncOperationAsync(
        string entityType,
        string entityId,
        string operationType,
        object request)
    {
        // The active company is looked up on every call, and a null company id is stored as SQL
        // NULL.
        var companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);
        var nowUtc = DateTime.UtcNow.ToString("o");

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // A new job starts with attempt_count 0, sync_state 0 and version 1, and its created and
        // updated times are equal.
        cmd.CommandText = @"
INSERT INTO sync_queue (
    id, company_id, entity_type, entity_id, operation, payload_json,
    attempt_count, created_at_utc, updated_at_utc, sync_state, version
)
VALUES (
    @id, @company_id, @entity_type, @entity_id, @operation, @payload_json,
    0, @now, @now, 0, 1
);";
        cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("@company_id", (object?)companyId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@entity_type", entityType);
        // A null entityId is stored as an empty string, not NULL.
        cmd.Parameters.AddWithValue("@entity_id", entityId ?? "");
        cmd.Parameters.AddWithValue("@operation", operationType);
        // Serializing against the runtime type rather than object writes the public properties of
        // anonymous payloads. A null request falls back to typeof(object) and is stored as the
        // JSON literal null.
        cmd.Parameters.AddWithValue("@payload_json", JsonSerializer.Serialize(request, request?.GetType() ?? typeof(object), SyncPayloadJsonOptions));
        cmd.Parameters.AddWithValue("@now", nowUtc);

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // the queue workers read payload_json into the ApiClient request types (PascalCase, case-sensitive);
    // some callers build anonymous payloads with snake_case or camelCase names
    private static readonly JsonSerializerOptions SyncPayloadJsonOptions = new() { PropertyNamingPolicy = new PascalCaseNamingPolicy() };

    private sealed class PascalCaseNamingPolicy : JsonNamingPolicy
    {
        /// <summary>
        /// Splits on underscores, drops empty pieces and upper-cases the first letter of each
        /// piece: "ticket_id" becomes "TicketId", "fileName" becomes "FileName", and "Id" stays
        /// "Id".
        /// </summary>
        public override string ConvertName(string name)
            => string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
    }

    //--------------------------------------------
    // sync_meta (key is unique): pull cursors and markers
    //--------------------------------------------
    public async Task SetSyncMetaValueAsync(string syncName, string value)
    {
        // Only the key is checked. A null value is stored as SQL NULL.
        if (string.IsNullOrWhiteSpace(syncName))
            throw new ArgumentException("sync_meta key is required.", nameof(syncName));

        var companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);
        var nowUtc = DateTime.UtcNow.ToString("o");

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // The conflict target is key alone, so one key is shared across companies. A repeat write
        // overwrites company_id and value, clears any soft delete and adds 1 to version, while id
        // and created_at_utc keep their first values.
        cmd.CommandText = @"
INSERT INTO sync_meta (id, company_id, key, value, created_at_utc, updated_at_utc, deleted_at_utc, sync_state, version)
VALUES (@id, @company_id, @key, @value, @now, @now, NULL, 0, 1)
ON CONFLICT(key) DO UPDATE SET
    company_id = excluded.company_id,
    value = excluded.value,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = NULL,
    version = sync_meta.version + 1;";
        cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("@company_id", (object?)companyId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@key", syncName);
        cmd.Parameters.AddWithValue("@value", (object?)value ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@now", nowUtc);

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // domain markers from api/SyncStatus ("security", "access", "transport"), per company as PurgeTransportLocalAsync deletes them
    public async Task<long?> GetDomainMarkerAsync(string domain)
    {
        // With domain "transport" and company "c1", the key is "domain_marker_transport_c1". A
        // missing or non-integer stored value yields null.
        var raw = await GetSyncMetaValueAsync($"domain_marker_{domain}_{await GetActiveCompanyIdAsync().ConfigureAwait(false)}").ConfigureAwait(false);
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var marker) ? marker : null;
    }

    public async Task SetDomainMarkerAsync(string domain, long marker)
        => await SetSyncMetaValueAsync($"domain_marker_{domain}_{await GetActiveCompanyIdAsync().ConfigureAwait(false)}", marker.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);

    // last seen conversation version of a ticket (key as in TicketsListLoader.BuildTicketMarkerKey)
    public async Task<int?> GetTicketConversationMarkerAsync(string ticketId)
    {
        // Ticket marker keys carry no company id, unlike domain markers.
        var raw = await GetSyncMetaValueAsync("ticket_marker_" + ticketId).ConfigureAwait(false);
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ? version : null;
    }

    public Task SetTicketConversationMarkerAsync(string ticketId, int conversationVersion)
        => SetSyncMetaValueAsync("ticket_marker_" + ticketId, conversationVersion.ToString(CultureInfo.InvariantCulture));
}
