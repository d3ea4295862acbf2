using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<(int New, int Ordered, int Loaded)> GetCardsCountsForCurrentSessionAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        // Берём CompanyId текущей сессии.
        string companyId = "";

        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            var v = await cmd.ExecuteScalarAsync();
            companyId = v?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT
    COALESCE(SUM(CASE WHEN status = 'new' THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN status = 'ordered' THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN status = 'loaded' THEN 1 ELSE 0 END), 0)
FROM transport_requests
WHERE company_id = @company_id
  AND deleted_at_utc IS NULL;";
            cmd.Parameters.AddWithValue("@company_id", companyId);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) return (0, 0, 0);

            int newC = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
            int orderedC = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
            int loadedC = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
            return (newC, orderedC, loadedC);
        }
    }

    public async Task<TransportRequestRow?> GetTransportRequestByCardKeyAsync(string id)
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
SELECT
    trn, requested_date, requester_fio, requester_phone, program_id, container_id, truck_id,
    handler, gate_time, cargo_name, depot_depart_date, load_method, direct_cost, status,
    direct_cost_decision, client_display, loaded_at_utc, client_short_display, transport_order_no, mas
FROM transport_requests
WHERE trn = @trn AND deleted_at_utc IS NULL
LIMIT 1;";
        cmd.Parameters.AddWithValue("@trn", id);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;

        static string S(SqliteDataReader reader, int idx) => reader.IsDBNull(idx) ? "" : (reader.GetValue(idx)?.ToString() ?? "").Trim();
        static decimal D(SqliteDataReader reader, int idx) => reader.IsDBNull(idx) ? 0 : Convert.ToDecimal(reader.GetValue(idx));

        return new TransportRequestRow
        {
            Trn = S(reader, 0),
            RequestedDate = S(reader, 1),
            RequesterFio = S(reader, 2),
            RequesterPhone = S(reader, 3),
            ProgramId = S(reader, 4),
            ContainerId = S(reader, 5),
            TruckId = S(reader, 6),
            Handler = S(reader, 7),
            GateTime = S(reader, 8),
            CargoName = S(reader, 9),
            DepotDepartDate = S(reader, 10),
            LoadMethod = S(reader, 11),
            DirectCost = D(reader, 12),
            Status = S(reader, 13),
            DirectCostDecision = S(reader, 14),
            ClientDisplay = S(reader, 15),
            LoadedAtUtc = S(reader, 16),
            ClientShortDisplay = S(reader, 17),
            TransportOrderNo = S(reader, 18),
            Mas = S(reader, 19),
        };
    }
}
