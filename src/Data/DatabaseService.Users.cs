/*
 * Copies sync records from the server into the local SQLite database, and reads and edits the
 * users of the active company and their factory links. Every method opens its own connection from
 * DbPath, so calls share no connection or transaction and may run in any order. The upserts take
 * rows keyed by id, write them all inside one transaction and keep the server's sync_state and
 * version. SaveUserFactoryLocalAsync makes local edits with sync_state 0 and a raised version.
 * Reads that depend on a company first ask GetActiveCompanyIdAsync and return an empty list, null
 * or false when it gives nothing.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using Fennorio.Services;
using static Fennorio.Services.ApiClient;
using System.Text.Json;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Writes every remote ticket_seen row by id: a new id is inserted and a known id is
    /// overwritten with the remote values, so running the same batch twice leaves the table as it
    /// was after one run.
    /// </summary>
    public async Task UpsertTicketSeenAsync(IEnumerable<TicketSeenApiDto> remote)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        // One transaction covers the whole batch; if any row throws, CommitAsync below is not
        // reached and none of the batch is committed.
        var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        foreach (var t in remote)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The update branch leaves out created_at_utc, so a row keeps the creation time it was
            // first stored with while the other fields follow the server.
            cmd.CommandText = @"
INSERT INTO ticket_seen (
    id, company_id, ticket_id, user_id,
    seen_at_utc,
    created_at_utc, updated_at_utc, deleted_at_utc,
    sync_state, version
)
VALUES (
    @id, @company_id, @ticket_id, @user_id,
    @seen_at_utc,
    @created_at_utc, @updated_at_utc, @deleted_at_utc,
    @sync_state, @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    ticket_id = excluded.ticket_id,
    user_id = excluded.user_id,
    seen_at_utc = excluded.seen_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;
";

            cmd.Parameters.AddWithValue("@id", t.Id);
            // A null company id is stored as SQL NULL through DBNull.Value, since AddWithValue
            // does not take a plain null as a value.
            cmd.Parameters.AddWithValue("@company_id", (object?)t.CompanyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ticket_id", t.TicketId);
            cmd.Parameters.AddWithValue("@user_id", t.UserId);
            // Times are stored as round-trip "o" text, the form the ORDER BY updated_at_utc reads
            // below compare as strings.
            cmd.Parameters.AddWithValue("@seen_at_utc", t.SeenAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@created_at_utc", t.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", t.UpdatedAtUtc.ToString("o"));
            // A null DeletedAtUtc means the row is live; a value marks it soft-deleted, and the
            // reads below drop it with deleted_at_utc IS NULL.
            cmd.Parameters.AddWithValue("@deleted_at_utc",
                t.DeletedAtUtc.HasValue ? t.DeletedAtUtc.Value.ToString("o") : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sync_state", t.SyncState);
            cmd.Parameters.AddWithValue("@version", t.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        // Commits only after the loop; an empty input still opens and commits an empty
        // transaction.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Same upsert pattern as ticket_seen for ticket_teams rows, which carry no company id;
    /// created_at_utc again survives an update.
    /// </summary>
    public async Task UpsertTicketTeamsAsync(IEnumerable<TicketTeamApiDto> remote)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        foreach (var t in remote)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
                    INSERT INTO ticket_teams (
                        id, ticket_id, team_id,
                        created_at_utc, updated_at_utc, deleted_at_utc,
                        sync_state, version
                    )
                    VALUES (
                        @id, @ticket_id, @team_id,
                        @created_at_utc, @updated_at_utc, @deleted_at_utc,
                        @sync_state, @version
                    )
                    ON CONFLICT(id) DO UPDATE SET
                        ticket_id = excluded.ticket_id,
                        team_id = excluded.team_id,
                        updated_at_utc = excluded.updated_at_utc,
                        deleted_at_utc = excluded.deleted_at_utc,
                        sync_state = excluded.sync_state,
                        version = excluded.version;
                    ";

            cmd.Parameters.AddWithValue("@id", t.Id);
            cmd.Parameters.AddWithValue("@ticket_id", t.TicketId);
            cmd.Parameters.AddWithValue("@team_id", t.TeamId);
            cmd.Parameters.AddWithValue("@created_at_utc", t.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", t.UpdatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue(
                "@deleted_at_utc",
                t.DeletedAtUtc.HasValue ? t.DeletedAtUtc.Value.ToString("o") : (object)DBNull.Value
            );
            cmd.Parameters.AddWithValue("@sync_state", t.SyncState);
            cmd.Parameters.AddWithValue("@version", t.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    // =========================================================
    // USER_FACTORIES
    // =========================================================
    public async Task UpsertUserFactoriesAsync(IEnumerable<UserFactoryApiDto> remote)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // Same upsert pattern for user_factories; an incoming row with a deleted_at_utc value
        // soft-deletes the link, and GetActiveFactoryIdForUserAsync then stops returning it.
        foreach (var uf in remote)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO user_factories (
    id, company_id, user_id, factory_id,
    created_at_utc, updated_at_utc, deleted_at_utc,
    sync_state, version
)
VALUES (
    @id, @company_id, @user_id, @factory_id,
    @created_at_utc, @updated_at_utc, @deleted_at_utc,
    @sync_state, @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    user_id = excluded.user_id,
    factory_id = excluded.factory_id,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;
";

            cmd.Parameters.AddWithValue("@id", uf.Id);
            cmd.Parameters.AddWithValue("@company_id", (object?)uf.CompanyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@user_id", uf.UserId);
            cmd.Parameters.AddWithValue("@factory_id", uf.FactoryId);
            cmd.Parameters.AddWithValue("@created_at_utc", uf.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", uf.UpdatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@deleted_at_utc",
                uf.DeletedAtUtc.HasValue ? uf.DeletedAtUtc.Value.ToString("o") : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sync_state", uf.SyncState);
            cmd.Parameters.AddWithValue("@version", uf.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Returns the factory of the user's newest live user_factories row, or null when the user has
    /// none.
    /// </summary>
    public async Task<string?> GetActiveFactoryIdForUserAsync(string userId)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = conn.CreateCommand();
        // After syncing, one user can have several live rows; the one with the greatest
        // updated_at_utc text wins, which matches time order while all values are round-trip
        // strings of the same form.
        cmd.CommandText = @"
SELECT factory_id
FROM user_factories
WHERE user_id = @user_id
  AND deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
        cmd.Parameters.AddWithValue("@user_id", userId);

        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);

        // ExecuteScalarAsync gives null when no row matches and DBNull when the row's factory_id
        // is NULL; both become null here.
        if (result is null || result == DBNull.Value)
            return null;

        return result.ToString();
    }

    /// <summary>
    /// Sets the user's live factory link locally. A blank factoryId soft-deletes the current link;
    /// otherwise the current link is repointed, or a new one is inserted. Each write sets
    /// sync_state to 0 and raises version.
    /// </summary>
    public async Task SaveUserFactoryLocalAsync(string userId, string? factoryId)
    {
        // One timestamp is taken up front, so every time written by this call is identical, e.g.
        // created_at_utc equals updated_at_utc on an insert.
        var nowUtc = DateTime.UtcNow.ToString("o");
        var companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);

        // Throws before any connection is opened rather than write a row without a company.
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("Няма активна company_id в session.");

        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        using var tx = await conn.BeginTransactionAsync().ConfigureAwait(false);

        // намираме текущия активен ред за потребителя
        string? existingId = null;

        // The lookup runs inside the transaction, so the choice between update and insert rests on
        // the same view the writes use; it picks the same newest live row as
        // GetActiveFactoryIdForUserAsync.
        using (var findCmd = conn.CreateCommand())
        {
            findCmd.Transaction = (SqliteTransaction)tx;
            findCmd.CommandText = @"
SELECT id
FROM user_factories
WHERE user_id = @user_id
  AND deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            findCmd.Parameters.AddWithValue("@user_id", userId);

            var scalar = await findCmd.ExecuteScalarAsync().ConfigureAwait(false);
            existingId = scalar?.ToString();
        }

        // ако е "Без фабрика / Отвори за всички"
        if (string.IsNullOrWhiteSpace(factoryId))
        {
            // With no live row there is nothing to clear, and only the empty transaction is
            // committed.
            if (!string.IsNullOrWhiteSpace(existingId))
            {
                using var deleteCmd = conn.CreateCommand();
                deleteCmd.Transaction = (SqliteTransaction)tx;
                // Soft delete: the row stays, with deleted_at_utc set, version raised by one and
                // sync_state 0; company_id is also reset to the active company.
                deleteCmd.CommandText = @"
UPDATE user_factories
SET company_id = @company_id,
    deleted_at_utc = @now,
    updated_at_utc = @now,
    sync_state = 0,
    version = version + 1
WHERE id = @id;";
                deleteCmd.Parameters.AddWithValue("@company_id", companyId);
                deleteCmd.Parameters.AddWithValue("@now", nowUtc);
                deleteCmd.Parameters.AddWithValue("@id", existingId);

                await deleteCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Returns here so the update or insert below cannot run for a blank factoryId.
            await tx.CommitAsync().ConfigureAwait(false);
            return;
        }

        // update если има активен ред
        if (!string.IsNullOrWhiteSpace(existingId))
        {
            // Repoints the live row instead of adding a second one. Example: a row at version 3
            // with factory A, called with factory B, keeps its id and now holds factory B, version
            // 4 and sync_state 0.
            using var updateCmd = conn.CreateCommand();
            updateCmd.Transaction = (SqliteTransaction)tx;
            updateCmd.CommandText = @"
UPDATE user_factories
SET company_id = @company_id,
    factory_id = @factory_id,
    updated_at_utc = @now,
    deleted_at_utc = NULL,
    sync_state = 0,
    version = version + 1
WHERE id = @id;";
            updateCmd.Parameters.AddWithValue("@company_id", companyId);
            updateCmd.Parameters.AddWithValue("@factory_id", factoryId);
            updateCmd.Parameters.AddWithValue("@now", nowUtc);
            updateCmd.Parameters.AddWithValue("@id", existingId);

            await updateCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        else
        {
            // With no live row, a new link is inserted with a fresh GUID id, both times set to
            // now, version 1 and sync_state 0.
            using var insertCmd = conn.CreateCommand();
            insertCmd.Transaction = (SqliteTransaction)tx;
            insertCmd.CommandText = @"
INSERT INTO user_factories
(
    id,
    company_id,
    user_id,
    factory_id,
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
    @factory_id,
    @now,
    @now,
    NULL,
    0,
    1
);";
                insertCmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                insertCmd.Parameters.AddWithValue("@company_id", companyId);
                insertCmd.Parameters.AddWithValue("@user_id", userId);
                insertCmd.Parameters.AddWithValue("@factory_id", factoryId);
                insertCmd.Parameters.AddWithValue("@now", nowUtc);

                await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // Commits either the update or the insert; an exception before this point leaves nothing
        // committed.
        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Lists users of the active company sorted by username; includeDeleted drops the
    /// deleted_at_utc filter so soft-deleted users appear too. Returns an empty list when no
    /// company is active.
    /// </summary>
    public async Task<List<UserPickerItem>> GetUsersForPickerAsync(bool includeDeleted = false)
    {
        var result = new List<UserPickerItem>();
        var companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(companyId))
            return result;

        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = conn.CreateCommand();

        cmd.CommandText = includeDeleted
            ? @"
                            SELECT id, username, display_name
                            FROM users
                            WHERE company_id = @company_id
                            ORDER BY username;"
            : @"
                            SELECT id, username, display_name
                            FROM users
                            WHERE deleted_at_utc IS NULL
                              AND company_id = @company_id
                            ORDER BY username;";

        cmd.Parameters.AddWithValue("@company_id", companyId);

        using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);

        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // reader[...] yields DBNull for a NULL column, and DBNull.ToString() gives "", so NULL
            // columns come back as empty strings, not null.
            result.Add(new UserPickerItem
            {
                Id = reader["id"]?.ToString() ?? "",
                Username = reader["username"]?.ToString(),
                DisplayName = reader["display_name"]?.ToString()
            });
        }

        return result;
    }

    /// <summary>
    /// Returns the phone of a live user of the active company; null when no company is active, the
    /// user is missing or deleted, or phone is NULL.
    /// </summary>
    public async Task<string?> GetUserPhoneByIdAsync(string userId)
    {
        var companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(companyId))
            return null;

        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                    SELECT phone
                    FROM users
                    WHERE id = @id
                      AND company_id = @company_id
                      AND deleted_at_utc IS NULL
                    LIMIT 1;";
        cmd.Parameters.AddWithValue("@id", userId);
        cmd.Parameters.AddWithValue("@company_id", companyId);

        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);

        if (result is null || result == DBNull.Value)
            return null;

        return result.ToString();
    }

    /// <summary>
    /// Builds the user list in two queries on one connection: users with their factory first, then
    /// app access, merged by user id into AppsDisplay.
    /// </summary>
    public async Task<List<UserListItem>> ReadUsersAsync()
    {
        var result = new List<UserListItem>();
        var companyId = await GetActiveCompanyIdAsync();
        if (string.IsNullOrWhiteSpace(companyId))
            return result;

        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        using (var cmd = conn.CreateCommand())
        {
            // The LEFT JOINs keep users without a live factory link, giving NULL factory columns.
            // Each live user_factories row of a user yields its own result row. A deleted factory
            // leaves factory_id set and factory_name NULL.
            cmd.CommandText = @"
SELECT 
    u.id, 
    u.username, 
    u.display_name, 
    u.role, 
    u.password_hash,
    u.email,
    u.phone,
    u.first_name,
    u.last_name,
    u.address,
    uf.factory_id,
    f.name AS factory_name
FROM users u
LEFT JOIN user_factories uf
    ON uf.user_id = u.id
   AND uf.deleted_at_utc IS NULL
LEFT JOIN factories f
    ON f.id = uf.factory_id
   AND f.deleted_at_utc IS NULL
WHERE u.deleted_at_utc IS NULL
  AND u.company_id = @company_id
ORDER BY u.username;";
            cmd.Parameters.AddWithValue("@company_id", companyId);

            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Only whether a hash exists is kept, not the hash text; a NULL hash reads as "",
                // so HasPassword is false for NULL as well as for blank.
                var passwordHash = reader["password_hash"]?.ToString();
                result.Add(new UserListItem
                {
                    Id = reader["id"]?.ToString() ?? "",
                    Username = reader["username"]?.ToString() ?? "",
                    DisplayName = reader["display_name"]?.ToString() ?? "",
                    Role = reader["role"]?.ToString() ?? "",
                    FactoryId = reader["factory_id"]?.ToString(),
                    FactoryName = reader["factory_name"]?.ToString(),
                    Email = reader["email"]?.ToString(),
                    Phone = reader["phone"]?.ToString(),
                    FirstName = reader["first_name"]?.ToString(),
                    LastName = reader["last_name"]?.ToString(),
                    Address = reader["address"]?.ToString(),
                    HasPassword = !string.IsNullOrWhiteSpace(passwordHash)
                });
            }
        }
    

        // 🔹 Достъп до приложения - само приложенията, до които потребителят има достъп
        var userApps = new Dictionary<string, List<string>>();

        // The first reader is disposed at the end of the block above, which frees the connection
        // for this second command.
        using (var cmd = conn.CreateCommand())
        {
            // Only enabled, live modules the user can view are counted; ordering by user,
            // sort_order and then code fixes the order in which labels are joined.
            cmd.CommandText = @"
SELECT
    uam.user_id,
    am.code
FROM user_app_modules uam
INNER JOIN app_modules am
    ON am.id = uam.app_module_id
   AND am.company_id = @company_id
   AND am.deleted_at_utc IS NULL
   AND am.is_enabled = 1
WHERE uam.company_id = @company_id
  AND uam.deleted_at_utc IS NULL
  AND uam.can_view = 1
ORDER BY uam.user_id, am.sort_order, am.code;";
            cmd.Parameters.AddWithValue("@company_id", companyId);

            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))

            {
                var userId = reader["user_id"]?.ToString();
                var code = reader["code"]?.ToString();

                if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(code))
                    continue;

                // Only three module codes have a short label, matched case-insensitively; any
                // other code is skipped and adds nothing to AppsDisplay.
                var shortLabel = code.ToLowerInvariant() switch
                {
                    "emergencies" => "Em.",
                    "transport" => "Tr.",
                    "administration" => "Adm.",
                    _ => null,
                };
                

                if (shortLabel is null)
                    continue;

                // Creates the user's list on the first labelled module, then appends to it.
                if (!userApps.TryGetValue(userId, out var apps))
                {
                    apps = new List<string>();
                    userApps[userId] = apps;
                }

                apps.Add(shortLabel);
            }
        }

        // Example: a user with "transport" at sort_order 2 and "Emergencies" at sort_order 1 gets
        // "Em. / Tr."; users with no labelled module are not assigned here.
        foreach (var user in result)
        {
            if (userApps.TryGetValue(user.Id, out var apps))
            {
                user.AppsDisplay = string.Join(" / ", apps);
            }
        }

        return result;
    }

    /// <summary>
    /// True only when the user exists in the active company and has deleted_at_utc set; a blank id,
    /// no active company or an unknown user all give false.
    /// </summary>
    public async Task<bool> IsUserDeletedAsync(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return false;
        var companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(companyId))
            return false;

        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
        SELECT deleted_at_utc
        FROM users
        WHERE id = @id
          AND company_id = @company_id
        LIMIT 1;
    ";
        cmd.Parameters.AddWithValue("@id", userId);
        cmd.Parameters.AddWithValue("@company_id", companyId);

        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);

        // No row gives null and a live user gives DBNull, so both return false; any stored
        // deletion time returns true.
        return result != null && result != DBNull.Value;
    }

}
