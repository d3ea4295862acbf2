/*
 * Writes remote user records into the local SQLite database and reads a factory, plant, line and
 * module hierarchy for pickers. Each method opens its own connection from DbPath, so the methods
 * share no connection state. UpsertUsersAsync applies a whole batch in one transaction. The three
 * Get methods each return the non-deleted children of one parent id, sorted by name. A caller can
 * pass a chosen factory's Id to GetPlantsByFactoryAsync, then a plant's Id to
 * GetLinesByPlantAsync, then a line's Id to GetModulesByLineAsync.
 */
using Microsoft.Data.Sqlite;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Applies every user inside one transaction. If any command throws, the transaction is
    /// disposed without CommitAsync, so none of the batch is kept. An empty sequence commits an
    /// empty transaction.
    /// </summary>
    public async Task UpsertUsersAsync(IEnumerable<UserApiDto> remote)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();
        using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        foreach (var u in remote)
        {
            // A fresh command per user stops one row's parameters from leaking into the next.
            using var cmd = conn.CreateCommand();
            // While a transaction is pending, Microsoft.Data.Sqlite requires each command on the
            // connection to carry it.
            cmd.Transaction = tx;
            // password_hash never comes from the DTO. For a new id the subquery finds no row and
            // yields NULL. On conflict the column is absent from the SET list, so a locally stored
            // hash is kept. created_at_utc is likewise written only on first insert.
            cmd.CommandText = @"
INSERT INTO users
(
    id, company_id, username, display_name, role, password_hash,
    email, phone, first_name, last_name, address,
    created_at_utc, updated_at_utc, deleted_at_utc,
    sync_state, version
)
VALUES
(
    @id, @company_id, @username, @display_name, @role,
    COALESCE((SELECT password_hash FROM users WHERE id = @id), NULL),
    @email, @phone, @first_name, @last_name, @address,
    @created_at_utc, @updated_at_utc, @deleted_at_utc,
    @sync_state, @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    username = excluded.username,
    display_name = excluded.display_name,
    role = excluded.role,
    email = excluded.email,
    phone = excluded.phone,
    first_name = excluded.first_name,
    last_name = excluded.last_name,
    address = excluded.address,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;
";
            cmd.Parameters.AddWithValue("@id", u.Id);
            // Null optional values become DBNull.Value. The object cast lets ?? combine a string
            // with DBNull.
            cmd.Parameters.AddWithValue("@company_id", u.CompanyId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@username", u.Username);
            cmd.Parameters.AddWithValue("@display_name", u.DisplayName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@role", u.Role ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@email", u.Email ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@phone", u.Phone ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@first_name", u.FirstName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@last_name", u.LastName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@address", u.Address ?? (object)DBNull.Value);
            // The "o" format stores round-trip ISO 8601 text with full fractional seconds and the
            // offset or kind marker.
            cmd.Parameters.AddWithValue("@created_at_utc", u.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", u.UpdatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@deleted_at_utc", u.DeletedAtUtc?.ToString("o") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sync_state", u.SyncState);
            cmd.Parameters.AddWithValue("@version", u.Version);
            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Returns the factory's plants that are not soft-deleted. A null, empty or whitespace id
    /// returns an empty array without opening the database.
    /// </summary>
    public async Task<Fennorio.Models.SimplePickItem[]> GetPlantsByFactoryAsync(string factoryId)
    {
        if (string.IsNullOrWhiteSpace(factoryId))
            return Array.Empty<Fennorio.Models.SimplePickItem>();

        var list = new List<Fennorio.Models.SimplePickItem>();
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT p.id, p.code, p.name
FROM plants p
WHERE p.deleted_at_utc IS NULL
  AND p.factory_id = $factory_id
ORDER BY p.name;";
        cmd.Parameters.AddWithValue("$factory_id", factoryId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(new Fennorio.Models.SimplePickItem { Id = reader.GetString(0), Code = reader.IsDBNull(1) ? null : reader.GetString(1), Name = reader.GetString(2) });

        return list.ToArray();
    }

    /// <summary>
    /// Follows the same pattern as GetPlantsByFactoryAsync one level down, filtering lines by
    /// plant_id.
    /// </summary>
    public async Task<Fennorio.Models.SimplePickItem[]> GetLinesByPlantAsync(string plantId)
    {
        if (string.IsNullOrWhiteSpace(plantId))
            return Array.Empty<Fennorio.Models.SimplePickItem>();

        var list = new List<Fennorio.Models.SimplePickItem>();
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT l.id, l.code, l.name
FROM lines l
WHERE l.deleted_at_utc IS NULL
  AND l.plant_id = $plant_id
ORDER BY l.name;";
        cmd.Parameters.AddWithValue("$plant_id", plantId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(new Fennorio.Models.SimplePickItem { Id = reader.GetString(0), Code = reader.IsDBNull(1) ? null : reader.GetString(1), Name = reader.GetString(2) });

        return list.ToArray();
    }

    /// <summary>
    /// Follows the same pattern for the last level, filtering modules by line_id.
    /// </summary>
    public async Task<Fennorio.Models.SimplePickItem[]> GetModulesByLineAsync(string lineId)
    {
        if (string.IsNullOrWhiteSpace(lineId))
            return Array.Empty<Fennorio.Models.SimplePickItem>();

        var list = new List<Fennorio.Models.SimplePickItem>();
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT m.id, m.code, m.name
FROM modules m
WHERE m.deleted_at_utc IS NULL
  AND m.line_id = $line_id
ORDER BY m.name;";
        cmd.Parameters.AddWithValue("$line_id", lineId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(new Fennorio.Models.SimplePickItem { Id = reader.GetString(0), Code = reader.IsDBNull(1) ? null : reader.GetString(1), Name = reader.GetString(2) });

        return list.ToArray();
    }
}
