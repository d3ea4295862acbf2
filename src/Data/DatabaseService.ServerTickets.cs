/*
 * Merges ticket records from the server into the local SQLite tickets table, scoped to the company
 * of the newest non-deleted session. One connection first reads that company id. Then, inside a
 * single transaction, each record gets an UPDATE matched on company and client local id. Only when
 * that UPDATE changes no rows does an INSERT follow, keyed on id, which overwrites any row with
 * that id. Every row written this way gets sync_state 0, and nothing is committed until all
 * records are processed, so an exception part way leaves none of the writes committed.
 */
using Fennorio.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Works through every record in the given sequence even when it is empty. With an empty
        /// sequence the session lookup still runs and can still throw, and an empty transaction is
        /// committed.
        /// </summary>
        public async System.Threading.Tasks.Task UpsertTicketsFromServerAsync(
            IEnumerable<Fennorio.Services.ApiClient.TicketApiDto> remoteTickets)
        {
            // DbPath comes from the rest of the partial class. The same connection serves the
            // session lookup and all ticket writes.
            await using var connection = new SqliteConnection($"Data Source={DbPath}");

            await connection.OpenAsync();

            // The lookup sits in its own block, so its command is disposed before the transaction
            // starts.
            string companyId = "";
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText =
                """
                SELECT company_id
                FROM session
                WHERE deleted_at_utc IS NULL
                ORDER BY updated_at_utc DESC
                LIMIT 1;
                """;
                // ExecuteScalarAsync yields null when no session row matches. A NULL column comes
                // back as DBNull, whose ToString is empty. Either way companyId ends up empty.
                var v = await cmd.ExecuteScalarAsync();
                companyId = v?.ToString() ?? "";
            }

            // Thrown before the transaction begins, so no ticket row is touched when there is no
            // company id.
            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            await using var txn = await connection.BeginTransactionAsync();

            foreach (var dto in remoteTickets)
            {
                var serverId = dto.Id;
                // A null, empty or whitespace ClientLocalId falls back to the server id. For
                // example, server id "abc" with no client id stores "abc" as client_local_id and,
                // on insert, as id.
                var clientLocalId = string.IsNullOrWhiteSpace(dto.ClientLocalId) ? serverId : dto.ClientLocalId!;
                // The "o" round-trip format keeps fractional seconds and offset information. These
                // strings are what the timestamp columns receive.
                var createdAtUtc = dto.CreatedAtUtc.ToString("o");
                var updatedAtUtc = dto.UpdatedAtUtc.ToString("o");
                var deletedAtUtc = dto.DeletedAtUtc?.ToString("o");

                // DBNull.Value is what binds as SQL NULL. Every optional field from the record is
                // mapped to it rather than passed as a C# null.
                object plantId = dto.PlantId ?? (object)DBNull.Value;
                object lineId = dto.LineId ?? (object)DBNull.Value;
                object moduleId = dto.ModuleId ?? (object)DBNull.Value;
                object? issueTypeId = dto.IssueTypeId ?? (object?)DBNull.Value;

                object? title = dto.Title ?? (object?)DBNull.Value;
                object? description = dto.Description ?? (object?)DBNull.Value;

                var status = dto.Status;
                var priority = dto.Priority;

                object createdByUserId = dto.CreatedByUserId ?? (object)DBNull.Value;
                object? assignedToUserId = dto.AssignedToUserId ?? (object?)DBNull.Value;

                object factoryId = dto.FactoryId ?? (object)DBNull.Value;
                object teamId = dto.TeamId ?? (object)DBNull.Value;

                // A new command is built for each record. Microsoft.Data.Sqlite requires commands
                // on a connection with an open transaction to carry that transaction, hence the
                // assignment below.
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = (SqliteTransaction)txn;

                // Matching on company_id plus client_local_id lets a locally created ticket
                // receive its server_id and the server's field values. Its id column stays
                // unchanged.
                cmd.CommandText =
                """
                UPDATE tickets
                SET
                    server_id = @server_id,

                    plant_id = @plant_id,
                    line_id = @line_id,
                    module_id = @module_id,
                    issue_type_id = @issue_type_id,

                    title = @title,
                    description = @description,
                    status = @status,
                    priority = @priority,

                    created_by_user_id = @created_by_user_id,
                    assigned_to_user_id = @assigned_to_user_id,

                    factory_id = @factory_id,
                    team_id = @team_id,

                    created_at_utc = @created_at_utc,
                    updated_at_utc = @updated_at_utc,
                    deleted_at_utc = @deleted_at_utc,

                    sync_state = 0,
                    version = @version
                WHERE company_id = @company_id
                  AND client_local_id = @client_local_id;
                """;

                cmd.Parameters.AddWithValue("@server_id", serverId);

                cmd.Parameters.AddWithValue("@plant_id", plantId);
                cmd.Parameters.AddWithValue("@line_id", lineId);
                cmd.Parameters.AddWithValue("@module_id", moduleId);
                cmd.Parameters.AddWithValue("@issue_type_id", issueTypeId);

                cmd.Parameters.AddWithValue("@title", title);
                cmd.Parameters.AddWithValue("@description", description);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@priority", priority);

                cmd.Parameters.AddWithValue("@created_by_user_id", createdByUserId);
                cmd.Parameters.AddWithValue("@assigned_to_user_id", assignedToUserId);

                cmd.Parameters.AddWithValue("@factory_id", factoryId);
                cmd.Parameters.AddWithValue("@team_id", teamId);

                cmd.Parameters.AddWithValue("@created_at_utc", createdAtUtc);
                cmd.Parameters.AddWithValue("@updated_at_utc", updatedAtUtc);
                cmd.Parameters.AddWithValue("@deleted_at_utc", deletedAtUtc ?? (object)DBNull.Value);

                cmd.Parameters.AddWithValue("@version", dto.Version);

                cmd.Parameters.AddWithValue("@company_id", companyId);
                cmd.Parameters.AddWithValue("@client_local_id", clientLocalId);

                // The count covers every row the WHERE matched. If several local rows share the
                // same company and client local id, all of them are overwritten.
                var affected = await cmd.ExecuteNonQueryAsync();
                // A positive count means an existing local row already took the server values, so
                // the insert path is skipped.
                if (affected > 0) continue;

                // This path is reached only when no row matched on company and client local id.
                await using var insert = connection.CreateCommand();
                insert.Transaction = (SqliteTransaction)txn;

                // ON CONFLICT(id) covers a row whose id equals clientLocalId but that the UPDATE
                // missed, for example because it is stored under another company_id or another
                // client_local_id. Every column of that row, company_id included, is replaced with
                // this record's values.
                insert.CommandText =
                """
                INSERT INTO tickets
                (
                    id,
                    company_id,
                    server_id,
                    client_local_id,

                    plant_id,
                    line_id,
                    module_id,
                    issue_type_id,

                    title,
                    description,
                    status,
                    priority,

                    created_by_user_id,
                    assigned_to_user_id,

                    factory_id,
                    team_id,

                    created_at_utc,
                    updated_at_utc,
                    deleted_at_utc,

                    sync_state,
                    version
                )
                VALUES
                (
                    @id,
                    @company_id,
                    @server_id,
                    @client_local_id,

                    @plant_id,
                    @line_id,
                    @module_id,
                    @issue_type_id,

                    @title,
                    @description,
                    @status,
                    @priority,

                    @created_by_user_id,
                    @assigned_to_user_id,

                    @factory_id,
                    @team_id,

                    @created_at_utc,
                    @updated_at_utc,
                    @deleted_at_utc,

                    0,
                    @version
                )
                ON CONFLICT(id) DO UPDATE SET
                    company_id = excluded.company_id,
                    server_id = excluded.server_id,
                    client_local_id = excluded.client_local_id,

                    plant_id = excluded.plant_id,
                    line_id = excluded.line_id,
                    module_id = excluded.module_id,
                    issue_type_id = excluded.issue_type_id,

                    title = excluded.title,
                    description = excluded.description,
                    status = excluded.status,
                    priority = excluded.priority,

                    created_by_user_id = excluded.created_by_user_id,
                    assigned_to_user_id = excluded.assigned_to_user_id,

                    factory_id = excluded.factory_id,
                    team_id = excluded.team_id,

                    created_at_utc = excluded.created_at_utc,
                    updated_at_utc = excluded.updated_at_utc,
                    deleted_at_utc = excluded.deleted_at_utc,

                    sync_state = excluded.sync_state,
                    version = excluded.version;
                """;

                // The new row's id is the client local id, or the server id when the record had
                // none. So a later record with the same client local id under this company will
                // hit the UPDATE path instead.
                insert.Parameters.AddWithValue("@id", clientLocalId);
                insert.Parameters.AddWithValue("@company_id", companyId);
                insert.Parameters.AddWithValue("@server_id", serverId);
                insert.Parameters.AddWithValue("@client_local_id", clientLocalId);

                insert.Parameters.AddWithValue("@plant_id", plantId);
                insert.Parameters.AddWithValue("@line_id", lineId);
                insert.Parameters.AddWithValue("@module_id", moduleId);
                insert.Parameters.AddWithValue("@issue_type_id", issueTypeId);

                insert.Parameters.AddWithValue("@title", title);
                insert.Parameters.AddWithValue("@description", description);
                insert.Parameters.AddWithValue("@status", status);
                insert.Parameters.AddWithValue("@priority", priority);

                insert.Parameters.AddWithValue("@created_by_user_id", createdByUserId);
                insert.Parameters.AddWithValue("@assigned_to_user_id", assignedToUserId);

                insert.Parameters.AddWithValue("@factory_id", factoryId);
                insert.Parameters.AddWithValue("@team_id", teamId);

                insert.Parameters.AddWithValue("@created_at_utc", createdAtUtc);
                insert.Parameters.AddWithValue("@updated_at_utc", updatedAtUtc);
                insert.Parameters.AddWithValue("@deleted_at_utc", deletedAtUtc ?? (object)DBNull.Value);

                insert.Parameters.AddWithValue("@version", dto.Version);

                // The affected-row count is not checked. Constraint failures other than the id
                // conflict surface as exceptions and abort the whole batch.
                await insert.ExecuteNonQueryAsync();
            }

            // Committed only after the loop finishes every record, so callers see either all of
            // the batch or none of it.
            await txn.CommitAsync();
        }
    }
}
