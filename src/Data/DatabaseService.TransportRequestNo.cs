/*
 * Computes the next transport request number for the company of the most recently updated
 * non-deleted session, by scanning that company's non-deleted request numbers and adding one to
 * the largest integer among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Storage;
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
            // A missing session row or a null company_id leaves companyId empty, which makes the
            // method throw below.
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

            // Strings that don't parse as int are skipped, and so are zero and negative values
            // because maxNo starts at 0. For example, "7", "12" and "A3" give 12, so 13 is
            // returned.
            if (int.TryParse(str, out var no) && no > maxNo)
                maxNo = no;
        }

        // With no usable numbers the result is 1.
        return maxNo + 1;   // đây chính là "số tiếp theo"
    }
}
