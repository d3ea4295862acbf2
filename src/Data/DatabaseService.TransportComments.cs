/*
 * Reads the live comments of one transport request from the local SQLite database, scoped to the
 * company of the most recently updated non-deleted session row. The session query runs first on
 * the same connection, because its company id filters the comment query and its user id sets
 * IsMine on each row. Comments are mapped into TransportCommentRow objects, with timestamps
 * converted through ParseUtcDateTime, and returned oldest first.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using Fennorio.Models.Transport;
using System.Text.Json;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<Models.Transport.TransportCommentRow[]> GetTransportCommentsAsync(string transportRequestId)
    {
        // A null or whitespace id fails here, before any connection is opened.
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";
        string currentUserId = "";

        // If no session row exists, companyId stays empty and the check below throws, so comments
        // are never read without a company scope.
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

            await using (var reader = await sessionCmd.ExecuteReaderAsync())
            {
                if (await reader.ReadAsync())
                {
                    companyId = reader.IsDBNull(reader.GetOrdinal("company_id"))
                        ? ""
                        : reader.GetString(reader.GetOrdinal("company_id"));

                    // A NULL user_id leaves currentUserId empty, so IsMine is false for any author
                    // with a non-empty id.
                    currentUserId = reader.IsDBNull(reader.GetOrdinal("user_id"))
                        ? ""
                        : reader.GetString(reader.GetOrdinal("user_id"));
                }
            }
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        var rows = new List<Models.Transport.TransportCommentRow>();

        await using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps comments whose author has no user row in the same company;
        // author_name is then NULL. COALESCE uses username when display_name is NULL. Ordering by
        // id after created_at_utc keeps comments with equal timestamps in a stable order.
        cmd.CommandText = @"
SELECT
    tc.id,
    tc.server_id,
    tc.client_local_id,
    tc.transport_request_id,

    tc.author_user_id,
    COALESCE(u.display_name, u.username) AS author_name,

    tc.content,

    tc.created_at_utc,
    tc.updated_at_utc,
    tc.deleted_at_utc,

    tc.sync_state,
    tc.version
FROM transport_comments tc
LEFT JOIN users u
    ON u.id = tc.author_user_id
   AND u.company_id = tc.company_id   
WHERE tc.company_id = @company_id
  AND tc.transport_request_id = @transport_request_id
  AND tc.deleted_at_utc IS NULL
ORDER BY tc.created_at_utc ASC, tc.id ASC;";

        cmd.Parameters.AddWithValue("@company_id", companyId);
        cmd.Parameters.AddWithValue("@transport_request_id", transportRequestId);

        await using var reader2 = await cmd.ExecuteReaderAsync();

        // With no matching comments the loop never runs and an empty array is returned.
        while (await reader2.ReadAsync())
        {
            // IsMine compares ids ignoring case, so "AB12" matches "ab12". created_at_utc and
            // updated_at_utc are read without a NULL check, so a NULL in either column throws. The
            // WHERE clause drops deleted rows, so DeletedAtUtc comes out null here.
            rows.Add(new Models.Transport.TransportCommentRow
            {
                Id = reader2.GetString(reader2.GetOrdinal("id")),
                ServerId = reader2.IsDBNull(reader2.GetOrdinal("server_id"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("server_id")),
                ClientLocalId = reader2.GetString(reader2.GetOrdinal("client_local_id")),
                TransportRequestId = reader2.GetString(reader2.GetOrdinal("transport_request_id")),

                AuthorUserId = reader2.IsDBNull(reader2.GetOrdinal("author_user_id"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("author_user_id")),

                IsMine = !reader2.IsDBNull(reader2.GetOrdinal("author_user_id"))
                    && string.Equals(
                        reader2.GetString(reader2.GetOrdinal("author_user_id")),
                        currentUserId,
                        StringComparison.OrdinalIgnoreCase),

                AuthorName = reader2.IsDBNull(reader2.GetOrdinal("author_name"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("author_name")),

                Content = reader2.IsDBNull(reader2.GetOrdinal("content"))
                    ? null
                    : reader2.GetString(reader2.GetOrdinal("content")),

                CreatedAtUtc = ParseUtcDateTime(reader2.GetString(reader2.GetOrdinal("created_at_utc"))),
                UpdatedAtUtc = ParseUtcDateTime(reader2.GetString(reader2.GetOrdinal("updated_at_utc"))),

                DeletedAtUtc = reader2.IsDBNull(reader2.GetOrdinal("deleted_at_utc"))
                    ? null
                    : ParseUtcDateTime(reader2.GetString(reader2.GetOrdinal("deleted_at_utc"))),

                SyncState = reader2.GetInt32(reader2.GetOrdinal("sync_state")),
                Version = reader2.GetInt32(reader2.GetOrdinal("version"))
            });
        }

        return rows.ToArray();
    }

}
