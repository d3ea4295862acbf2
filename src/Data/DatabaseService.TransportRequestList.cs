/*
 * Loads the current company's transport requests for a list view, tagged with who has seen them.
 * It first reads the most recently updated non-deleted session to get the company and user ids,
 * then uses the same open connection to query that company's non-deleted requests, newest first.
 * Correlated subqueries add a comment count, a seen flag for the current user, a distinct viewer
 * count and a joined list of viewer names to each request. Each result row is mapped to a
 * TransportRequestRow, with text timestamps parsed as UTC.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;


namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// The limit goes straight into the SQL LIMIT clause, and SQLite treats a negative LIMIT as
        /// no upper bound.
        /// </summary>
        public async Task<TransportRequestRow[]> GetTransportRequestListAsync(int limit = 500)
        {
            await using var con = new SqliteConnection($"Data Source={DbPath}");
            await con.OpenAsync();

            string companyId = "";
            string userId = "";

            await using (var sessionCmd = con.CreateCommand())
            {
                // Only the newest live session counts. If there is no such row, both ids stay
                // empty and the checks below throw.
                sessionCmd.CommandText = @"
                            SELECT
                                company_id,
                                user_id
                            FROM session
                            WHERE deleted_at_utc IS NULL
                            ORDER BY updated_at_utc DESC
                            LIMIT 1;";

                await using var sr = await sessionCmd.ExecuteReaderAsync();
                if (await sr.ReadAsync())
                {
                    companyId = sr.IsDBNull(sr.GetOrdinal("company_id")) ? "" : sr.GetString(sr.GetOrdinal("company_id"));
                    userId = sr.IsDBNull(sr.GetOrdinal("user_id")) ? "" : sr.GetString(sr.GetOrdinal("user_id"));
                }
            }

            // Failing here means a missing session raises an error instead of quietly returning an
            // empty list.
            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            if (string.IsNullOrWhiteSpace(userId))
                throw new InvalidOperationException("No active session or UserId.");

            var list = new List<TransportRequestRow>();

            await using var cmd = con.CreateCommand();

            // Every subquery and users join also matches on company_id, so rows from another
            // company that share a request or user id are never counted or named. The LEFT JOINs
            // keep requests whose requester or acceptor has no users row, and those names read as
            // null. seen_count counts distinct users, but seen_by_names joins every live seen row
            // that has a users row, so a user with two live seen rows is named twice and counted
            // once. GROUP_CONCAT gives NULL when there are no matches. The ordering is tie-broken
            // by id, so requests with equal timestamps keep a stable order.
            cmd.CommandText = @"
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
  AND tr.deleted_at_utc IS NULL
ORDER BY tr.updated_at_utc DESC, tr.id DESC
LIMIT @limit;";

            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@limit", limit);

            await using var rd = await cmd.ExecuteReaderAsync();

            while (await rd.ReadAsync())
            {
                DateTime? loadingAtUtc = null;

                // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal
                // converts one that has an offset, so 10:00+02:00 becomes 08:00. The null provider
                // means the current culture's formats are used. A null or unparseable value leaves
                // the field null.
                if (!rd.IsDBNull(rd.GetOrdinal("loading_at_utc")) &&
                    DateTime.TryParse(
                        rd.GetString(rd.GetOrdinal("loading_at_utc")),
                        null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var loadingAtUtcResult))
                {
                    // SpecifyKind makes sure the Kind is Utc, so the value is not later treated as
                    // local time.
                    loadingAtUtc = DateTime.SpecifyKind(
                        loadingAtUtcResult,
                        DateTimeKind.Utc);
                }

                var updatedAtRaw = rd.IsDBNull(rd.GetOrdinal("updated_at_utc"))
                    ? null
                    : rd.GetString(rd.GetOrdinal("updated_at_utc"));

                // If updated_at_utc is null, blank or unparseable, the row falls back to
                // DateTime.MinValue in UTC instead of null, because UpdatedAtUtc is filled
                // unconditionally.
                var updatedAtUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

                if (!string.IsNullOrWhiteSpace(updatedAtRaw) &&
                    DateTime.TryParse(
                        updatedAtRaw,
                        null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var updatedAtResult))
                {
                    updatedAtUtc = DateTime.SpecifyKind(updatedAtResult, DateTimeKind.Utc);
                }

// This follows the same parsing rules as the loading time, so a missing or bad value becomes null.
DateTime? requiredByUtc = null;

if (!rd.IsDBNull(rd.GetOrdinal("required_by_utc")) &&
    DateTime.TryParse(
        rd.GetString(rd.GetOrdinal("required_by_utc")),
        null,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
        out var requiredByResult))
{
    requiredByUtc = DateTime.SpecifyKind(
        requiredByResult,
        DateTimeKind.Utc);
}
                // The CASE/EXISTS expression only yields 0 or 1, so comparing with 1 is enough.
                var isSeenByCurrentUser =
                    rd.GetInt32(rd.GetOrdinal("is_seen_by_current_user")) == 1;

                // id, sync_state and version are read without null checks, so a NULL in any of
                // them throws here. Status maps NULL to an empty string, while the other text
                // columns map it to null.
                list.Add(new TransportRequestRow
                {
                    Id = rd.GetString(rd.GetOrdinal("id")),
                    ServerId = rd.IsDBNull(rd.GetOrdinal("server_id")) ? null : rd.GetString(rd.GetOrdinal("server_id")),
                    RequestNo = rd.IsDBNull(rd.GetOrdinal("request_no")) ? null : rd.GetString(rd.GetOrdinal("request_no")),
                    Client = rd.IsDBNull(rd.GetOrdinal("client")) ? null : rd.GetString(rd.GetOrdinal("client")),
                    CarrierName = rd.IsDBNull(rd.GetOrdinal("carrier_name")) ? null : rd.GetString(rd.GetOrdinal("carrier_name")),
                    LoadingAddress = rd.IsDBNull(rd.GetOrdinal("loading_address")) ? null : rd.GetString(rd.GetOrdinal("loading_address")),
                    LoadingAtUtc = loadingAtUtc,
                    RequiredByUtc = requiredByUtc,
                    UnloadingAddress = rd.IsDBNull(rd.GetOrdinal("unloading_address")) ? null : rd.GetString(rd.GetOrdinal("unloading_address")),
                    Material = rd.IsDBNull(rd.GetOrdinal("material")) ? null : rd.GetString(rd.GetOrdinal("material")),

                    QuantityKg = rd.IsDBNull(rd.GetOrdinal("quantity_kg"))
                        ? null
                        : rd.GetDecimal(rd.GetOrdinal("quantity_kg")),

                    RequestedByName = rd.IsDBNull(rd.GetOrdinal("requested_by_name")) ? null : rd.GetString(rd.GetOrdinal("requested_by_name")),
                    AcceptedByName = rd.IsDBNull(rd.GetOrdinal("accepted_by_name")) ? null : rd.GetString(rd.GetOrdinal("accepted_by_name")),

                    CommentCount = checked((int)rd.GetInt64(rd.GetOrdinal("comment_count"))),
                    SeenCount = checked((int)rd.GetInt64(rd.GetOrdinal("seen_count"))),
                    IsSeenByCurrentUser = isSeenByCurrentUser,
                    SeenByNames = rd.IsDBNull(rd.GetOrdinal("seen_by_names")) ? null : rd.GetString(rd.GetOrdinal("seen_by_names")),

                    Status = rd.IsDBNull(rd.GetOrdinal("status")) ? "" : rd.GetString(rd.GetOrdinal("status")),
                    UpdatedAtUtc = updatedAtUtc,
                    SyncState = rd.GetInt32(rd.GetOrdinal("sync_state")),
                    Version = rd.GetInt32(rd.GetOrdinal("version"))
                });
            }

            // The result can be empty but is never null, and it keeps the SQL order.
            return list.ToArray();
        }
    }
}
