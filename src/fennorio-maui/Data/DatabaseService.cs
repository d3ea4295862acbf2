using Microsoft.Data.Sqlite;
using Fennorio.Models;
using Fennorio.Models.Inventory;
using Fennorio.Models.Transport;
using Fennorio.Models.Home;
using System.Text.Json;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<Models.Transport.TransportCommentRow[]> GetTransportCommentsAsync(string transportRequestId)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";
        string currentUserId = "";

        await using (var sessionCmd = conn.CreateCommand())
        {
            sessionCmd.CommandText = @"
SELECT
    company_id,
    user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            await using (var reader = await sessionCmd.ExecuteReaderAsync())
            {
                if (await reader.ReadAsync())
                {
                    companyId = reader.IsDBNull(reader.GetOrdinal("company_id"))
                        ? ""
                        : reader.GetString(reader.GetOrdinal("company_id"));

                    currentUserId = reader.IsDBNull(reader.GetOrdinal("user_id"))
                        ? ""
                        : reader.GetString(reader.GetOrdinal("user_id"));
                }
            }
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        var rows = new List<Models.Transport.TransportCommentRow>();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT
    tc.id,
    tc.server_id,
    tc.client_local_id,
    tc.transport_request_id,

    tc.author_user_id,
    COALESCE(u.display_name, u.username) AS author_name,

    tc.content,

    tc.created_at_utc,
    tc.updated_at_utc,
    tc.deleted_at_utc,

    tc.sync_state,
    tc.version
FROM transport_comments tc
LEFT JOIN users u
    ON u.id = tc.author_user_id
   AND u.company_id = tc.company_id   
WHERE tc.company_id = @company_id
  AND tc.transport_request_id = @transport_request_id
  AND tc.deleted_at_utc IS NULL
ORDER BY tc.created_at_utc ASC, tc.id ASC;";

        cmd.Parameters.AddWithValue("@company_id", companyId);
        cmd.Parameters.AddWithValue("@transport_request_id", transportRequestId);

        await using var reader2 = await cmd.ExecuteReaderAsync();

        while (await reader2.ReadAsync())
        {
            rows.Add(new Models.Transport.TransportCommentRow
            {
                Id = reader2.GetString(reader2.GetOrdinal("id")),
                ServerId = reader2.IsDBNull(reader2.GetOrdinal("server_id"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("server_id")),
                ClientLocalId = reader2.GetString(reader2.GetOrdinal("client_local_id")),
                TransportRequestId = reader2.GetString(reader2.GetOrdinal("transport_request_id")),

                AuthorUserId = reader2.IsDBNull(reader2.GetOrdinal("author_user_id"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("author_user_id")),

                IsMine = !reader2.IsDBNull(reader2.GetOrdinal("author_user_id"))
                    && string.Equals(
                        reader2.GetString(reader2.GetOrdinal("author_user_id")),
                        currentUserId,
                        StringComparison.OrdinalIgnoreCase),

                AuthorName = reader2.IsDBNull(reader2.GetOrdinal("author_name"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("author_name")),

                Content = reader2.IsDBNull(reader2.GetOrdinal("content"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("content")),

                CreatedAtUtc = ParseUtcDateTime(reader2.GetString(reader2.GetOrdinal("created_at_utc"))),
                UpdatedAtUtc = ParseUtcDateTime(reader2.GetString(reader2.GetOrdinal("updated_at_utc"))),

                DeletedAtUtc = reader2.IsDBNull(reader2.GetOrdinal("deleted_at_utc"))
                    ? null
                    : ParseUtcDateTime(reader2.GetString(reader2.GetOrdinal("deleted_at_utc"))),

                SyncState = reader2.GetInt32(reader2.GetOrdinal("sync_state")),
                Version = reader2.GetInt32(reader2.GetOrdinal("version"))
            });
        }

        return rows.ToArray();
    }

    public async Task<Models.Transport.TransportReportRow[]> SearchTransportReportAsync(
        DateTime startDateLocal,
        DateTime endDateLocal,
        string status,
        string searchText,
        bool deletedOnly)
    {
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        var rows = new List<Models.Transport.TransportReportRow>();

        string sql = @"
SELECT
    tr.id,
    tr.status,
    tr.scheduling_type,
    tr.schedule_at,
    tr.client_name,
    tr.client_phone,
    tr.notes,
    tr.route_summary,
    tr.route_total_distance_meters,
    tr.route_total_duration_seconds,
    tr.updated_at_utc
FROM transport_requests tr
WHERE tr.deleted_at_utc IS NULL
";
        if (startDateLocal.Date != DateTime.MinValue.Date || endDateLocal.Date != DateTime.MaxValue.Date)
        {
            sql += @"
  AND datetime(tr.schedule_at) >= datetime(@startDateLocal)
  AND datetime(tr.schedule_at) <= datetime(@endDateLocal, '+1 day')
";
        }

        if (!string.IsNullOrWhiteSpace(status) &&
            !string.Equals(status, "Todos", StringComparison.OrdinalIgnoreCase))
        {
            sql += @"
  AND tr.status = @status
";
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            sql += @"
  AND (
        tr.id LIKE @searchText
     OR tr.client_name LIKE @searchText
     OR tr.client_phone LIKE @searchText
     OR tr.notes LIKE @searchText
     OR tr.route_summary LIKE @searchText
  )
";
        }

        sql += @"
ORDER BY datetime(tr.schedule_at) DESC, tr.id DESC;
";

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;

        cmd.Parameters.AddWithValue("@startDateLocal", startDateLocal.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@endDateLocal", endDateLocal.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(status) ? "Todos" : status.Trim());
        cmd.Parameters.AddWithValue("@searchText", $"%{searchText?.Trim()}%");

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            rows.Add(new Models.Transport.TransportReportRow
            {
                Id = reader.IsDBNull(reader.GetOrdinal("id")) ? "" : reader.GetString(reader.GetOrdinal("id")),
                Status = reader.IsDBNull(reader.GetOrdinal("status")) ? "" : reader.GetString(reader.GetOrdinal("status")),
                SchedulingType = reader.IsDBNull(reader.GetOrdinal("scheduling_type")) ? "" : reader.GetString(reader.GetOrdinal("scheduling_type")),
                ScheduleAt = reader.IsDBNull(reader.GetOrdinal("schedule_at")) ? "" : reader.GetString(reader.GetOrdinal("schedule_at")),
                ClientName = reader.IsDBNull(reader.GetOrdinal("client_name")) ? null : reader.GetString(reader.GetOrdinal("client_name")),
                ClientPhone = reader.IsDBNull(reader.GetOrdinal("client_phone")) ? null : reader.GetString(reader.GetOrdinal("client_phone")),
                Notes = reader.IsDBNull(reader.GetOrdinal("notes")) ? null : reader.GetString(reader.GetOrdinal("notes")),
                RouteSummary = reader.IsDBNull(reader.GetOrdinal("route_summary")) ? null : reader.GetString(reader.GetOrdinal("route_summary")),
                TotalDistanceMeters = reader.IsDBNull(reader.GetOrdinal("route_total_distance_meters")) ? null : reader.GetInt32(reader.GetOrdinal("route_total_distance_meters")),
                TotalDurationSeconds = reader.IsDBNull(reader.GetOrdinal("route_total_duration_seconds")) ? null : reader.GetInt32(reader.GetOrdinal("route_total_duration_seconds")),
                UpdatedAtUtc = reader.IsDBNull(reader.GetOrdinal("updated_at_utc")) ? "" : reader.GetString(reader.GetOrdinal("updated_at_utc")),
            });
        }

        return rows.ToArray();
    }
}
