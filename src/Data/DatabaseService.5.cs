using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Storage;
using Synaps.MVVM.Models;
using static System.Net.Mime.MediaTypeNames;

namespace Fennorio.Data;

/// <summary>
/// Runtime SQLite service for desktop app.
/// </summary>
public partial class DatabaseService
{
    public async Task<int> GetNextTransportRequestNoAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        var companyId = "";
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        var maxNo = 0;

        await using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT request_no
FROM transport_requests
WHERE company_id = @company_id
  AND deleted_at_utc IS NULL
  AND request_no IS NOT NULL;";

        command.Parameters.AddWithValue("@company_id", companyId);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var requestNoOrdinal = reader.GetOrdinal("request_no");
            var str = reader.IsDBNull(requestNoOrdinal) ? null : reader.GetString(requestNoOrdinal);

            if (int.TryParse(str, out var no) && no > maxNo)
                maxNo = no;
        }

        return maxNo + 1;   // đây chính là "số tiếp theo"
    }
    public async Task<List<OnCallAssignmentRow>> GetOnCallAssignmentsAsync(
        string? factoryId = null,
        string? role = null,
        bool includeDeleted = false)
    {
        var rows = new List<OnCallAssignmentRow>();

        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();

        var where = new List<string>
    {
        "f.deleted_at_utc IS NULL",
        "r.deleted_at_utc IS NULL",
        "COALESCE(a.is_active, 1) = 1"
    };

        if (!includeDeleted)
        {
            where.Add("a.deleted_at_utc IS NULL");
        }

        if (!string.IsNullOrWhiteSpace(factoryId))
        {
            where.Add("a.factory_id = @factory_id");
            command.Parameters.AddWithValue("@factory_id", factoryId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(role))
        {
            where.Add("LOWER(a.role) = @role");
            command.Parameters.AddWithValue("@role", role.Trim().ToLowerInvariant());
        }

        command.CommandText = $"""
        SELECT
            a.id,
            a.factory_id,
            f.code,
            f.name,
            a.role,
            a.group_no,
            r.id,
            r.full_name,
            r.main_phone,
            r.other_phone,
            a.priority_no,
            a.weight,
            a.kpi_satisfaction,
            a.is_chain,
            a.manage_area,
            a.LockedArea,
            a.is_active,
            a.version,
            a.updated_at_utc,
            a.deleted_at_utc
        FROM on_call_assignments a
        INNER JOIN factories f
            ON f.id = a.factory_id
        LEFT JOIN repairers r
            ON r.id = a.repairer_id
        WHERE {string.Join(" AND ", where)}
        ORDER BY
            f.name,
            a.group_no,
            a.priority_no,
            r.full_name;
        """;

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            rows.Add(new OnCallAssignmentRow
            {
                Id = reader.GetString(0),
                FactoryId = reader.GetString(1),
                FactoryCode = reader.IsDBNull(2) ? "" : reader.GetString(2),
                FactoryName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Role = reader.IsDBNull(4) ? "primary" : reader.GetString(4),
                GroupNo = reader.IsDBNull(5) ? 1 : reader.GetInt32(5),
                RepairerId = reader.IsDBNull(6) ? null : reader.GetString(6),
                RepairerName = reader.IsDBNull(7) ? "" : reader.GetString(7),
                RepairerPhone = reader.IsDBNull(8)
                    ? ""
                    : reader.GetString(8),
                OtherPhone = reader.IsDBNull(9)
                    ? ""
                    : reader.GetString(9),
                PriorityNo = reader.IsDBNull(10) ? 1 : reader.GetInt32(10),
                Weight = reader.IsDBNull(11) ? 1 : reader.GetInt32(11),
                KpiSatisfaction = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                IsChain = !reader.IsDBNull(13) && reader.GetInt32(13) == 1,
                ManageArea = reader.IsDBNull(14) ? "" : reader.GetString(14),
                LockedArea = !reader.IsDBNull(15) && reader.GetInt32(15) == 1,
                IsActive = reader.IsDBNull(16) || reader.GetInt32(16) == 1,
                Version = reader.IsDBNull(17) ? 1 : reader.GetInt32(17),
                UpdatedAtUtc = reader.IsDBNull(18) ? "" : reader.GetString(18),
                DeletedAtUtc = reader.IsDBNull(19) ? null : reader.GetString(19)
            });
        }

        return rows;
    }
}
