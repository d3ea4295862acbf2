/*
 * Looks up transport requests in a local SQLite database, limited to the company of the most
 * recently updated session row that is not deleted. Each method opens its own connection to DbPath
 * and first reads that active company id, throwing if there is none. It then runs a parameterized
 * query filtered by company that skips rows with a deleted_at_utc value. One method builds a full
 * row with user names, seen data and UTC timestamps. The other maps a server id to the local id.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Fennorio.Models;
using Fennorio.Models.Transport;

namespace Fennorio.Data;


public partial class DatabaseService
{
    /// <summary>
    /// Returns null for a blank id or when no matching row exists. Throws InvalidOperationException
    /// when no active company can be found.
    /// </summary>
    public async Task<TransportRequestRow?> GetTransportRequestByIdAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        await using var conn = new SqliteConnection("Data Source=" + DbPath);
        await conn.OpenAsync();
        string activeCompany = "";
        await using (var cmd = conn.CreateCommand())
        {
            // When several live session rows exist, only the one with the latest updated_at_utc
            // decides the company.
            cmd.CommandText = @"
        SELECT company_id
        FROM session
        WHERE deleted_at_utc IS NULL
        ORDER BY updated_at_utc DESC
        LIMIT 1;";
            var result = await cmd.ExecuteScalarAsync();
            // No session row or a NULL company_id both become an empty string, which the following
            // check rejects.
            activeCompany = result?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(activeCompany))
            throw new InvalidOperationException("No active session or CompanyId.");
        await using var q = conn.CreateCommand();
        // Requested and accepted names only resolve to users in the same company, or come back
        // NULL. seen_count counts distinct users. seen_by_names joins each seen row's name and
        // time with char(31), and separates rows with char(30); for example, two rows give
        // name1,31,time1,30,name2,31,time2. The inner join drops seen rows with no matching user,
        // and repeat rows from one user are all listed, so the list need not match seen_count.
        q.CommandText = @"
    SELECT
        id,
        server_id,

        request_no,
        client,
carrier_name,

        loading_address,
        loading_at_utc,
required_by_utc,
        unloading_address,

        material,
        quantity_kg,

        driver_name,
        truck_text,
        freight_price,

        note,

        status,
        (
            SELECT u_requested.display_name
            FROM users u_requested
            WHERE u_requested.id = transport_requests.requested_by_user_id
              AND u_requested.company_id = transport_requests.company_id              
            LIMIT 1
        ) AS requested_by_name,

        (
            SELECT u_accepted.display_name
            FROM users u_accepted
            WHERE u_accepted.id = transport_requests.accepted_by_user_id
              AND u_accepted.company_id = transport_requests.company_id              
            LIMIT 1
        ) AS accepted_by_name,

        (
            SELECT COUNT(DISTINCT ts.user_id)
            FROM transport_seen ts
            WHERE ts.company_id = transport_requests.company_id
              AND ts.transport_request_id = transport_requests.id
              AND ts.deleted_at_utc IS NULL
        ) AS seen_count,

        (
            SELECT GROUP_CONCAT(
                u.display_name || char(31) || ts.seen_at_utc,
                char(30)
            )
            FROM transport_seen ts
            INNER JOIN users u
                ON u.id = ts.user_id
               AND u.company_id = ts.company_id               
            WHERE ts.company_id = transport_requests.company_id
              AND ts.transport_request_id = transport_requests.id
              AND ts.deleted_at_utc IS NULL
        ) AS seen_by_names,

        updated_at_utc,

        sync_state,
        version
    FROM transport_requests
    WHERE company_id = @company_id
      AND id = @id
      AND deleted_at_utc IS NULL
    LIMIT 1;";

        q.Parameters.AddWithValue("@company_id", activeCompany);
        q.Parameters.AddWithValue("@id", id);

        await using var r = await q.ExecuteReaderAsync();
        // A single read is enough because the query returns at most one row; an empty result gives
        // null.
        if (!await r.ReadAsync())
            return null;

        DateTime? loadingAtUtc = null;
        // A NULL or unparseable loading time leaves the value null instead of throwing. Text
        // without an offset is taken as UTC, and text with an offset is converted to UTC. The null
        // provider means the current culture governs parsing.
        if (!r.IsDBNull(r.GetOrdinal("loading_at_utc")))
        {
            if (DateTime.TryParse(
                r.GetString(r.GetOrdinal("loading_at_utc")),
                null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsedLoadingAtUtc))
            {
                // Pins the Kind to Utc so callers can compare it with other UTC values.
                loadingAtUtc = DateTime.SpecifyKind(parsedLoadingAtUtc, DateTimeKind.Utc);
            }
        }

        DateTime? requiredByUtc = null;
        if (!r.IsDBNull(r.GetOrdinal("required_by_utc")))
        {
            if (DateTime.TryParse(
                r.GetString(r.GetOrdinal("required_by_utc")),
                null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsedRequiredByUtc))
            {
                requiredByUtc = DateTime.SpecifyKind(parsedRequiredByUtc, DateTimeKind.Utc);
            }
        }

        // A NULL updated_at_utc becomes null here, and the blank check below then handles it.
        var rawUpdatedAtUtc = r.IsDBNull(r.GetOrdinal("updated_at_utc"))
            ? null
            : r.GetString(r.GetOrdinal("updated_at_utc"));

        // This fallback keeps UpdatedAtUtc non-null: a missing, blank or unparseable value yields
        // DateTime.MinValue marked as UTC.
        var updatedAtUtc = DateTime.SpecifyKind(
            DateTime.MinValue,
            DateTimeKind.Utc);

        if (!string.IsNullOrWhiteSpace(rawUpdatedAtUtc) &&
            DateTime.TryParse(
                rawUpdatedAtUtc,
                null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsedUpdatedAtUtc))
        {
            updatedAtUtc = DateTime.SpecifyKind(parsedUpdatedAtUtc, DateTimeKind.Utc);
        }

        // Nullable text columns map to null, but a NULL status maps to an empty string. The
        // checked cast throws OverflowException if seen_count exceeds int.MaxValue. sync_state and
        // version are read without a null check, so a NULL in either throws when read.
        return new TransportRequestRow
        {
            Id = r.GetString(r.GetOrdinal("id")),
            ServerId = r.IsDBNull(r.GetOrdinal("server_id")) ? null : r.GetString(r.GetOrdinal("server_id")),

            RequestNo = r.IsDBNull(r.GetOrdinal("request_no")) ? null : r.GetString(r.GetOrdinal("request_no")),
            Client = r.IsDBNull(r.GetOrdinal("client")) ? null : r.GetString(r.GetOrdinal("client")),
            CarrierName = r.IsDBNull(r.GetOrdinal("carrier_name")) ? null : r.GetString(r.GetOrdinal("carrier_name")),

            LoadingAddress = r.IsDBNull(r.GetOrdinal("loading_address")) ? null : r.GetString(r.GetOrdinal("loading_address")),
            LoadingAtUtc = loadingAtUtc,
            RequiredByUtc = requiredByUtc,
            UnloadingAddress = r.IsDBNull(r.GetOrdinal("unloading_address")) ? null : r.GetString(r.GetOrdinal("unloading_address")),

            Material = r.IsDBNull(r.GetOrdinal("material")) ? null : r.GetString(r.GetOrdinal("material")),
            QuantityKg = r.IsDBNull(r.GetOrdinal("quantity_kg")) ? null : r.GetDecimal(r.GetOrdinal("quantity_kg")),

            DriverName = r.IsDBNull(r.GetOrdinal("driver_name")) ? null : r.GetString(r.GetOrdinal("driver_name")),
            TruckText = r.IsDBNull(r.GetOrdinal("truck_text")) ? null : r.GetString(r.GetOrdinal("truck_text")),
            FreightPrice = r.IsDBNull(r.GetOrdinal("freight_price")) ? null : r.GetDecimal(r.GetOrdinal("freight_price")),
            Note = r.IsDBNull(r.GetOrdinal("note")) ? null : r.GetString(r.GetOrdinal("note")),
            RequestedByName = r.IsDBNull(r.GetOrdinal("requested_by_name")) ? null : r.GetString(r.GetOrdinal("requested_by_name")),
            AcceptedByName = r.IsDBNull(r.GetOrdinal("accepted_by_name")) ? null : r.GetString(r.GetOrdinal("accepted_by_name")),
            Status = r.IsDBNull(r.GetOrdinal("status")) ? "" : r.GetString(r.GetOrdinal("status")),
            SeenCount = checked((int)r.GetInt64(r.GetOrdinal("seen_count"))),
            SeenByNames = r.IsDBNull(r.GetOrdinal("seen_by_names")) ? null : r.GetString(r.GetOrdinal("seen_by_names")),
            UpdatedAtUtc = updatedAtUtc,
            SyncState = r.GetInt32(r.GetOrdinal("sync_state")),
            Version = r.GetInt32(r.GetOrdinal("version"))
        };
    }
    /// <summary>
    /// Throws ArgumentException for a blank server id. Returns the local id, or null when no live
    /// row in the active company has that server id.
    /// </summary>
    public async Task<string?> GetTransportRequestIdByServerIdAsync(string transportRequestServerId)
    {
        if (string.IsNullOrWhiteSpace(transportRequestServerId))
            throw new ArgumentException("transportRequestServerId is required.", nameof(transportRequestServerId));

        await using var conn = new SqliteConnection("Data Source=" + DbPath);
        await conn.OpenAsync();
        string activeCompany = "";
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            var result = await cmd.ExecuteScalarAsync();
            activeCompany = result?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(activeCompany))
            throw new InvalidOperationException("No active session or CompanyId.");
        await using var q = conn.CreateCommand();
        q.CommandText = @"
SELECT id
FROM transport_requests
WHERE company_id = @company_id
  AND server_id = @server_id
  AND deleted_at_utc IS NULL
LIMIT 1;";
        q.Parameters.AddWithValue("@company_id", activeCompany);
        // Only the input is trimmed, so a server_id stored with surrounding spaces will not match.
        q.Parameters.AddWithValue("@server_id", transportRequestServerId.Trim());

        // ExecuteScalarAsync yields null when no row matches, and the null-conditional passes that
        // through as the result.
        return (await q.ExecuteScalarAsync())?.ToString();
    }
}
