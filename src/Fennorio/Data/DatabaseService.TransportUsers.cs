/*
 * Mirrors server user-role rows into the local transport_users table and looks up one user's role
 * in the active company. Two helpers turn stored timestamp text back into UTC DateTime values.
 */
namespace Fennorio.Data;

public partial class DatabaseService
{
/// <summary>
/// Writes all rows in one transaction keyed on id, where an existing row keeps its created_at_utc
/// and takes every other column from the server, including sync_state. A null CompanyId is stored
/// as NULL. Unlike the seen upserts, dates are written in round-trip form without first converting
/// to UTC.
/// </summary>
public async Task UpsertTransportUsersAsync(
    IEnumerable<Fennorio.Services.ApiClient.TransportUserApiDto> remote)
{
    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
    await conn.OpenAsync().ConfigureAwait(false);

    using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await conn.BeginTransactionAsync()
        .ConfigureAwait(false);

    foreach (var u in remote)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        cmd.CommandText = @"
INSERT INTO transport_users
(
    id,
    company_id,
    user_id,
    role,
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
    @role,
    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,
    @sync_state,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    user_id = excluded.user_id,
    role = excluded.role,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = excluded.sync_state,
    version = excluded.version;
";

        cmd.Parameters.AddWithValue("@id", u.Id);
        cmd.Parameters.AddWithValue("@company_id", (object?)u.CompanyId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@user_id", u.UserId);
        cmd.Parameters.AddWithValue("@role", u.Role);
        cmd.Parameters.AddWithValue("@created_at_utc", u.CreatedAtUtc.ToString("o"));
        cmd.Parameters.AddWithValue("@updated_at_utc", u.UpdatedAtUtc.ToString("o"));
        cmd.Parameters.AddWithValue("@deleted_at_utc",
            u.DeletedAtUtc.HasValue ? u.DeletedAtUtc.Value.ToString("o") : DBNull.Value);
        cmd.Parameters.AddWithValue("@sync_state", u.SyncState);
        cmd.Parameters.AddWithValue("@version", u.Version);

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    await tx.CommitAsync().ConfigureAwait(false);
}

/// <summary>
/// Returns null when there is no active company, no undeleted row for the user in it, or a NULL
/// role.
/// </summary>
public async Task<string?> GetTransportRoleForUserAsync(string userId)
{
    var companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);
    if (string.IsNullOrWhiteSpace(companyId))
        return null;

    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DbPath}");
    await conn.OpenAsync().ConfigureAwait(false);

    using var cmd = conn.CreateCommand();
    cmd.CommandText = @"
SELECT role
FROM transport_users
WHERE company_id = @company_id
  AND user_id = @user_id
  AND deleted_at_utc IS NULL
LIMIT 1;";

    cmd.Parameters.AddWithValue("@company_id", companyId);
    cmd.Parameters.AddWithValue("@user_id", userId);

    var role = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
    if (role is null || role is DBNull)
        return null;

    return role.ToString();
}

/// <summary>
/// Text without an offset is taken as UTC, and text with an offset is converted, so 10:00 at +02:00
/// yields 08:00 UTC. Blank or unparseable input gives DateTime.MinValue marked UTC instead of
/// throwing.
/// </summary>
internal static DateTime ToUtcDateTimeOrMin(string? s)
{
    if (string.IsNullOrWhiteSpace(s))
        return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

    if (DateTime.TryParse(
        s,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal |
        System.Globalization.DateTimeStyles.AdjustToUniversal,
        out var dt))
    {
        // SpecifyKind marks the parsed value as UTC explicitly.
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }

    return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
}

/// <summary>
/// Uses the same parsing rules as ToUtcDateTimeOrMin, but blank or unparseable input yields null
/// instead of a minimum date.
/// </summary>
internal static DateTime? ToUtcNullableDateTime(string? s)
{
    if (string.IsNullOrWhiteSpace(s))
        return null;

    if (DateTime.TryParse(
        s,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal |
        System.Globalization.DateTimeStyles.AdjustToUniversal,
        out var dt))
    {
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }

    return null;
}
}
