/*
 * Keeps the app's local SQLite database under the app data directory. It creates the schema, wipes
 * the database files on reset, and upserts or reads factories, companies, app modules and per-user
 * module rights. The only state the class holds is DbPath, and every method opens its own
 * short-lived connection from it. InitializeAsync is expected to run first, because the other
 * methods assume the tables exist. Rows are soft-deleted through deleted_at_utc, and timestamps
 * are stored as round-trip "o" strings.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using Fennorio.Models;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Bare file name; the constructor joins it to the app data directory, and
    /// ResetLocalDatabaseAsync derives the -wal and -shm sibling paths from the full path.
    /// </summary>
    private const string DbFileName = "maintenance.db";

    private const string LegacyMigrationBackupFileName =
        "legacy_storage_session_backup.json";

    private const string LegacyStorageMigrationCompletedKey =
        "legacy_storage_upgrade_completed";

    /// <summary>
    /// Set once in the constructor and never changed, so every connection and file operation in the
    /// class targets the same file.
    /// </summary>
    public string DbPath { get; }

    public DatabaseService()
    {
        // FileSystem.AppDataDirectory is the MAUI per-app private data folder, so the database
        // survives restarts but not an app uninstall.
        DbPath = Path.Combine(
            FileSystem.AppDataDirectory,
            DbFileName);
    }

    //--------------------------------------------
    // Open connection
    //--------------------------------------------
    public SqliteConnection OpenConnection()
    {
        // ReadWriteCreate makes SQLite create the file on first open, which lets InitializeAsync
        // run against a fresh install. The other methods in this class build a plain "Data
        // Source=" string instead, so they get the default open mode and cache setting, not these.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = DbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };

        return new SqliteConnection(csb.ToString());
    }

    //--------------------------------------------
    // Create tables / schema migration
    //--------------------------------------------
    public async Task InitializeAsync()
    {
        using var conn = OpenConnection();

        await conn.OpenAsync().ConfigureAwait(false);

        using (var pragma = conn.CreateCommand())
        {
            // SQLite's foreign_keys setting applies per connection and is a no-op inside a
            // transaction, so it is issued before BeginTransaction and affects only this
            // connection.
            pragma.CommandText = "PRAGMA foreign_keys = ON;";
            await pragma.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // All schema statements run in one transaction, so a failing statement leaves none of them
        // applied; if an exception escapes before Commit, disposing tx rolls back.
        using var tx = conn.BeginTransaction();

        foreach (var sql in GetCreateTableSql())
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        tx.Commit();

        // The column checks run after the commit on the same open connection, so they see the
        // tables that were just created.
        await EnsureSessionCompanyIdColumnAsync(conn)
            .ConfigureAwait(false);

        await EnsureTransportRequestColumnsAsync(conn)
            .ConfigureAwait(false);
    }

    //--------------------------------------------
    // Reset local database
    //--------------------------------------------
    public Task ResetLocalDatabaseAsync()
    {
        // For a DbPath ending in maintenance.db these become maintenance.db-wal and
        // maintenance.db-shm, the write-ahead log and shared-memory files SQLite keeps beside the
        // database.
        var walPath = DbPath + "-wal";
        var shmPath = DbPath + "-shm";

        // Pooled connections keep the file handles open; clearing the pools first is what lets the
        // deletes below succeed while the app is still running.
        SqliteConnection.ClearAllPools();

        // Each file is deleted only if present, so a reset on a device that never created the
        // database does nothing and does not throw. The sidecars are removed too, so an old
        // journal is not applied to a newly created database.
        if (File.Exists(DbPath))
            File.Delete(DbPath);

        if (File.Exists(walPath))
            File.Delete(walPath);

        if (File.Exists(shmPath))
            File.Delete(shmPath);

        // All work above is synchronous; the Task return only fits async callers.
        return Task.CompletedTask;
    }

    //--------------------------------------------
    // Factories
    //--------------------------------------------
    public async Task UpsertFactoriesAsync(
        IEnumerable<FactoryApiDto> remote)
    {
        // The whole batch shares one connection and one transaction, so either every row is
        // written or, on failure, none are; an empty sequence just commits an empty transaction.
        await using var conn = new SqliteConnection(
            $"Data Source={DbPath}");

        await conn.OpenAsync();

        await using var tx =
            await conn.BeginTransactionAsync();

        foreach (var p in remote)
        {
            var cmd = conn.CreateCommand();
            // BeginTransactionAsync returns the base DbTransaction type, so it is cast back to
            // SqliteTransaction to attach it to the command.
            cmd.Transaction = (SqliteTransaction)tx;
            // ON CONFLICT(id) relies on id being unique in factories. created_at_utc is left out
            // of the update list, so a row keeps the creation time from its first insert.
            cmd.CommandText = @"
INSERT INTO factories (
    id, company_id, code, name, description,
    created_at_utc, updated_at_utc, deleted_at_utc,
    sync_state, version
)
VALUES (
    @id, @company_id, @code, @name, @description,
    @created_at_utc, @updated_at_utc, @deleted_at_utc,
    @sync_state, @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    code = excluded.code,
    name = excluded.name,
    description = excluded.description,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;
";

            cmd.Parameters.AddWithValue("@id", p.Id);
            // Nullable values are mapped to DBNull.Value explicitly so that a null reaches SQLite
            // as SQL NULL.
            cmd.Parameters.AddWithValue("@company_id", (object?)p.CompanyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@code", (object?)p.Code ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@name", p.Name);
            cmd.Parameters.AddWithValue("@description", (object?)p.Description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@created_at_utc", p.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", p.UpdatedAtUtc.ToString("o"));
            // The cast to object? gives both branches one type, since a string and DBNull have no
            // common type for the conditional operator.
            cmd.Parameters.AddWithValue("@deleted_at_utc",
                (object?)(p.DeletedAtUtc.HasValue
                    ? p.DeletedAtUtc.Value.ToString("o")
                    : DBNull.Value));
            cmd.Parameters.AddWithValue("@sync_state", p.SyncState);
            cmd.Parameters.AddWithValue("@version", p.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Returns only live factories of the active company, ordered by name, with Code null where the
    /// column is NULL.
    /// </summary>
    public async Task<List<(string Id, string? Code, string Name)>>
        GetFactoriesAsync()
    {
        var result = new List<(string Id, string? Code, string Name)>();

        var companyId = await GetActiveCompanyIdAsync();

        // With no active company the method returns an empty list without opening the database.
        if (string.IsNullOrWhiteSpace(companyId))
            return result;

        await using var conn = new SqliteConnection(
            $"Data Source={DbPath}");

        await conn.OpenAsync();

        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                SELECT id, code, name
                FROM factories
                WHERE deleted_at_utc IS NULL
                  AND company_id = $company_id
                ORDER BY name;";
        // The $ prefix used here and the @ prefix used elsewhere both bind named parameters in
        // Microsoft.Data.Sqlite.
        cmd.Parameters.AddWithValue("$company_id", companyId);

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            result.Add((
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetString(2)));
        }

        return result;
    }

    /// <summary>
    /// Single-row upsert with the same keep-created_at rule as factories. It needs no explicit
    /// transaction because the one statement is atomic on its own.
    /// </summary>
    public async Task UpsertCompanyAsync(CompanyApiDto company)
    {
        if (company == null)
            throw new ArgumentNullException(nameof(company));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        var cmd = conn.CreateCommand();

        cmd.CommandText = @"
INSERT INTO companies (
    id,
    name,
    code,
    created_at_utc,
    updated_at_utc,
    deleted_at_utc,
    sync_state,
    version
)
VALUES (
    @id,
    @name,
    @code,
    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,
    @sync_state,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    name = excluded.name,
    code = excluded.code,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;
";

        cmd.Parameters.AddWithValue("@id", company.Id);
        cmd.Parameters.AddWithValue("@name", company.Name);
        cmd.Parameters.AddWithValue("@code", company.Code ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@created_at_utc", company.CreatedAtUtc.ToString("o"));
        cmd.Parameters.AddWithValue("@updated_at_utc", company.UpdatedAtUtc.ToString("o"));
        cmd.Parameters.AddWithValue(
            "@deleted_at_utc",
            (object?)
                (company.DeletedAtUtc.HasValue
                    ? company.DeletedAtUtc.Value.ToString("o")
                    : DBNull.Value));
        cmd.Parameters.AddWithValue("@sync_state", company.SyncState);
        cmd.Parameters.AddWithValue("@version", company.Version);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null in four cases: no active company, no matching row, a soft-deleted row, or a
    /// NULL name.
    /// </summary>
    public async Task<string?> GetActiveCompanyNameAsync()
    {
        var companyId = await GetActiveCompanyIdAsync();

        if (string.IsNullOrWhiteSpace(companyId))
            return null;

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        var cmd = conn.CreateCommand();

        cmd.CommandText = @"
SELECT name
FROM companies
WHERE id = @company_id
  AND deleted_at_utc IS NULL
LIMIT 1;
";

        cmd.Parameters.AddWithValue("@company_id", companyId);

        var value = await cmd.ExecuteScalarAsync();

        return value == null || value == DBNull.Value
            ? null
            : value.ToString();
    }

    /// <summary>
    /// Builds the menu for the user in the session table. Joining uam to session on both user_id
    /// and company_id restricts rights to that user within that company. Modules are listed only
    /// when they are enabled, not deleted, and viewable, sorted by sort_order and then by name.
    /// </summary>
    public async Task<List<AppMenuModuleRow>> GetAppMenuModulesAsync()
    {
        var result = new List<AppMenuModuleRow>();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                                SELECT
                                    am.code,
                                    am.name,
                                    am.description,
                                    am.sort_order,
                                    uam.can_view,
                                    uam.can_admin
                                FROM user_app_modules uam
                                INNER JOIN app_modules am
                                    ON am.id = uam.app_module_id
                                   AND am.company_id = uam.company_id
                                INNER JOIN session s
                                    ON s.user_id = uam.user_id
                                   AND s.company_id = uam.company_id
                                WHERE s.deleted_at_utc IS NULL
                                  AND uam.deleted_at_utc IS NULL
                                  AND am.deleted_at_utc IS NULL
                                  AND am.is_enabled = 1
                                  AND uam.can_view = 1
                                ORDER BY am.sort_order ASC, am.name ASC;";

        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // DBNull.Value.ToString() returns an empty string, so a NULL description or name comes
            // back as "" rather than null; the ?? fallback only applies when the indexer itself
            // yields null.
            result.Add(new AppMenuModuleRow
            {
                Code = reader["code"]?.ToString() ?? "",
                Name = reader["name"]?.ToString() ?? "",
                Description = reader["description"]?.ToString(),
                SortOrder = reader["sort_order"] == DBNull.Value ? 0 : Convert.ToInt32(reader["sort_order"]),
                CanView = reader["can_view"] != DBNull.Value && Convert.ToInt32(reader["can_view"]) == 1,
                CanAdmin = reader["can_admin"] != DBNull.Value && Convert.ToInt32(reader["can_admin"]) == 1
            });
        }

        return result;
    }

    /// <summary>
    /// Same batch-upsert pattern as factories. The bool IsEnabled is stored as 1 or 0 because
    /// SQLite has no boolean type, which is what the is_enabled = 1 filters in the read queries
    /// compare against.
    /// </summary>
    public async Task UpsertAppModulesAsync(
        IEnumerable<AppModuleApiDto> remote)
    {
        await using var conn = new SqliteConnection(
            $"Data Source={DbPath}");

        await conn.OpenAsync().ConfigureAwait(false);

        await using var tx =
            await conn.BeginTransactionAsync()
                      .ConfigureAwait(false);

        foreach (var p in remote)
        {
            // The command is created and disposed once per row; only the transaction and
            // connection span the loop.
            await using var cmd = conn.CreateCommand();

            cmd.Transaction = (SqliteTransaction)tx;

            cmd.CommandText = @"
INSERT INTO app_modules
(
    id,
    company_id,
    code,
    name,
    description,
    sort_order,
    is_enabled,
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
    @code,
    @name,
    @description,
    @sort_order,
    @is_enabled,
    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,
    @sync_state,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    code = excluded.code,
    name = excluded.name,
    description = excluded.description,
    sort_order = excluded.sort_order,
    is_enabled = excluded.is_enabled,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;";

            cmd.Parameters.AddWithValue("@id", p.Id);
            cmd.Parameters.AddWithValue("@company_id", p.CompanyId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@code", p.Code);
            cmd.Parameters.AddWithValue("@name", p.Name);
            cmd.Parameters.AddWithValue("@description", p.Description ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sort_order", p.SortOrder);
            cmd.Parameters.AddWithValue("@is_enabled", p.IsEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@created_at_utc", p.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", p.UpdatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@deleted_at_utc",
                (object?)(p.DeletedAtUtc.HasValue
                    ? p.DeletedAtUtc.Value.ToString("o")
                    : DBNull.Value));
            cmd.Parameters.AddWithValue("@sync_state", p.SyncState);
            cmd.Parameters.AddWithValue("@version", p.Version);

            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Writes user-to-module rights in one transaction, storing can_view and can_admin as 1 or 0.
    /// Each row is logged before it executes, so the log shows the last row attempted if a
    /// statement fails.
    /// </summary>
    public async Task UpsertUserAppModulesAsync(
        IEnumerable<UserAppModuleApiDto> remote)
    {
        await using var conn = new SqliteConnection(
            $"Data Source={DbPath}");

        await conn.OpenAsync().ConfigureAwait(false);

        await using var tx =
            await conn.BeginTransactionAsync()
                      .ConfigureAwait(false);

        foreach (var p in remote)
        {
            await using var cmd = conn.CreateCommand();

            cmd.Transaction = (SqliteTransaction)tx;

            cmd.CommandText = @"
INSERT INTO user_app_modules
(
    id,
    company_id,
    user_id,
    app_module_id,
    can_view,
    can_admin,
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
    @user_id,
    @app_module_id,
    @can_view,
    @can_admin,
    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,
    @sync_state,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    user_id = excluded.user_id,
    app_module_id = excluded.app_module_id,
    can_view = excluded.can_view,
    can_admin = excluded.can_admin,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;";

            cmd.Parameters.AddWithValue("@id", p.Id);
            cmd.Parameters.AddWithValue("@company_id", p.CompanyId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@user_id", p.UserId);
            cmd.Parameters.AddWithValue("@app_module_id", p.AppModuleId);
            cmd.Parameters.AddWithValue("@can_view", p.CanView ? 1 : 0);
            cmd.Parameters.AddWithValue("@can_admin", p.CanAdmin ? 1 : 0);
            cmd.Parameters.AddWithValue("@created_at_utc", p.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", p.UpdatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@deleted_at_utc",
                (object?)(p.DeletedAtUtc.HasValue
                    ? p.DeletedAtUtc.Value.ToString("o")
                    : DBNull.Value));
            cmd.Parameters.AddWithValue("@sync_state", p.SyncState);
            cmd.Parameters.AddWithValue("@version", p.Version);

            // The log call is awaited while the transaction is still open, so its duration adds to
            // the time the write lock is held.
            await App.Log.InfoAsync(
                $"UpsertUserAppModules: id={p.Id}, " +
                $"company_id={p.CompanyId}, " +
                $"user_id={p.UserId}, " +
                $"app_module_id={p.AppModuleId}.");

            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Lists every enabled, non-deleted module of the session's company with a per-user has_access
    /// flag, including modules the user has no rights row for. For example, a module with a live
    /// uam row where can_view = 1 gives 1, one with no uam row gives 0, and one whose uam row is
    /// soft-deleted also gives 0.
    /// </summary>
    public async Task<List<UserAppModuleAccessRow>> ReadUserAppModuleAccessRowsAsync(
        string userId)
    {
        var result = new List<UserAppModuleAccessRow>();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // The uam conditions sit in the LEFT JOIN's ON clause rather than WHERE; moving them to
        // WHERE would drop modules that have no matching rights row instead of reporting them with
        // has_access 0.
        cmd.CommandText = @"
                SELECT
                    am.id AS app_module_id,
                    am.code,
                    am.name,
                    am.description,
                    am.sort_order,
                    COALESCE(uam.can_view, 0) AS has_access
                FROM app_modules am
                INNER JOIN session s
                    ON s.company_id = am.company_id
                   AND s.deleted_at_utc IS NULL
                LEFT JOIN user_app_modules uam
                    ON uam.app_module_id = am.id
                   AND uam.company_id = am.company_id
                   AND uam.user_id = @user_id
                   AND uam.deleted_at_utc IS NULL
                WHERE am.deleted_at_utc IS NULL
                  AND am.is_enabled = 1
                ORDER BY am.sort_order ASC, am.name ASC;";

        cmd.Parameters.AddWithValue("@user_id", userId);

        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            result.Add(new UserAppModuleAccessRow
            {
                AppModuleId = reader["app_module_id"]?.ToString() ?? "",
                ModuleCode = reader["code"]?.ToString() ?? "",
                ModuleName = reader["name"]?.ToString() ?? "",
                Description = reader["description"]?.ToString(),
                SortOrder = reader["sort_order"] == DBNull.Value ? 0 : Convert.ToInt32(reader["sort_order"]),
                HasAccess = reader["has_access"] != DBNull.Value && Convert.ToInt32(reader["has_access"]) == 1
            });
        }

        return result;
    }
}
