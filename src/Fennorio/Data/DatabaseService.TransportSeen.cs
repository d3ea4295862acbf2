/*
 * Records in the local SQLite database that the current session's user has seen a transport
 * request, and queues that record for sync. The method reads company and user from the newest
 * non-deleted session row. It then confirms the request exists for that company and is not
 * deleted. If a seen row already exists for that company, request and user, it returns that row's
 * id. Otherwise it inserts a new row, enqueues an upsert through EnqueueSyncOperationAsync and
 * returns the new id, so repeat calls normally return the first row's id.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Services;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Throws ArgumentException for a blank id, and InvalidOperationException when the session
    /// lacks a company or user or the request is missing or deleted locally.
    /// </summary>
    public async Task<string> AcknowledgeTransportRequestSeenAsync(
        string transportRequestId)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
        {
            throw new ArgumentException(
                "transportRequestId is required.",
                nameof(transportRequestId));
        }

        await using var conn =
            new Microsoft.Data.Sqlite.SqliteConnection(
                $"Data Source={DbPath}");

        await conn.OpenAsync();

        string companyId = "";
        string userId = "";

        // The query takes at most one row, the most recently updated one that has no
        // deleted_at_utc. If there is no such row, or a column is NULL, the value stays empty and
        // the checks below throw.
        await using (var sessionCmd = conn.CreateCommand())
        {
            sessionCmd.CommandText = @"
SELECT
    company_id,
    user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            await using var reader =
                await sessionCmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                companyId =
                    reader.IsDBNull(
                        reader.GetOrdinal("company_id"))
                        ? ""
                        : reader.GetString(
                            reader.GetOrdinal("company_id"));

                userId =
                    reader.IsDBNull(
                        reader.GetOrdinal("user_id"))
                        ? ""
                        : reader.GetString(
                            reader.GetOrdinal("user_id"));
            }
        }

        if (string.IsNullOrWhiteSpace(companyId))
        {
            throw new InvalidOperationException(
                "No active session or CompanyId.");
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException(
                "No active session or UserId.");
        }

        // The request is matched under the session's company, so an id stored under another
        // company counts as not found.
        await using (var exists = conn.CreateCommand())
        {
            exists.CommandText = @"
SELECT COUNT(1)
FROM transport_requests
WHERE company_id = @company_id
  AND id = @transport_request_id
  AND deleted_at_utc IS NULL;";

            exists.Parameters.AddWithValue(
                "@company_id", companyId);

            exists.Parameters.AddWithValue(
                "@transport_request_id",
                transportRequestId);

            int count = Convert.ToInt32(
                await exists.ExecuteScalarAsync());

            if (count == 0)
            {
                throw new InvalidOperationException(
                    "Transport request was not found locally.");
            }
        }

        // This lookup does not filter on deleted_at_utc, so a matching row is returned whether or
        // not it is soft-deleted. ExecuteScalarAsync yields null when nothing matches, which falls
        // through to the insert.
        await using (var existingSeen = conn.CreateCommand())
        {
            existingSeen.CommandText = @"
SELECT id
FROM transport_seen
WHERE company_id = @company_id
  AND transport_request_id = @transport_request_id
  AND user_id = @user_id
LIMIT 1;";

            existingSeen.Parameters.AddWithValue(
                "@company_id", companyId);

            existingSeen.Parameters.AddWithValue(
                "@transport_request_id",
                transportRequestId);

            existingSeen.Parameters.AddWithValue(
                "@user_id", userId);

            string? existingSeenId =
                (await existingSeen.ExecuteScalarAsync())?.ToString();

            if (!string.IsNullOrWhiteSpace(existingSeenId))
            {
                return existingSeenId;
            }
        }

        // The new id is reused as client_local_id, and one round-trip "o" timestamp fills seen,
        // created and updated so the three always match.
        string id = Guid.NewGuid().ToString();
        string nowUtc = DateTime.UtcNow.ToString("o");

        await using (var cmd = conn.CreateCommand())
        {
            // server_id is inserted as NULL, and literals set sync_state to 1, retry_count to 0,
            // last_error to NULL and version to 1.
            cmd.CommandText = @"
INSERT INTO transport_seen
(
    id,
    company_id,

    server_id,
    client_local_id,

    transport_request_id,
    user_id,

    seen_at_utc,

    created_at_utc,
    updated_at_utc,

    sync_state,
    retry_count,
    last_error,

    version
)
VALUES
(
    @id,
    @company_id,

    NULL,
    @client_local_id,

    @transport_request_id,
    @user_id,

    @seen_at_utc,

    @created_at_utc,
    @updated_at_utc,

    1,
    0,
    NULL,

    1
);";

            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@client_local_id", id);
            cmd.Parameters.AddWithValue("@transport_request_id", transportRequestId);
            cmd.Parameters.AddWithValue("@user_id", userId);

            cmd.Parameters.AddWithValue("@seen_at_utc", nowUtc);
            cmd.Parameters.AddWithValue("@created_at_utc", nowUtc);
            cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);

            await cmd.ExecuteNonQueryAsync();

            var queuePayload = new
            {
                transport_seen_id = id,
                transport_request_id = transportRequestId,
                client_local_id = id
            };

            // The queue entry is added only after the insert completes without throwing. Its
            // payload carries the new id both as transport_seen_id and as client_local_id.
            await EnqueueSyncOperationAsync(
                "transport_seen",
                id,
                "upsert",
                queuePayload);
        }

        return id;
    }

}
