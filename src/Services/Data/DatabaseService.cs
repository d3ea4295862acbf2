/*
 * Writes plant rows to the local SQLite `plants` table in three ways: inserting a locally created
 * plant, soft-deleting one by id, and upserting a batch of plants from the remote API inside one
 * transaction. Every timestamp is written as round-trip "o" text, so UTC values of the same format
 * compare correctly as strings. Local inserts start at sync_state 0 and version 1, while upserted
 * rows take both values from the remote data.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Inserts a non-template plant with a fresh GUID text id. The row has no status, its created
    /// and updated times are the same instant, and it is not deleted.
    /// </summary>
    public async System.Threading.Tasks.Task AddPlantAsync(string code, string name)
    {
        // Taken once so that the single `$now` parameter fills both created_at_utc and
        // updated_at_utc with the same value.
        var nowUtc = DateTime.UtcNow.ToString("o");

        using var conn = OpenConnection();
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                                        INSERT INTO plants
                                        (
                                            id, code, name,
                                            is_template, status_id,
                                            created_at_utc, updated_at_utc, deleted_at_utc,
                                            sync_state, version
                                        )
                                        VALUES
                                        (
                                            $id, $code, $name,
                                            0, NULL,
                                            $now, $now, NULL,
                                            0, 1
                                        );";
        cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        // A null code becomes SQL NULL, since AddWithValue does not accept a plain null.
        cmd.Parameters.AddWithValue("$code", (object?)code ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$now", nowUtc);

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Marks a plant as deleted by stamping deleted_at_utc instead of removing the row, and leaves
    /// sync_state and version unchanged.
    /// </summary>
    public async System.Threading.Tasks.Task SoftDeletePlantLocalAsync(string plantId)
    {
        // A blank id returns before opening a connection. An id that matches no row updates
        // nothing and raises no error.
        if (string.IsNullOrWhiteSpace(plantId))
            return;

        var nowUtc = DateTime.UtcNow.ToString("o");

        using var conn = OpenConnection();
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                                        UPDATE plants
                                        SET deleted_at_utc = $now,
                                            updated_at_utc = $now
                                        WHERE id = $id;
                                        ";
        cmd.Parameters.AddWithValue("$now", nowUtc);
        cmd.Parameters.AddWithValue("$id", plantId);

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Upserts each remote plant by id. A new id inserts the row, and an existing id overwrites
    /// every column except id and created_at_utc, so the local creation time is kept.
    /// </summary>
    public async System.Threading.Tasks.Task UpsertPlantsAsync(IEnumerable<Fennorio.Services.ApiClient.PlantApiDto> remotePlants)
    {
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();
        // All upserts share this transaction. If any row throws, the transaction is disposed
        // without a commit, and none of the batch persists.
        await using var tx = await conn.BeginTransactionAsync();

        const string upsertSql = @"
INSERT INTO plants (
    id, company_id, factory_id, code, name, description, is_template, status_id,
    created_at_utc, updated_at_utc, deleted_at_utc,
    sync_state, version
)
VALUES (
    @id, @company_id, @factory_id, @code, @name, @description, @is_template, @status_id,
    @created_at_utc, @updated_at_utc, @deleted_at_utc,
    @sync_state, @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    factory_id = excluded.factory_id,
    code = excluded.code,
    name = excluded.name,
    description = excluded.description,
    is_template = excluded.is_template,
    status_id = excluded.status_id,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;
";

        foreach (var p in remotePlants)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = upsertSql;
            cmd.Parameters.AddWithValue("@id", p.Id);
            cmd.Parameters.AddWithValue("@company_id", (object?)p.CompanyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@factory_id", (object?)p.FactoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@code", (object?)p.Code ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@name", p.Name);
            cmd.Parameters.AddWithValue("@description", (object?)p.Description ?? DBNull.Value);
            // The boolean is stored as the integer 0 or 1, matching the literal 0 that
            // AddPlantAsync uses.
            cmd.Parameters.AddWithValue("@is_template", p.IsTemplate ? 1 : 0);
            cmd.Parameters.AddWithValue("@status_id", (object?)p.StatusId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@created_at_utc", p.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", p.UpdatedAtUtc.ToString("o"));
            // A null DeletedAtUtc stores NULL, which also clears a local soft delete when an
            // existing row is overwritten.
            cmd.Parameters.AddWithValue("@deleted_at_utc", p.DeletedAtUtc.HasValue ? p.DeletedAtUtc.Value.ToString("o") : DBNull.Value);
            cmd.Parameters.AddWithValue("@sync_state", p.SyncState);
            cmd.Parameters.AddWithValue("@version", p.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        // Runs only after every row succeeds. An empty input commits an empty transaction.
        await tx.CommitAsync();
    }
}
