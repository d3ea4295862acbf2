/*
 * Keeps on-call assignments in a local SQLite database and also lists plants. The local insert,
 * update and soft delete each read the newest non-deleted session row to get the company and the
 * acting user. They then write the row with sync_state 1 and pass a request to
 * EnqueueSyncOperationAsync. UpsertOnCallAssignmentsAsync takes the other direction: it applies
 * assignments received from the server inside one transaction, matching them to local rows by
 * company and client_local_id and writing sync_state 0. Every method opens and disposes its own
 * connection to DbPath, so no connection or transaction is shared between calls.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Fennorio;
using Fennorio.Models;
using Fennorio.Services;
using static Fennorio.Services.ApiClient;


namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Creates an assignment locally and queues a "create" operation for it. role and userId must
    /// be non-blank. factoryId and endAtUtc may be null and are stored as NULL. userId is the
    /// person being assigned. The session user, read below, is recorded as creator and updater.
    /// </summary>
    public async Task InsertOnCallAssignmentLocalAsync(
    string role,
    string userId,
    string? factoryId,
    DateTime startAtUtc,
    DateTime? endAtUtc)
    {
        // The arguments are checked before any connection is opened, so bad input throws
        // ArgumentException without touching the database.
        if (string.IsNullOrWhiteSpace(role))
            throw new ArgumentException("Role is required.", nameof(role));

        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("UserId is required.", nameof(userId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        string companyId;
        string currentUserId;

        await using (var cmdSession = conn.CreateCommand())
        {
            // Takes the most recently updated session that is not soft-deleted. If the table has
            // no such row, both values fall back to an empty string.
            cmdSession.CommandText = @"
        SELECT company_id, user_id
        FROM session
        WHERE deleted_at_utc IS NULL
        ORDER BY updated_at_utc DESC
        LIMIT 1;";

            await using var reader = await cmdSession.ExecuteReaderAsync().ConfigureAwait(false);
            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                // A NULL column comes back as DBNull, and its ToString is empty. So a NULL company
                // or user ends as "" just like a missing row, and the checks below reject it.
                companyId = reader["company_id"]?.ToString() ?? "";
                currentUserId = reader["user_id"]?.ToString() ?? "";
            }
            else
            {
                companyId = "";
                currentUserId = "";
            }
        }

        // These checks throw before anything is written, so a call without a usable session leaves
        // the table unchanged.
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        if (string.IsNullOrWhiteSpace(currentUserId))
            throw new InvalidOperationException("No active session or UserId.");

        // Two separate GUIDs are made. id is the local key. client_local_id travels in the create
        // request, and UpsertOnCallAssignmentsAsync later uses it to find this row again when the
        // server's copy comes back.
        var newId = Guid.NewGuid().ToString();
        var clientLocalId = Guid.NewGuid().ToString();
        // One timestamp is reused for both created_at_utc and updated_at_utc, so a new row starts
        // with the two equal.
        var now = DateTime.UtcNow;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
        INSERT INTO on_call_assignments
        (
            id,
            client_local_id,
            company_id,
            factory_id,
            user_id,
            role,
            start_at_utc,
            end_at_utc,
            created_by_user_id,
            updated_by_user_id,
            created_at_utc,
            updated_at_utc,
            deleted_at_utc,
            sync_state,
            version
        )
        VALUES
        (
            @id,
            @client_local_id,
            @company_id,
            @factory_id,
            @user_id,
            @role,
            @start_at_utc,
            @end_at_utc,
            @created_by_user_id,
            @updated_by_user_id,
            @created_at_utc,
            @updated_at_utc,
            @deleted_at_utc,
            @sync_state,
            @version
        );";

            cmd.Parameters.AddWithValue("@id", newId);
            cmd.Parameters.AddWithValue("@client_local_id", clientLocalId);
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@factory_id", (object?)factoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@role", role);
            // Dates are stored as round-trip "o" text. The suffix follows the value's Kind: a Utc
            // value ends in Z, while an Unspecified one carries no offset.
            cmd.Parameters.AddWithValue("@start_at_utc", startAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@end_at_utc", (object?)endAtUtc?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@created_by_user_id", currentUserId);
            cmd.Parameters.AddWithValue("@updated_by_user_id", currentUserId);
            cmd.Parameters.AddWithValue("@created_at_utc", now.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", now.ToString("o"));
            cmd.Parameters.AddWithValue("@deleted_at_utc", DBNull.Value);
            // New rows start at sync_state 1 and version 1. The update method raises version by
            // one on each edit.
            cmd.Parameters.AddWithValue("@sync_state", 1);
            cmd.Parameters.AddWithValue("@version", 1);

            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

            // The request can't carry an open end. A null endAtUtc is sent as a UTC sentinel at
            // the last second of year 9999, while the local row keeps end_at_utc as NULL.
            var remoteDto = new CreateOnCallAssignmentRequest
            {
                ClientLocalId = clientLocalId,
                FactoryId = factoryId,
                UserId = userId,
                Role = role,
                CreatedByUserId = currentUserId,
                UpdatedByUserId = currentUserId,
                StartAtUtc = startAtUtc,
                EndAtUtc = endAtUtc ?? DateTime.SpecifyKind(new DateTime(9999, 12, 31, 23, 59, 59), DateTimeKind.Utc)
            };

            // The queued entry names the table, the local id, the operation kind and the request
            // payload. The row insert above has already completed before this call.
            await EnqueueSyncOperationAsync("on_call_assignments", newId, "create", remoteDto)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rewrites the editable fields of one assignment. The row must match the id, belong to the
    /// session's company and not be soft-deleted. The updater becomes the session user, sync_state
    /// is set back to 1 and version goes up by one. The created_* columns and client_local_id are
    /// left as they were.
    /// </summary>
    public async Task UpdateOnCallAssignmentLocalAsync(
    string assignmentId,
    string role,
    string userId,
    string? factoryId,
    DateTime startAtUtc,
    DateTime? endAtUtc)
    {
        if (string.IsNullOrWhiteSpace(assignmentId))
            throw new ArgumentException("AssignmentId is required.", nameof(assignmentId));

        if (string.IsNullOrWhiteSpace(role))
            throw new ArgumentException("Role is required.", nameof(role));

        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("UserId is required.", nameof(userId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        string companyId;
        string currentUserId;

        await using (var cmdSession = conn.CreateCommand())
        {
            cmdSession.CommandText = @"
SELECT company_id, user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            await using var reader = await cmdSession.ExecuteReaderAsync().ConfigureAwait(false);

            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                companyId = reader["company_id"]?.ToString() ?? "";
                currentUserId = reader["user_id"]?.ToString() ?? "";
            }
            else
            {
                companyId = "";
                currentUserId = "";
            }
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        if (string.IsNullOrWhiteSpace(currentUserId))
            throw new InvalidOperationException("No active session or UserId.");

        var now = DateTime.UtcNow;

        await using (var cmd = conn.CreateCommand())
        {
            // When no row matches the id, the company or the not-deleted filter, the statement
            // changes nothing. The affected-row count is not read here, so the update request is
            // still queued in that case.
            cmd.CommandText = @"
UPDATE on_call_assignments
SET
    factory_id = @factory_id,
    user_id = @user_id,
    role = @role,
    start_at_utc = @start_at_utc,
    end_at_utc = @end_at_utc,
    updated_by_user_id = @updated_by_user_id,
    updated_at_utc = @updated_at_utc,
    sync_state = 1,
    version = version + 1
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL;";

            cmd.Parameters.AddWithValue("@factory_id", (object?)factoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@role", role);
            cmd.Parameters.AddWithValue("@start_at_utc", startAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@end_at_utc", (object?)endAtUtc?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@updated_by_user_id", currentUserId);
            cmd.Parameters.AddWithValue("@updated_at_utc", now.ToString("o"));
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@id", assignmentId);

            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

            // Unlike the create request, this one has no ClientLocalId or CreatedByUserId. An open
            // end is again sent as the year-9999 sentinel.
            var remoteDto = new UpdateOnCallAssignmentRequest
            {
                FactoryId = factoryId,
                UserId = userId,
                Role = role,
                UpdatedByUserId = currentUserId,
                StartAtUtc = startAtUtc,
                EndAtUtc = endAtUtc ?? DateTime.SpecifyKind(new DateTime(9999, 12, 31, 23, 59, 59), DateTimeKind.Utc)
            };

            await EnqueueSyncOperationAsync("on_call_assignments", assignmentId, "update", remoteDto)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies assignments received from the server. Server values replace local ones and the row
    /// is marked sync_state 0. The company comes from the session, not from each DTO. All rows are
    /// written in one transaction: if any statement throws before the commit, disposing the
    /// uncommitted transaction rolls back the whole batch. An empty sequence commits an empty
    /// transaction.
    /// </summary>
    public async Task UpsertOnCallAssignmentsAsync(IEnumerable<OnCallAssignmentApiDto> remoteAssignments)
    {
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId;

        await using (var cmdSession = conn.CreateCommand())
        {
            cmdSession.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            // ExecuteScalarAsync returns the first column of the first row, or null when there is
            // no row. A NULL column gives DBNull, whose ToString is empty, so both cases fail the
            // check below.
            companyId = (await cmdSession.ExecuteScalarAsync().ConfigureAwait(false))?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using var tx = await conn.BeginTransactionAsync().ConfigureAwait(false);

        foreach (var a in remoteAssignments)
        {
            string? existingLocalId = null;

            await using (var findCmd = conn.CreateCommand())
            {
                // BeginTransactionAsync returns a DbTransaction, hence the cast.
                // Microsoft.Data.Sqlite requires each command on a connection with an open
                // transaction to be enlisted in it, or the command throws.
                findCmd.Transaction = (Microsoft.Data.Sqlite.SqliteTransaction)tx;
                // The match uses client_local_id within the company and does not filter on
                // deleted_at_utc. A server copy of a locally soft-deleted row therefore lands on
                // that same row instead of creating a second one.
                findCmd.CommandText = @"
SELECT id
FROM on_call_assignments
WHERE company_id = @company_id
  AND client_local_id = @client_local_id
LIMIT 1;";

                findCmd.Parameters.AddWithValue("@company_id", companyId);
                findCmd.Parameters.AddWithValue("@client_local_id", a.ClientLocalId);

                var maybeId = await findCmd.ExecuteScalarAsync().ConfigureAwait(false);
                existingLocalId = maybeId?.ToString();
            }

            // The existing row is overwritten column by column, including its primary key.
            // Example: a local row with id L and client_local_id C meets a server DTO with Id S
            // and ClientLocalId C. findCmd returns L, and the update runs with id=S WHERE id=L.
            // After that the row is keyed by the server's id with sync_state 0.
            if (!string.IsNullOrWhiteSpace(existingLocalId))
            {
                await using var updateCmd = conn.CreateCommand();
                updateCmd.Transaction = (Microsoft.Data.Sqlite.SqliteTransaction)tx;
                updateCmd.CommandText = @"
UPDATE on_call_assignments
SET
    id = @id,
    client_local_id = @client_local_id,
    company_id = @company_id,
    factory_id = @factory_id,
    user_id = @user_id,
    role = @role,
    start_at_utc = @start_at_utc,
    end_at_utc = @end_at_utc,
    created_by_user_id = @created_by_user_id,
    updated_by_user_id = @updated_by_user_id,
    created_at_utc = @created_at_utc,
    updated_at_utc = @updated_at_utc,
    deleted_at_utc = @deleted_at_utc,
    sync_state = 0,
    version = @version
WHERE id = @existing_local_id;";

                // Every field, including version and deleted_at_utc, is taken from the DTO. A
                // server-side soft delete or a version change therefore replaces the local values
                // directly.
                updateCmd.Parameters.AddWithValue("@id", a.Id);
                updateCmd.Parameters.AddWithValue("@client_local_id", a.ClientLocalId);
                updateCmd.Parameters.AddWithValue("@company_id", companyId);
                updateCmd.Parameters.AddWithValue("@factory_id", (object?)a.FactoryId ?? DBNull.Value);
                updateCmd.Parameters.AddWithValue("@user_id", a.UserId);
                updateCmd.Parameters.AddWithValue("@role", a.Role);
                updateCmd.Parameters.AddWithValue("@start_at_utc", a.StartAtUtc.ToString("o"));
                updateCmd.Parameters.AddWithValue("@end_at_utc", (object?)a.EndAtUtc?.ToString("o") ?? DBNull.Value);
                updateCmd.Parameters.AddWithValue("@created_by_user_id", (object?)a.CreatedByUserId ?? DBNull.Value);
                updateCmd.Parameters.AddWithValue("@updated_by_user_id", (object?)a.UpdatedByUserId ?? DBNull.Value);
                updateCmd.Parameters.AddWithValue("@created_at_utc", a.CreatedAtUtc.ToString("o"));
                updateCmd.Parameters.AddWithValue("@updated_at_utc", a.UpdatedAtUtc.ToString("o"));
                updateCmd.Parameters.AddWithValue("@deleted_at_utc", (object?)a.DeletedAtUtc?.ToString("o") ?? DBNull.Value);
                updateCmd.Parameters.AddWithValue("@version", a.Version);
                updateCmd.Parameters.AddWithValue("@existing_local_id", existingLocalId);

                await updateCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            else
            {
                // With no local match, the row is inserted under the server's id. sync_state is
                // written as the literal 0, the same as in the update branch.
                await using var insertCmd = conn.CreateCommand();
                insertCmd.Transaction = (Microsoft.Data.Sqlite.SqliteTransaction)tx;
                insertCmd.CommandText = @"
INSERT INTO on_call_assignments
(
    id,
    client_local_id,
    company_id,
    factory_id,
    user_id,
    role,
    start_at_utc,
    end_at_utc,
    created_by_user_id,
    updated_by_user_id,
    created_at_utc,
    updated_at_utc,
    deleted_at_utc,
    sync_state,
    version
)
VALUES
(
    @id,
    @client_local_id,
    @company_id,
    @factory_id,
    @user_id,
    @role,
    @start_at_utc,
    @end_at_utc,
    @created_by_user_id,
    @updated_by_user_id,
    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,
    0,
    @version
);";

                insertCmd.Parameters.AddWithValue("@id", a.Id);
                insertCmd.Parameters.AddWithValue("@client_local_id", a.ClientLocalId);
                insertCmd.Parameters.AddWithValue("@company_id", companyId);
                insertCmd.Parameters.AddWithValue("@factory_id", (object?)a.FactoryId ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@user_id", a.UserId);
                insertCmd.Parameters.AddWithValue("@role", a.Role);
                insertCmd.Parameters.AddWithValue("@start_at_utc", a.StartAtUtc.ToString("o"));
                insertCmd.Parameters.AddWithValue("@end_at_utc", (object?)a.EndAtUtc?.ToString("o") ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@created_by_user_id", (object?)a.CreatedByUserId ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@updated_by_user_id", (object?)a.UpdatedByUserId ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@created_at_utc", a.CreatedAtUtc.ToString("o"));
                insertCmd.Parameters.AddWithValue("@updated_at_utc", a.UpdatedAtUtc.ToString("o"));
                insertCmd.Parameters.AddWithValue("@deleted_at_utc", (object?)a.DeletedAtUtc?.ToString("o") ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@version", a.Version);

                await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        // Nothing in the batch becomes visible to other connections until this commit succeeds.
        await tx.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Marks one assignment deleted instead of removing the row. Both deleted_at_utc and
    /// updated_at_utc get the same instant and sync_state becomes 1, while version is left
    /// unchanged. Like the other local writes, it needs a session with both company and user.
    /// </summary>
    public async Task SoftDeleteOnCallAssignmentLocalAsync(string assignmentId)
    {
        if (string.IsNullOrWhiteSpace(assignmentId))
            throw new ArgumentException("AssignmentId is required.", nameof(assignmentId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync().ConfigureAwait(false);

        string companyId;
        string currentUserId;

        await using (var cmdSession = conn.CreateCommand())
        {
            cmdSession.CommandText = @"
SELECT company_id, user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            await using var reader = await cmdSession.ExecuteReaderAsync().ConfigureAwait(false);

            if (await reader.ReadAsync().ConfigureAwait(false))
            {
                companyId = reader["company_id"]?.ToString() ?? "";
                currentUserId = reader["user_id"]?.ToString() ?? "";
            }
            else
            {
                companyId = "";
                currentUserId = "";
            }
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        if (string.IsNullOrWhiteSpace(currentUserId))
            throw new InvalidOperationException("No active session or UserId.");

        var now = DateTime.UtcNow.ToString("o");

        await using var cmd = conn.CreateCommand();
        // The deleted_at_utc IS NULL filter makes a repeated call match nothing, so the original
        // deletion time is kept.
        cmd.CommandText = @"
UPDATE on_call_assignments
SET
    deleted_at_utc = @deleted_at_utc,
    updated_at_utc = @updated_at_utc,
    updated_by_user_id = @updated_by_user_id,
    sync_state = 1
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL;";

        cmd.Parameters.AddWithValue("@deleted_at_utc", now);
        cmd.Parameters.AddWithValue("@updated_at_utc", now);
        cmd.Parameters.AddWithValue("@updated_by_user_id", currentUserId);
        cmd.Parameters.AddWithValue("@company_id", companyId);
        cmd.Parameters.AddWithValue("@id", assignmentId);

        var rows = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

        // A "delete" is queued only when a row actually changed. An unknown id, another company's
        // id, or an already deleted row queues nothing.
        if (rows > 0)
        {
            // The payload is an anonymous object holding only the id.
            await EnqueueSyncOperationAsync("on_call_assignments", assignmentId, "delete", new { Id = assignmentId })
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads stored date text as UTC. Blank or unparseable input gives DateTime.MinValue marked
    /// Utc. AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
    /// text with an offset. For example, 10:00 written with +02:00 comes back as 08:00 UTC.
    /// </summary>
    private static DateTime ParseUtc(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        if (DateTime.TryParse(
                s,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            // SpecifyKind guarantees the returned value reports Kind Utc.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
    }

    /// <summary>
    /// Same parsing rules as ParseUtc, but blank or unparseable input yields null instead of
    /// DateTime.MinValue. This suits optional columns such as end or deletion times.
    /// </summary>
    private static DateTime? ParseUtcNullable(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;

        if (DateTime.TryParse(
                s,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return null;
    }

    /// <summary>
    /// Lists the active company's non-deleted plants, ordered by name, with the optional name of
    /// their factory. When GetActiveCompanyIdAsync gives a blank id, the result is an empty list
    /// and no connection is opened.
    /// </summary>
    public async Task<List<(string Id, string? FactoryId, string? Code, string Name, string? FactoryName, string? Description)>> GetPlantsAsync()
    {
        var result = new List<(string, string?, string?, string, string?, string?)>();

        var companyId = await GetActiveCompanyIdAsync();
        if (string.IsNullOrWhiteSpace(companyId))
            return result;

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps plants that have no factory_id, or whose factory row is missing. For
        // those, factory_name reads as NULL. Factories are not filtered by their own
        // deleted_at_utc.
        cmd.CommandText = """
                                SELECT p.id,
                                       p.factory_id,
                                       p.code,
                                       p.name,
                                       f.name AS factory_name,
                                       p.description
                                FROM plants p
                                LEFT JOIN factories f ON f.id = p.factory_id
                                WHERE p.deleted_at_utc IS NULL
                                AND p.company_id = $company_id    
                                ORDER BY p.name;
                          """;
        // The name uses the $ prefix so that it matches $company_id in the SQL.
        // Microsoft.Data.Sqlite accepts $, @ and : prefixes.
        cmd.Parameters.AddWithValue("$company_id", companyId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Tuple order follows the SELECT column order. Id and name are read with GetString
            // without a null check, so those two columns must hold text. The other four turn NULL
            // into null.
            result.Add((
                reader.GetString(0), // Id
                reader.IsDBNull(1) ? null : reader.GetString(1), // FactoryId
                reader.IsDBNull(2) ? null : reader.GetString(2), // Code
                reader.GetString(3), // Name
                reader.IsDBNull(4) ? null : reader.GetString(4), // FactoryName
                reader.IsDBNull(5) ? null : reader.GetString(5)  // Description
            ));
        }

        return result;
    }
}
