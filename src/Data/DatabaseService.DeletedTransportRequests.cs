/*
 * Reads the soft-deleted transport requests of the company tied to the most recently updated live
 * session from the local SQLite file at DbPath and maps each row into a TransportRequestRow. It
 * opens its own connection and first reads the session row to get the company and user ids. It
 * then runs one query whose correlated subqueries add comment and seen figures for that user.
 * Finally it parses the text timestamps into UTC DateTime values.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using Fennorio.Models.Transport;
using Fennorio.Services;

namespace Fennorio.Data;
public partial class DatabaseService
{
    /// <summary>
    /// SQLite treats a negative LIMIT as no upper bound, so a negative limit returns every deleted
    /// row, and zero returns an empty array.
    /// </summary>
    public async Task<TransportRequestRow[]> GetDeletedTransportRequestsAsync(int limit = 200)
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        string companyId = "";
        string userId = "";

        // Takes the non-deleted session with the newest updated_at_utc. If there is none, or a
        // column is NULL, the id stays empty and the checks below throw.
        await using (var sessionCmd = connection.CreateCommand())
        {
            sessionCmd.CommandText = @"
                            SELECT
                                company_id,
                                user_id
                            FROM session
                            WHERE deleted_at_utc IS NULL
                            ORDER BY updated_at_utc DESC
                            LIMIT 1;";

            await using var sessionReader = await sessionCmd.ExecuteReaderAsync();
            if (await sessionReader.ReadAsync())
            {
                companyId = sessionReader.IsDBNull(sessionReader.GetOrdinal("company_id"))
                    ? ""
                    : sessionReader.GetString(sessionReader.GetOrdinal("company_id"));

                userId = sessionReader.IsDBNull(sessionReader.GetOrdinal("user_id"))
                    ? ""
                    : sessionReader.GetString(sessionReader.GetOrdinal("user_id"));
            }
        }

        // Both ids must be non-blank before the main query runs. A missing session raises
        // InvalidOperationException rather than returning an empty array.
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        if (string.IsNullOrWhiteSpace(userId))
            throw new InvalidOperationException("No active session or UserId.");

        var items = new List<TransportRequestRow>();

        await using var command = connection.CreateCommand();
        // Only rows with deleted_at_utc set are returned. Deleted comments and deleted seen rows
        // are ignored. Every user join also matches company_id, so a user id from another company
        // never supplies a name, and the LEFT JOINs leave the requester or acceptor name NULL when
        // no user matches. seen_count counts distinct user ids, while seen_by_names adds one name
        // per seen row that has a matching user. Duplicate seen rows therefore repeat a name, and
        // seen users missing from users are counted but not named. tr.id DESC breaks ties on equal
        // updated_at_utc.
        command.CommandText = @"
SELECT
    tr.id,
    tr.server_id,

    tr.request_no,
    tr.client,
tr.carrier_name,

    tr.loading_address,
    tr.loading_at_utc,
tr.required_by_utc,
    tr.unloading_address,

    tr.material,
    tr.quantity_kg,

    tr.status,

    (
        SELECT COUNT(*)
        FROM transport_comments tc
        WHERE tc.company_id = tr.company_id
          AND tc.transport_request_id = tr.id
          AND tc.deleted_at_utc IS NULL
    ) AS comment_count,

CASE
    WHEN EXISTS
    (
        SELECT 1
        FROM transport_seen tsc
        WHERE tsc.company_id = tr.company_id
          AND tsc.transport_request_id = tr.id
          AND tsc.user_id = @user_id
          AND tsc.deleted_at_utc IS NULL
    )
    THEN 1
    ELSE 0
END AS is_seen_by_current_user,

    (
        SELECT COUNT(DISTINCT ts.user_id)
        FROM transport_seen ts
        WHERE ts.company_id = tr.company_id
          AND ts.transport_request_id = tr.id
          AND ts.deleted_at_utc IS NULL
    ) AS seen_count,

    (
        SELECT GROUP_CONCAT(us.display_name, ', ')
        FROM transport_seen tsn
        INNER JOIN users us
            ON us.id = tsn.user_id
           AND us.company_id = tsn.company_id           
        WHERE tsn.company_id = tr.company_id
          AND tsn.transport_request_id = tr.id
          AND tsn.deleted_at_utc IS NULL
    ) AS seen_by_names,

    u.display_name AS requested_by_name,
    ua.display_name AS accepted_by_name,

    tr.updated_at_utc,

    tr.sync_state,
    tr.version
FROM transport_requests tr
LEFT JOIN users u
    ON u.id = tr.requested_by_user_id
   AND u.company_id = tr.company_id   
LEFT JOIN users ua
    ON ua.id = tr.accepted_by_user_id
   AND ua.company_id = tr.company_id   
WHERE tr.company_id = @company_id
  AND tr.deleted_at_utc IS NOT NULL
ORDER BY tr.updated_at_utc DESC, tr.id DESC
LIMIT @limit;";

        // Values are bound as parameters rather than spliced into the SQL text.
        command.Parameters.AddWithValue("@company_id", companyId);
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@limit", limit);

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // A NULL value or text that does not parse (null culture means the current culture)
            // leaves this null. AssumeUniversal reads text without an offset as UTC, and
            // AdjustToUniversal shifts text with an offset: a value ending in +02:00 becomes two
            // hours earlier. SpecifyKind then keeps Kind as Utc on the stored value.
            DateTime? loadingAtUtc = null;
            if (!reader.IsDBNull(reader.GetOrdinal("loading_at_utc")) &&
                DateTime.TryParse(
                    reader.GetString(reader.GetOrdinal("loading_at_utc")),
                    null,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var loadingAtValue))
            {
                loadingAtUtc = DateTime.SpecifyKind(loadingAtValue, DateTimeKind.Utc);
            }

            var updatedAtRaw = reader.IsDBNull(reader.GetOrdinal("updated_at_utc"))
                ? null
                : reader.GetString(reader.GetOrdinal("updated_at_utc"));

            // UpdatedAtUtc is not nullable, so a NULL, blank or unparseable updated_at_utc becomes
            // DateTime.MinValue with Kind Utc. Such rows sort last in SQL only if their raw text
            // also sorts lowest.
            var updatedAtUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            if (!string.IsNullOrWhiteSpace(updatedAtRaw) &&
                DateTime.TryParse(updatedAtRaw, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var updatedAtParsed))
            {
                updatedAtUtc = DateTime.SpecifyKind(updatedAtParsed, DateTimeKind.Utc);
            }

            // Parsed the same way as loadingAtUtc: NULL or unparseable text gives null.
            DateTime? requiredByUtc = null;
            if (!reader.IsDBNull(reader.GetOrdinal("required_by_utc")) &&
                DateTime.TryParse(reader.GetString(reader.GetOrdinal("required_by_utc")), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var requiredByValue))
            {
                requiredByUtc = DateTime.SpecifyKind(requiredByValue, DateTimeKind.Utc);
            }

            // id, sync_state and version are read without a NULL check, so a NULL in any of them
            // throws instead of being skipped. QuantityKg goes through GetDecimal, which converts
            // SQLite's stored integer or real value.
            items.Add(new TransportRequestRow
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                ServerId = reader.IsDBNull(reader.GetOrdinal("server_id"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("server_id")),

                RequestNo = reader.IsDBNull(reader.GetOrdinal("request_no"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("request_no")),

                Client = reader.IsDBNull(reader.GetOrdinal("client"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("client")),

                CarrierName = reader.IsDBNull(reader.GetOrdinal("carrier_name"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("carrier_name")),
                LoadingAddress = reader.IsDBNull(reader.GetOrdinal("loading_address"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("loading_address")),

                LoadingAtUtc = loadingAtUtc,
                RequiredByUtc = requiredByUtc,
                UnloadingAddress = reader.IsDBNull(reader.GetOrdinal("unloading_address"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("unloading_address")),

                Material = reader.IsDBNull(reader.GetOrdinal("material"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("material")),

                QuantityKg = reader.IsDBNull(reader.GetOrdinal("quantity_kg"))
                    ? null
                    : reader.GetDecimal(reader.GetOrdinal("quantity_kg")),
                RequestedByName = reader.IsDBNull(reader.GetOrdinal("requested_by_name"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("requested_by_name")),

                AcceptedByName = reader.IsDBNull(reader.GetOrdinal("accepted_by_name"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("accepted_by_name")),
                CommentCount = checked((int)reader.GetInt64(reader.GetOrdinal("comment_count"))),
                SeenCount = checked((int)reader.GetInt64(reader.GetOrdinal("seen_count"))),
                IsSeenByCurrentUser = reader.GetInt32(reader.GetOrdinal("is_seen_by_current_user")) == 1,
                SeenByNames = reader.IsDBNull(reader.GetOrdinal("seen_by_names"))
                            ? null
                            : reader.GetString(reader.GetOrdinal("seen_by_names")),
                Status = reader.IsDBNull(reader.GetOrdinal("status"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("status")),

                UpdatedAtUtc = updatedAtUtc,
                SyncState = reader.GetInt32(reader.GetOrdinal("sync_state")),
                Version = reader.GetInt32(reader.GetOrdinal("version"))
            });
        }

        // Rows keep the SQL order, newest update first.
        return items.ToArray();
    }
}
