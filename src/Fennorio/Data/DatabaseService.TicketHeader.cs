/*
 * Loads the header of a single ticket for display, limited to the company of the current session.
 * One connection runs two commands in order. The first reads the company id from the most recently
 * updated session row that is not soft-deleted. The second selects the ticket and uses joins to
 * pull in the factory, plant, line, module and user display names. The matching row is mapped into
 * a TicketDetailHeaderRow, and null is returned when the ticket does not exist for that company.
 */
using System;
using System.Data;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using Fennorio.Models;
using Fennorio.Models.Transport;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        public async Task<TicketDetailHeaderRow> GetTicketHeaderFullAsync(string ticketId)
        {
            // A fresh connection is opened per call and disposed when the method returns, so both
            // commands below share it and nothing is held between calls.
            using var conn = new SqliteConnection($"Data Source={DbPath}");
            await conn.OpenAsync();

            string companyId = "";

            using (var cmd = conn.CreateCommand())
            {
                // If several live sessions exist, only the one with the latest updated_at_utc
                // decides the company; soft-deleted sessions are ignored.
                cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var value = await cmd.ExecuteScalarAsync();
                // ExecuteScalarAsync gives null when there is no row, and a NULL company_id comes
                // back as DBNull, whose ToString is empty, so both cases end up as "".
                companyId = value?.ToString() ?? "";
            }

            // Stops before the ticket query so it never runs with a blank company filter.
            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            using (var cmd = conn.CreateCommand())
            {
                // LEFT JOINs keep the ticket even when a referenced factory, plant, line, module
                // or user row is missing; the matching name column is then NULL. The company
                // filter makes another company's ticket id behave like a missing one. There is no
                // deleted_at_utc filter, so soft-deleted tickets are still returned with their
                // deletion time.
                cmd.CommandText = @"
SELECT
    t.id,
    t.title,
    t.status,
    t.priority,

    t.factory_id,
    t.plant_id,
    t.line_id,
    t.module_id,

    f.name AS factory_name,
    p.name AS plant_name,
    l.name AS line_name,
    m.name AS module_name,

    t.created_by_user_id,
    t.assigned_to_user_id,

    u_created.display_name AS created_by_user_name,
    u_assigned.display_name AS assigned_to_user_name,

    t.sync_state,
    t.version,

    t.created_at_utc,
    t.updated_at_utc,
    t.deleted_at_utc
FROM tickets t
LEFT JOIN factories f ON f.id = t.factory_id
LEFT JOIN plants p ON p.id = t.plant_id
LEFT JOIN lines l ON l.id = t.line_id
LEFT JOIN modules m ON m.id = t.module_id
LEFT JOIN users u_created ON u_created.id = t.created_by_user_id
LEFT JOIN users u_assigned ON u_assigned.id = t.assigned_to_user_id
WHERE t.company_id = @company_id
  AND t.id = @ticket_id
LIMIT 1;";

                // The values are bound as parameters rather than spliced into the SQL text.
                cmd.Parameters.AddWithValue("@company_id", companyId);
                cmd.Parameters.AddWithValue("@ticket_id", ticketId);

                using var reader = await cmd.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    // Timestamps are read as raw strings, with NULL kept as null, and only
                    // converted below by the parse helpers.
                    var createdAtRaw = reader.IsDBNull(reader.GetOrdinal("created_at_utc"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("created_at_utc"));

                    var updatedAtRaw = reader.IsDBNull(reader.GetOrdinal("updated_at_utc"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("updated_at_utc"));

                    var deletedAtRaw = reader.IsDBNull(reader.GetOrdinal("deleted_at_utc"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("deleted_at_utc"));

                    // Optional text columns map NULL to null, except title, which becomes "".
                    // Columns such as id, status, priority, sync_state and version are read
                    // without a null check, so a NULL in any of them would throw.
                    return new TicketDetailHeaderRow
                    {
                        Id = reader.GetString(reader.GetOrdinal("id")),
                        Title = reader.IsDBNull(reader.GetOrdinal("title")) ? "" : reader.GetString(reader.GetOrdinal("title")),
                        Status = reader.GetInt32(reader.GetOrdinal("status")),
                        Priority = reader.GetInt32(reader.GetOrdinal("priority")),

                        FactoryId = reader.IsDBNull(reader.GetOrdinal("factory_id")) ? null : reader.GetString(reader.GetOrdinal("factory_id")),
                        PlantId = reader.IsDBNull(reader.GetOrdinal("plant_id")) ? null : reader.GetString(reader.GetOrdinal("plant_id")),
                        LineId = reader.IsDBNull(reader.GetOrdinal("line_id")) ? null : reader.GetString(reader.GetOrdinal("line_id")),
                        ModuleId = reader.IsDBNull(reader.GetOrdinal("module_id")) ? null : reader.GetString(reader.GetOrdinal("module_id")),

                        FactoryName = reader.IsDBNull(reader.GetOrdinal("factory_name")) ? null : reader.GetString(reader.GetOrdinal("factory_name")),
                        PlantName = reader.IsDBNull(reader.GetOrdinal("plant_name")) ? null : reader.GetString(reader.GetOrdinal("plant_name")),
                        LineName = reader.IsDBNull(reader.GetOrdinal("line_name")) ? null : reader.GetString(reader.GetOrdinal("line_name")),
                        ModuleName = reader.IsDBNull(reader.GetOrdinal("module_name")) ? null : reader.GetString(reader.GetOrdinal("module_name")),

                        CreatedByUserId = reader.IsDBNull(reader.GetOrdinal("created_by_user_id")) ? null : reader.GetString(reader.GetOrdinal("created_by_user_id")),
                        AssignedToUserId = reader.IsDBNull(reader.GetOrdinal("assigned_to_user_id")) ? null : reader.GetString(reader.GetOrdinal("assigned_to_user_id")),
                        CreatedByUserName = reader.IsDBNull(reader.GetOrdinal("created_by_user_name")) ? null : reader.GetString(reader.GetOrdinal("created_by_user_name")),
                        AssignedToUserName = reader.IsDBNull(reader.GetOrdinal("assigned_to_user_name")) ? null : reader.GetString(reader.GetOrdinal("assigned_to_user_name")),

                        SyncState = reader.GetInt32(reader.GetOrdinal("sync_state")),
                        Version = reader.GetInt32(reader.GetOrdinal("version")),

                        CreatedAtUtc = ParseUtc(createdAtRaw),
                        UpdatedAtUtc = ParseUtc(updatedAtRaw),
                        DeletedAtUtc = ParseUtcNullable(deletedAtRaw)
                    };
                }

                // Reached when no ticket has this id within the session's company.
                return null;
            }
        }
    }
}
