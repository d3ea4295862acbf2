/*
 * Reads the live comments of one transport request from the local SQLite database, limited to the
 * company of the most recently updated non-deleted session. The company lookup and the comment
 * query each open their own connection, and the first connection is closed before the second
 * opens. Rows are mapped field by field into TransportCommentRow objects.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;
using Fennorio.Services.Attachments;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Pobiera komentarze transportowe dla danego TransportRequest.
        /// Filtruje po company_id z aktualnej sesji, transport_request_id oraz deleted_at_utc IS NULL.
        /// Wynik: lokalnie zapisane komentarze uszeregowane rosnąco wg created_at_utc oraz id.
        /// </summary>
        public async Task<TransportCommentRow[]> GetTransportCommentsByTransportRequestAsync(string transportRequestId)
        {
            // A blank request id throws ArgumentException before the database is touched.
            if (string.IsNullOrWhiteSpace(transportRequestId))
                throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

            string companyId;

            {
                // This connection lives only inside the braces, so it is disposed as soon as the
                // company id has been read.
                await using var conn = new SqliteConnection($"Data Source={DbPath}");
                await conn.OpenAsync();

                await using var command = conn.CreateCommand();
                command.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var result = await command.ExecuteScalarAsync();
                // Both a missing session row (null) and a NULL company_id (DBNull, whose ToString
                // is empty) become "" here.
                companyId = result?.ToString() ?? "";
            }

            // An empty company id stops the method here, so the comment query never runs unscoped.
            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            // A second connection is opened for the comment query and stays open until the method
            // returns, because the reader below depends on it.
            await using var connRes = new SqliteConnection($"Data Source={DbPath}");
            await connRes.OpenAsync();

            var resultsList = new System.Collections.Generic.List<TransportCommentRow>();

            await using (var commandRes = connRes.CreateCommand())
            {
                // The filter and ordering match the attachment query: soft-deleted rows are
                // excluded, and id breaks ties on equal created_at_utc.
                commandRes.CommandText = @"
SELECT
    id,
    company_id,

    server_id,
    client_local_id,

    transport_request_id,

    comment,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    retry_count,
    last_error,

    -- żeby IClientData był 100% wypełniony w obecnym kodzie
    version
FROM transport_comments
WHERE company_id = @company_id
  AND transport_request_id = @transport_request_id
  AND deleted_at_utc IS NULL
ORDER BY created_at_utc ASC, id ASC;";

                commandRes.Parameters.AddWithValue("@company_id", companyId);
                commandRes.Parameters.AddWithValue("@transport_request_id", transportRequestId);

                await using var reader = await commandRes.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // id, client_local_id, transport_request_id, the created and updated
                    // timestamps, sync_state, retry_count and version are read without null
                    // checks, so a NULL in any of them throws. company_id, server_id, comment,
                    // deleted_at_utc and last_error map NULL to null.
                    resultsList.Add(new TransportCommentRow
                    {
                        Id = reader.GetString(reader.GetOrdinal("id")),

                        CompanyId = reader.IsDBNull(reader.GetOrdinal("company_id")) ? null : reader.GetString(reader.GetOrdinal("company_id")),
                        ServerId = reader.IsDBNull(reader.GetOrdinal("server_id")) ? null : reader.GetString(reader.GetOrdinal("server_id")),
                        ClientLocalId = reader.GetString(reader.GetOrdinal("client_local_id")),

                        TransportRequestId = reader.GetString(reader.GetOrdinal("transport_request_id")),

                        Comment = reader.IsDBNull(reader.GetOrdinal("comment")) ? null : reader.GetString(reader.GetOrdinal("comment")),

                        CreatedAtUtc = ParseUtcDateTime(reader.GetString(reader.GetOrdinal("created_at_utc"))),
                        UpdatedAtUtc = ParseUtcDateTime(reader.GetString(reader.GetOrdinal("updated_at_utc"))),
                        DeletedAtUtc = reader.IsDBNull(reader.GetOrdinal("deleted_at_utc")) ? null : ParseUtcDateTime(reader.GetString(reader.GetOrdinal("deleted_at_utc"))),

                        SyncState = reader.GetInt32(reader.GetOrdinal("sync_state")),
                        RetryCount = reader.GetInt32(reader.GetOrdinal("retry_count")),
                        LastError = reader.IsDBNull(reader.GetOrdinal("last_error")) ? null : reader.GetString(reader.GetOrdinal("last_error")),

                        Version = reader.GetInt32(reader.GetOrdinal("version"))
                    });
                }
            }

            // An empty array is returned when the request has no live comments.
            return resultsList.ToArray();
        }
    }
}
