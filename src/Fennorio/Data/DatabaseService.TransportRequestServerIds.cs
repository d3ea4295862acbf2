/*
 * Looks up transport request server ids for the company of the newest non-deleted session row.
 * Each method opens its own connection to DbPath, reads that company_id first and throws
 * InvalidOperationException when it is missing or blank. It then queries non-deleted
 * transport_requests of that company only. One method returns every non-blank server id, newest
 * first; the other returns one request's server id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<string[]> GetCompanyTransportRequestServerIdsAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        string companyId = "";
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;
""";

            // ExecuteScalar yields null when no session row exists; coalescing to "" lets the
            // blank check below cover both that case and a blank company_id.
            companyId = (await command.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        var ids = new List<string>();

        await using var cmd = connection.CreateCommand();
        // id DESC breaks ties between rows with equal updated_at_utc, so their order stays stable.
        cmd.CommandText = """
SELECT server_id
FROM transport_requests
WHERE company_id = @company_id
  AND deleted_at_utc IS NULL
  AND server_id IS NOT NULL
  AND TRIM(server_id) <> ''
ORDER BY updated_at_utc DESC, id DESC;
""";
        cmd.Parameters.AddWithValue("@company_id", companyId);

        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0))
                {
                    var value = reader.GetString(0);
                    // SQLite TRIM strips only spaces, so ids made of tabs or newlines pass the SQL
                    // filter and are dropped here.
                    if (!string.IsNullOrWhiteSpace(value))
                        ids.Add(value);
                }
            }
        }

        return ids.ToArray();
    }

    public async Task<string> GetTransportRequestServerIdAsync(string transportRequestLocalId)
    {
        if (string.IsNullOrWhiteSpace(transportRequestLocalId))
            throw new ArgumentException("transportRequestLocalId is required.", nameof(transportRequestLocalId));

        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        string companyId = "";
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;
""";

            companyId = (await command.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using var cmd = connection.CreateCommand();
        // The company filter means an id belonging to another company gives the same result as an
        // unknown id.
        cmd.CommandText = """
SELECT server_id
FROM transport_requests
WHERE company_id = @company_id
  AND id = @transport_request_id
  AND deleted_at_utc IS NULL
LIMIT 1;
""";

        cmd.Parameters.AddWithValue("@company_id", companyId);
        cmd.Parameters.AddWithValue("@transport_request_id", transportRequestLocalId);

        // Returns "" both when no row matches and when the row's server_id is NULL.
        return (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
    }
}
