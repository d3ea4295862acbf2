/*
 * Reports whether an active on-call assignment for the given role and factory overlaps a proposed
 * time range, scoped to the company of the most recently updated non-deleted session. The role is
 * validated first, then one connection reads the company id and runs a count query whose time
 * bounds are passed as round-trip "o" strings.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using Fennorio.Models.Transport;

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

            // Ranges are half-open, so touching ones don't clash: an existing 08:00–12:00 against
            // a new 12:00–16:00 gives 08<16 true but 12>12 false, so no conflict. A null factory
            // matches only rows with a null factory, and an open-ended row counts as ending at the
            // far-future text.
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
  AND a.start_at_utc < @new_end_utc
  AND COALESCE(a.end_at_utc, '9999-12-31T23:59:59.9999999Z') > @new_start_utc;";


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
                // If no session row exists, the null scalar becomes "", which the next check
                // rejects.
                companyId = (await cmdCompany.ExecuteScalarAsync().ConfigureAwait(false))?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            // An open-ended new range is treated as running until 9999-12-31T23:59:59 UTC.
            var endUtc = endAtUtc ?? DateTime.SpecifyKind(new DateTime(9999, 12, 31, 23, 59, 59), DateTimeKind.Utc);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@role", role);
            cmd.Parameters.AddWithValue("@factory_id", (object?)factoryId ?? DBNull.Value);
            // Passing the edited assignment's id stops it from conflicting with itself.
            cmd.Parameters.AddWithValue("@exclude_id", (object?)excludeAssignmentId ?? DBNull.Value);

            cmd.Parameters.AddWithValue("@new_start_utc", startAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@new_end_utc", endUtc.ToString("o"));

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // A count of at least one means there is a conflict.
            return Convert.ToInt32(result, CultureInfo.InvariantCulture) > 0;
        }

    }
}
