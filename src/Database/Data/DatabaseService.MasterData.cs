/*
 * Reads master-data lists for the active company and writes server rows into the same tables.
 * Every list query goes through ReadCompanyRowsAsync. It binds $company_id, adds any extra
 * parameters and hands each row to a callback that reads columns by position. Every upsert goes
 * through UpsertServerRowsAsync. It turns each DTO into a column-to-value dictionary and builds
 * one INSERT … ON CONFLICT(id) statement per row, all in one transaction. The list methods return
 * an empty list when no active company is set.
 */
using Microsoft.Data.Sqlite;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Data;

public partial class DatabaseService
{
    //--------------------------------------------
    // Master data lists (active company, not deleted)
    //--------------------------------------------
    public async Task<List<(string Id, string? Code, string Name, string? Description)>> GetFactoriesWithDescriptionAsync()
    {
        // The lambda reads by position, so ordinals 0–3 must keep matching id, code, name and
        // description in the SELECT.
        var result = new List<(string, string?, string, string?)>();

        await ReadCompanyRowsAsync(@"
SELECT id, code, name, description
FROM factories
WHERE deleted_at_utc IS NULL
  AND company_id = $company_id
ORDER BY name;",
            r => result.Add((r.GetString(0), NullableText(r, 1), r.GetString(2), NullableText(r, 3))));

        return result;
    }

    public async Task<List<(string Id, string? PlantId, string? Code, string Name, string? PlantName, string? Description)>> GetLinesAsync()
    {
        var result = new List<(string, string?, string?, string, string?, string?)>();

        // The LEFT JOIN keeps lines that have no plant or a missing plant; for those, PlantName is
        // null.
        await ReadCompanyRowsAsync(@"
SELECT l.id, l.plant_id, l.code, l.name, p.name AS plant_name, l.description
FROM lines l
LEFT JOIN plants p ON p.id = l.plant_id
WHERE l.deleted_at_utc IS NULL
  AND l.company_id = $company_id
ORDER BY l.name;",
            r => result.Add((r.GetString(0), NullableText(r, 1), NullableText(r, 2), r.GetString(3), NullableText(r, 4), NullableText(r, 5))));

        return result;
    }

    public async Task<List<(string Id, string? LineId, string? Code, string Name, string? LineName, string? Description)>> GetModulesAsync()
    {
        var result = new List<(string, string?, string?, string, string?, string?)>();

        // Same shape as GetLinesAsync: a module with no matching line still appears, and LineName
        // is null.
        await ReadCompanyRowsAsync(@"
SELECT m.id, m.line_id, m.code, m.name, l.name AS line_name, m.description
FROM modules m
LEFT JOIN lines l ON l.id = m.line_id
WHERE m.deleted_at_utc IS NULL
  AND m.company_id = $company_id
ORDER BY m.name;",
            r => result.Add((r.GetString(0), NullableText(r, 1), NullableText(r, 2), r.GetString(3), NullableText(r, 4), NullableText(r, 5))));

        return result;
    }

    public async Task<List<(string Id, string? FactoryId, string? Code, string Name, string? Description)>> GetTeamsAsync()
    {
        var result = new List<(string, string?, string?, string, string?)>();

        // Only factory_id is returned, not the factory name; no join is made.
        await ReadCompanyRowsAsync(@"
SELECT id, factory_id, code, name, description
FROM teams
WHERE deleted_at_utc IS NULL
  AND company_id = $company_id
ORDER BY name;",
            r => result.Add((r.GetString(0), NullableText(r, 1), NullableText(r, 2), r.GetString(3), NullableText(r, 4))));

        return result;
    }

    public async Task<List<(string Id, string UserId)>> GetTeamMembersByTeamIdAsync(string teamId)
    {
        var result = new List<(string, string)>();

        // A blank team id returns the empty list without opening the database.
        if (string.IsNullOrWhiteSpace(teamId))
            return result;

        // Members come back in the order they were added, by created_at_utc.
        await ReadCompanyRowsAsync(@"
SELECT id, user_id
FROM team_members
WHERE deleted_at_utc IS NULL
  AND company_id = $company_id
  AND team_id = $team_id
ORDER BY created_at_utc;",
            r => result.Add((r.GetString(0), r.GetString(1))),
            ("$team_id", teamId));

        return result;
    }

    public async Task<List<(string Id, string? Code, string Name, string? Description, int Severity)>> GetIssueTypesAsync()
    {
        var result = new List<(string, string?, string, string?, int)>();

        await ReadCompanyRowsAsync(@"
SELECT id, code, name, description, severity
FROM issue_types
WHERE deleted_at_utc IS NULL
  AND company_id = $company_id
ORDER BY name;",
            r => result.Add((r.GetString(0), NullableText(r, 1), r.GetString(2), NullableText(r, 3), r.GetInt32(4))));

        return result;
    }

    /// <summary>
    /// Maps SQL NULL to null; any other value is read with GetString.
    /// </summary>
    private static string? NullableText(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Shared read path for the list methods. An empty or whitespace company id returns before any
    /// connection opens, so readRow is never called. readRow runs once per row while the reader is
    /// open and must not keep the reader past that call.
    /// </summary>
    private async Task ReadCompanyRowsAsync(
        string sql,
        Action<SqliteDataReader> readRow,
        params (string Name, object Value)[] parameters)
    {
        var companyId = await GetActiveCompanyIdAsync();
        if (string.IsNullOrWhiteSpace(companyId))
            return;

        // Opens a new connection per call; nothing is shared between queries.
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Added for every query, so each SQL string passed in must use $company_id.
        cmd.Parameters.AddWithValue("$company_id", companyId);
        // Extra parameters are bound after $company_id. GetTeamMembersByTeamIdAsync adds $team_id
        // this way.
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            readRow(reader);
    }

    //--------------------------------------------
    // Master data pulls (server rows; company_id falls back to the active company)
    //--------------------------------------------
    public Task UpsertLinesAsync(IEnumerable<LineApiDto> lines)
        => UpsertServerRowsAsync(lines, "lines",
            (x, companyId) => new Dictionary<string, object?>
            {
                ["id"] = x.Id,
                ["company_id"] = x.CompanyId ?? companyId,
                ["plant_id"] = x.PlantId,
                ["code"] = x.Code,
                ["name"] = x.Name,
                ["description"] = x.Description,
                ["is_template"] = x.IsTemplate ? 1 : 0,
                ["status_id"] = x.StatusId,
                ["created_at_utc"] = x.CreatedAtUtc.ToString("o"),
                ["updated_at_utc"] = x.UpdatedAtUtc.ToString("o"),
                ["deleted_at_utc"] = x.DeletedAtUtc?.ToString("o"),
                ["sync_state"] = x.SyncState,
                ["version"] = x.Version
            });

    public Task UpsertModulesAsync(IEnumerable<ModuleApiDto> modules)
        => UpsertServerRowsAsync(modules, "modules",
            (x, companyId) => new Dictionary<string, object?>
            {
                ["id"] = x.Id,
                ["company_id"] = x.CompanyId ?? companyId,
                ["line_id"] = x.LineId,
                ["code"] = x.Code,
                ["name"] = x.Name,
                ["description"] = x.Description,
                ["is_template"] = x.IsTemplate ? 1 : 0,
                ["status_id"] = x.StatusId,
                ["created_at_utc"] = x.CreatedAtUtc.ToString("o"),
                ["updated_at_utc"] = x.UpdatedAtUtc.ToString("o"),
                ["deleted_at_utc"] = x.DeletedAtUtc?.ToString("o"),
                ["sync_state"] = x.SyncState,
                ["version"] = x.Version
            });

    public Task UpsertIssueTypesAsync(IEnumerable<IssueTypeApiDto> issueTypes)
        => UpsertServerRowsAsync(issueTypes, "issue_types",
            (x, companyId) => new Dictionary<string, object?>
            {
                ["id"] = x.Id,
                ["company_id"] = x.CompanyId ?? companyId,
                ["code"] = x.Code,
                ["name"] = x.Name,
                ["description"] = x.Description,
                ["severity"] = x.Severity,
                ["created_at_utc"] = x.CreatedAtUtc.ToString("o"),
                ["updated_at_utc"] = x.UpdatedAtUtc.ToString("o"),
                ["deleted_at_utc"] = x.DeletedAtUtc?.ToString("o"),
                ["sync_state"] = x.SyncState,
                ["version"] = x.Version
            });

    public Task UpsertStatusesAsync(IEnumerable<StatusApiDto> statuses)
        => UpsertServerRowsAsync(statuses, "statuses",
            (x, companyId) => new Dictionary<string, object?>
            {
                ["id"] = x.Id,
                ["company_id"] = companyId,
                ["entity_type"] = x.EntityType,
                ["scope"] = x.Scope,
                ["code"] = x.Code,
                ["name"] = x.Name,
                ["description"] = x.Description,
                ["is_active"] = x.IsActive ? 1 : 0,
                ["created_at_utc"] = x.CreatedAtUtc.ToString("o"),
                ["updated_at_utc"] = x.UpdatedAtUtc.ToString("o"),
                ["deleted_at_utc"] = x.DeletedAtUtc?.ToString("o"),
                ["sync_state"] = x.SyncState,
                ["version"] = x.Version
            });

    public Task UpsertTeamsAsync(IEnumerable<TeamApiDto> teams)
        => UpsertServerRowsAsync(teams, "teams",
            (x, companyId) => new Dictionary<string, object?>
            {
                ["id"] = x.Id,
                ["company_id"] = x.CompanyId ?? companyId,
                ["factory_id"] = x.FactoryId,
                ["code"] = x.Code,
                ["name"] = x.Name,
                ["description"] = x.Description,
                ["created_at_utc"] = x.CreatedAtUtc.ToString("o"),
                ["updated_at_utc"] = x.UpdatedAtUtc.ToString("o"),
                ["deleted_at_utc"] = x.DeletedAtUtc?.ToString("o"),
                ["sync_state"] = x.SyncState,
                ["version"] = x.Version
            });

    public Task UpsertTeamMembersAsync(IEnumerable<TeamMemberApiDto> teamMembers)
        => UpsertServerRowsAsync(teamMembers, "team_members",
            (x, companyId) => new Dictionary<string, object?>
            {
                ["id"] = x.Id,
                ["company_id"] = x.CompanyId ?? companyId,
                ["team_id"] = x.TeamId,
                ["user_id"] = x.UserId,
                ["created_at_utc"] = x.CreatedAtUtc.ToString("o"),
                ["updated_at_utc"] = x.UpdatedAtUtc.ToString("o"),
                ["deleted_at_utc"] = x.DeletedAtUtc?.ToString("o"),
                ["sync_state"] = x.SyncState,
                ["version"] = x.Version
            });

    /// <summary>Inserts or updates each row by id; every column but id and created_at_utc is updated.</summary>
    private async Task UpsertServerRowsAsync<T>(
        IEnumerable<T> rows,
        string table,
        Func<T, string?, Dictionary<string, object?>> columns)
    {
        // May be null. It is only used as the fallback company id inside the columns callbacks.
        var companyId = await GetActiveCompanyIdAsync();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // A null sequence is treated as empty, and an empty transaction is committed.
        foreach (var row in rows ?? Enumerable.Empty<T>())
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Each DTO yields its own dictionary, and the column list is taken from it.
            var values = columns(row, companyId);
            // The column list, value placeholders and update list all come from the same Keys. For
            // issue_types this gives "INSERT INTO issue_types (id, company_id, …) VALUES (@id,
            // @company_id, …) ON CONFLICT(id) DO UPDATE SET company_id = excluded.company_id, …".
            // An existing row keeps its id and created_at_utc.
            cmd.CommandText = $@"
INSERT INTO {table} ({string.Join(", ", values.Keys)})
VALUES ({string.Join(", ", values.Keys.Select(c => "@" + c))})
ON CONFLICT(id) DO UPDATE SET
    {string.Join(",\n    ", values.Keys.Where(c => c is not "id" and not "created_at_utc").Select(c => $"{c} = excluded.{c}"))};";
            foreach (var p in values)
                cmd.Parameters.AddWithValue("@" + p.Key, p.Value ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }
}
