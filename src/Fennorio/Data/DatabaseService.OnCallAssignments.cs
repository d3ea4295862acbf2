/*
 * Reads the on-call assignments for one company and maps each row, with its factory name and user
 * names, into an OnCallAssignmentRow. The company is not passed in; the first query on the
 * connection takes it from the most recently updated session row that is not soft-deleted. The
 * second query on the same connection filters that company's assignments by optional factory, role
 * and deleted state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;


namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// A null factoryId or role turns that filter off. Throws InvalidOperationException when no
        /// usable session company is found.
        /// </summary>
        public async Task<List<OnCallAssignmentRow>> GetOnCallAssignmentsAsync(
            string? factoryId,
            string? role,
            bool includeDeleted)
        {
            // Each call opens its own connection, which is disposed when the method returns.
            await using var conn = new SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            var companyId = "";

            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                // A missing row gives a null scalar, so companyId becomes an empty string, and the
                // check below rejects it.
                companyId = scalar?.ToString() ?? "";
            }

            // Whitespace-only ids are rejected too, so the assignment query never runs for an
            // unknown company.
            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException("No active session or CompanyId.");
            }

            var rows = new List<OnCallAssignmentRow>();

            await using (var cmd = conn.CreateCommand())
            {
                // When a factory is given, assignments without a factory also match. For example,
                // factoryId "F1" returns rows for F1 and rows with a NULL factory_id, but not rows
                // for F2. Role is matched case-insensitively. Results are ordered newest start
                // first, with ties broken by id descending.
                cmd.CommandText = @"
SELECT
    a.id,
    a.company_id,
    a.factory_id,
    a.user_id,
    a.role,
    a.start_at_utc,
    a.end_at_utc,
    a.created_by_user_id,
    a.updated_by_user_id,
    a.created_at_utc,
    a.updated_at_utc,
    a.deleted_at_utc,
    a.sync_state,
    a.version,
    f.name AS factory_name,
    u.display_name AS user_display_name,
    u.username AS username
FROM on_call_assignments a
LEFT JOIN factories f ON f.id = a.factory_id
LEFT JOIN users u ON u.id = a.user_id
WHERE a.company_id = @company_id
  AND (
      @factory_id IS NULL
      OR a.factory_id = @factory_id
      OR a.factory_id IS NULL
  )
  AND (@role IS NULL OR a.role = @role COLLATE NOCASE)
  AND (@include_deleted = 1 OR a.deleted_at_utc IS NULL)
ORDER BY a.start_at_utc DESC, a.id DESC;";

                cmd.Parameters.AddWithValue("@company_id", companyId);
                // Null is sent as DBNull so that "@factory_id IS NULL" is true in SQL and the
                // factory filter passes every row; the same applies to @role.
                cmd.Parameters.AddWithValue("@factory_id", (object?)factoryId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@role", (object?)role ?? DBNull.Value);
                // Sent as 1 or 0 so the SQL test "@include_deleted = 1" can compare it.
                cmd.Parameters.AddWithValue("@include_deleted", includeDeleted ? 1 : 0);

                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // id, user_id, role, sync_state and version are read without null checks, so a
                    // NULL in any of them throws here. The factory and user names are null when
                    // the LEFT JOIN finds no matching factory or user.
                    rows.Add(new OnCallAssignmentRow
                    {
                        Id = reader.GetString(reader.GetOrdinal("id")),
                        CompanyId = reader.IsDBNull(reader.GetOrdinal("company_id")) ? null : reader.GetString(reader.GetOrdinal("company_id")),
                        FactoryId = reader.IsDBNull(reader.GetOrdinal("factory_id")) ? null : reader.GetString(reader.GetOrdinal("factory_id")),
                        UserId = reader.GetString(reader.GetOrdinal("user_id")),
                        Role = reader.GetString(reader.GetOrdinal("role")),
                        StartAtUtc = ParseUtc(reader.IsDBNull(reader.GetOrdinal("start_at_utc")) ? null : reader.GetString(reader.GetOrdinal("start_at_utc"))),
                        EndAtUtc = ParseUtcNullable(reader.IsDBNull(reader.GetOrdinal("end_at_utc")) ? null : reader.GetString(reader.GetOrdinal("end_at_utc"))),
                        CreatedByUserId = reader.IsDBNull(reader.GetOrdinal("created_by_user_id")) ? null : reader.GetString(reader.GetOrdinal("created_by_user_id")),
                        UpdatedByUserId = reader.IsDBNull(reader.GetOrdinal("updated_by_user_id")) ? null : reader.GetString(reader.GetOrdinal("updated_by_user_id")),
                        CreatedAtUtc = ParseUtc(reader.IsDBNull(reader.GetOrdinal("created_at_utc")) ? null : reader.GetString(reader.GetOrdinal("created_at_utc"))),
                        UpdatedAtUtc = ParseUtc(reader.IsDBNull(reader.GetOrdinal("updated_at_utc")) ? null : reader.GetString(reader.GetOrdinal("updated_at_utc"))),
                        DeletedAtUtc = ParseUtcNullable(reader.IsDBNull(reader.GetOrdinal("deleted_at_utc")) ? null : reader.GetString(reader.GetOrdinal("deleted_at_utc"))),
                        SyncState = reader.GetInt32(reader.GetOrdinal("sync_state")),
                        Version = reader.GetInt32(reader.GetOrdinal("version")),
                        FactoryName = reader.IsDBNull(reader.GetOrdinal("factory_name")) ? null : reader.GetString(reader.GetOrdinal("factory_name")),
                        UserDisplayName = reader.IsDBNull(reader.GetOrdinal("user_display_name")) ? null : reader.GetString(reader.GetOrdinal("user_display_name")),
                        Username = reader.IsDBNull(reader.GetOrdinal("username")) ? null : reader.GetString(reader.GetOrdinal("username"))
                    });
                }
            }

            // Returns an empty list, not null, when no assignment matches.
            return rows;
        }

}
}
