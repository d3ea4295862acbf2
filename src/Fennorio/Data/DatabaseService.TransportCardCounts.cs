/*
 * Counts the current company's undeleted transport requests by status on one SQLite connection,
 * taking the company id from the most recently updated undeleted session.
 */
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
            // Only the newest undeleted session is used; any other open sessions are ignored.
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            var v = await cmd.ExecuteScalarAsync();
            companyId = v?.ToString() ?? "";
        }

        // A missing row, NULL or blank company_id ends here with an exception.
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var cmd = connection.CreateCommand())
        {
            // Statuses other than these three are left out of every sum, so rows new, new, loaded,
            // cancelled give (2, 0, 1); COALESCE returns 0 instead of NULL when no rows match.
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

            // SQLite returns these aggregates as 64-bit integers, so Convert narrows them to int.
            int newC = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
            int orderedC = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
            int loadedC = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
            return (newC, orderedC, loadedC);
        }
    }

}
