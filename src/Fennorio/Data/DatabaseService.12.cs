using Microsoft.Data.Sqlite;
using System.Globalization;
using Fennorio.Models.Transport;
using static Fennorio.Data.TransportRepository;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        public async Task<bool> OnCallRangeConflictExistsAsync(
            string role,
            string? factoryId,
            DateTime startAtUtc,
            DateTime? endAtUtc,
            string? excludeAssignmentId)
        {
            if (string.IsNullOrWhiteSpace(role))
                throw new ArgumentException("Role is required.", nameof(role));

            await using var conn = new SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync().ConfigureAwait(false);

            var sql = @"
SELECT COUNT(1)
FROM on_call_assignments a
WHERE a.company_id = @company_id
  AND a.deleted_at_utc IS NULL
  AND a.role = @role
  AND (
        (@factory_id IS NULL AND a.factory_id IS NULL)
        OR
        (@factory_id IS NOT NULL AND a.factory_id = @factory_id)
      )
  AND (@exclude_id IS NULL OR a.id <> @exclude_id)
  AND a.start_at_utc <= @new_end_utc
  AND COALESCE(a.end_at_utc, '9999-12-31T23:59:59.9999999Z') >= @new_start_utc;";


            // company_id (jako v ostatních repo)
            string companyId;
            await using (var cmdCompany = conn.CreateCommand())
            {
                cmdCompany.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
                companyId = (await cmdCompany.ExecuteScalarAsync().ConfigureAwait(false))?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            var endUtc = endAtUtc ?? DateTime.SpecifyKind(new DateTime(9999, 12, 31, 23, 59, 59), DateTimeKind.Utc);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@role", role);
            cmd.Parameters.AddWithValue("@factory_id", (object?)factoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@exclude_id", (object?)excludeAssignmentId ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@new_start_utc", startAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@new_end_utc", endUtc.ToString("o"));

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            var count = Convert.ToInt32(result, CultureInfo.InvariantCulture);
            return count > 0;
        }
        public async Task<TransportRequestRow[]> SearchTransportRequestsAsync(
            string? searchText,
            DateTime fromUtc,
            DateTime toUtc,
            int limit = 500)
        {
            if (limit <= 0) limit = 500;

            await using var connection = new SqliteConnection($"Data Source={DbPath}");
            await connection.OpenAsync();

            // company_id – stejně jako ostatní repo
            string companyId;
            await using (var cmdCompany = connection.CreateCommand())
            {
                cmdCompany.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
                companyId = cmdCompany.ExecuteScalar()?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            var sql = @"
SELECT
    t.id,
    t.factory_id,
    COALESCE(f.name,'') AS factory_name,
    t.project_id,
    t.customer_logistic_place_id,
    COALESCE(clp.name,'') AS customer_logistic_place_name,
    t.customer_rep_worker_id,
    COALESCE(cw.full_name,'') AS customer_rep_name,
    t.origin_location_id,
    COALESCE(orig.code,'') AS origin_code,
    t.destination_location_id,
    COALESCE(dest.code,'') AS destination_code,
    t.order_no,
    t.driver_name,
    t.company_truck_out,
    t.trailer_truck_out,
    t.driver_contact,
    t.unload_eta_utc,
    t.planned_load_at_utc,
    t.planned_gate_arrival_at_utc
FROM transport_requests t
LEFT JOIN factories f ON f.id = t.factory_id AND f.deleted_at_utc IS NULL
LEFT JOIN customer_logistic_places clp ON clp.id = t.customer_logistic_place_id AND clp.deleted_at_utc IS NULL
LEFT JOIN customer_workers cw ON cw.id = t.customer_rep_worker_id AND cw.deleted_at_utc IS NULL
LEFT JOIN production_locations orig ON orig.id = t.origin_location_id AND orig.deleted_at_utc IS NULL
LEFT JOIN production_locations dest ON dest.id = t.destination_location_id AND dest.deleted_at_utc IS NULL

WHERE t.company_id = @company_id
  AND t.deleted_at_utc IS NULL
  AND t.is_archived = 0
  AND (
        (t.unload_eta_utc IS NOT NULL AND t.unload_eta_utc BETWEEN @from AND @to)
        OR
        (t.unload_eta_utc IS NULL AND t.created_at_utc BETWEEN @from AND @to)
      )
  AND (@q IS NULL OR
       (
        COALESCE(clp.name,'')       LIKE '%' || @q || '%' OR
        COALESCE(cw.full_name,'')   LIKE '%' || @q || '%' OR
        COALESCE(orig.code,'')      LIKE '%' || @q || '%' OR
        COALESCE(dest.code,'')      LIKE '%' || @q || '%' OR
        COALESCE(t.order_no,'')     LIKE '%' || @q || '%'
       ))

ORDER BY
    COALESCE(t.unload_eta_utc, t.created_at_utc) ASC,
    t.updated_at_utc DESC

LIMIT @limit;";

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@from", fromUtc);
            cmd.Parameters.AddWithValue("@to", toUtc);
            cmd.Parameters.AddWithValue("@limit", limit);

            var q = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim();
            cmd.Parameters.AddWithValue("@q", (object?)q ?? DBNull.Value);

            var list = new List<TransportRequestRow>();

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(MapRow(reader));
            }

            return list.ToArray();
        }

    }
}
