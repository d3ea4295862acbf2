/*
 * Stores transport comments and their attachments in a local SQLite database, both for records
 * created on this device and for records pulled from the server. A local create inserts a row with
 * sync_state 1, using a fresh GUID as both id and client_local_id, and then queues a "create" sync
 * operation whose payload carries the parent's server id. The confirm and upsert methods later
 * write server data back with sync_state 0. Each database method opens its own connection on
 * DbPath, and the two upserts wrap their whole batch in one transaction. Timestamps are stored as
 * round-trip "o" strings in UTC.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;
using static Fennorio.Services.ApiClient;
using Fennorio.Services.Attachments;

namespace Fennorio.Data;

public partial class DatabaseService
{

    /// <summary>
    /// Records a new attachment for a local comment and queues it for upload. It validates the
    /// input, normalizes the path, picks the id and looks up the parent comment's server id. It
    /// then inserts the row with server_id NULL, an empty stored_file_name and sync_state 1, and
    /// enqueues a "transport_attachment" create. The insert and the enqueue run as separate steps
    /// with no shared transaction. Returns the local id.
    /// </summary>
    public async Task<string> CreateTransportAttachmentLocalAsync(
        string transportCommentId,
        string localPath,
        string originalFileName,
        string? contentType,
        long sizeBytes = 0,
        string? sha256 = null,
        string? attachmentLocalId = null)
    {
        if (string.IsNullOrWhiteSpace(transportCommentId))
            throw new ArgumentException("transportCommentId is required.", nameof(transportCommentId));

        if (string.IsNullOrWhiteSpace(localPath))
            throw new ArgumentException("localPath is required.", nameof(localPath));

        // The path is normalized before originalFileName is checked, and this stored form goes
        // into both the row and the sync payload.
        localPath = AttachmentStoragePath.ToStoredPath(localPath);

        if (string.IsNullOrWhiteSpace(originalFileName))
            throw new ArgumentException("originalFileName is required.", nameof(originalFileName));

        // An attachmentLocalId that is whitespace-only counts as absent and yields a new GUID.
        var id = string.IsNullOrWhiteSpace(attachmentLocalId)
            ? Guid.NewGuid().ToString()
            : attachmentLocalId!;
        var nowUtc = DateTime.UtcNow.ToString("o");
        // Runs on its own connection before the insert. It returns null when the comment is
        // missing, deleted or not yet synced, and then the payload carries a null
        // transportCommentServerId.
        var serverTransportCommentId = await GetTransportCommentServerIdAsync(transportCommentId);

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO transport_attachments
(
    id,
    company_id,
    server_id,
    client_local_id,

    transport_comment_id,
    original_file_name,
    stored_file_name,
    local_path,
    content_type,
    size_bytes,
    sha256,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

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

    @transport_comment_id,
    @original_file_name,
    '',
    @local_path,
    @content_type,
    @size_bytes,
    @sha256,

    @created_at_utc,
    @updated_at_utc,
    NULL,

    1,
    0,
    NULL,
    1
);";

        cmd.Parameters.AddWithValue("@id", id);
        // The active company may be null, and it is then stored as NULL.
        cmd.Parameters.AddWithValue("@company_id", (object?)await GetActiveCompanyIdAsync() ?? DBNull.Value);
        // The id doubles as client_local_id. UpsertTransportAttachmentsAsync keys on the server's
        // echoed ClientLocalId, so it updates this row instead of adding a second one.
        cmd.Parameters.AddWithValue("@client_local_id", id);
        cmd.Parameters.AddWithValue("@transport_comment_id", transportCommentId);
        cmd.Parameters.AddWithValue("@original_file_name", originalFileName);
        cmd.Parameters.AddWithValue("@local_path", localPath);
        cmd.Parameters.AddWithValue("@content_type", contentType ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@size_bytes", sizeBytes);
        cmd.Parameters.AddWithValue("@sha256", sha256 ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@created_at_utc", nowUtc);
        cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);

        await cmd.ExecuteNonQueryAsync();


        // The file metadata is sent alongside both the local comment id and its possibly null
        // server id. At this point serverId is always null and storedFileName is always empty.
        var payload = new
        {
            clientLocalId = id,
            serverId = (string?)null,

            AttachmentId = id,
            TransportCommentId = transportCommentId,
            transportCommentServerId = serverTransportCommentId,

            originalFileName,
            storedFileName = "",
            localPath,

            contentType,
            sizeBytes,
            sha256,
        };

        await EnqueueSyncOperationAsync(
            "transport_attachment",
            id,
            "create",
            payload);

        return id;
    }


    /// <summary>
    /// Maps a local comment id to its server_id. Returns null when no non-deleted row matches, when
    /// server_id is NULL, or when it holds blank text.
    /// </summary>
    public async Task<string?> GetTransportCommentServerIdAsync(
        string transportCommentLocalId)
    {
        if (string.IsNullOrWhiteSpace(transportCommentLocalId))
            throw new ArgumentException(
                "transportCommentLocalId is required.",
                nameof(transportCommentLocalId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT server_id
FROM transport_comments
WHERE id = @id
  AND deleted_at_utc IS NULL
LIMIT 1;";
        cmd.Parameters.AddWithValue("@id", transportCommentLocalId);

        var value = await cmd.ExecuteScalarAsync();
        if (value is null || value == DBNull.Value)
            return null;

        // Blank strings are folded into null, so callers only need to check for one case.
        var text = value.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Applies the server's reply to an attachment create. It writes the server id and the
    /// server-side fields onto the local row and clears sync_state, retry_count and last_error, so
    /// the row counts as synced. local_path, transport_comment_id, company_id and created_at_utc
    /// are left as they were. Unlike the other lookups here, deleted rows still match, and the
    /// method throws only when no row has this id.
    /// </summary>
    public async Task ConfirmTransportAttachmentCreateAsync(
        string attachmentLocalId,
        TransportAttachmentApiDto created)
    {
        if (string.IsNullOrWhiteSpace(attachmentLocalId))
            throw new ArgumentException("attachmentLocalId is required.", nameof(attachmentLocalId));

        ArgumentNullException.ThrowIfNull(created);

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
UPDATE transport_attachments
SET
    server_id = @server_id,
    client_local_id = @client_local_id,
    original_file_name = @original_file_name,
    stored_file_name = @stored_file_name,
    content_type = @content_type,
    size_bytes = @size_bytes,
    sha256 = @sha256,
    updated_at_utc = @updated_at_utc,
    deleted_at_utc = @deleted_at_utc,
    sync_state = 0,
    retry_count = 0,
    last_error = NULL,
    version = @version
WHERE id = @id;";

        cmd.Parameters.AddWithValue("@id", attachmentLocalId);
        cmd.Parameters.AddWithValue("@server_id", created.Id);
        // client_local_id takes whatever the server echoes, while id stays attachmentLocalId.
        cmd.Parameters.AddWithValue("@client_local_id", created.ClientLocalId);
        cmd.Parameters.AddWithValue("@original_file_name", created.OriginalFileName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@stored_file_name", created.StoredFileName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@content_type", created.ContentType ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@size_bytes", created.SizeBytes);
        cmd.Parameters.AddWithValue("@sha256", created.Sha256 ?? (object)DBNull.Value);
        // ToUniversalTime shifts a Local or Unspecified value to UTC before the round-trip format
        // is applied. A Utc value is left unchanged.
        cmd.Parameters.AddWithValue("@updated_at_utc", created.UpdatedAtUtc.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("@deleted_at_utc", created.DeletedAtUtc?.ToUniversalTime().ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@version", created.Version);

        var updated = await cmd.ExecuteNonQueryAsync();
        if (updated == 0)
            throw new InvalidOperationException(
                $"Local Transport attachment was not found: {attachmentLocalId}");
    }

    /// <summary>
    /// Merges a batch of server attachments in a single transaction, running one INSERT ... ON
    /// CONFLICT(id) per item. On a conflict the server fields overwrite the row and the sync state
    /// resets. local_path is not in the SET list, so a recorded file location survives, while new
    /// rows start with local_path NULL. If any item throws, CommitAsync is never reached and
    /// disposing the transaction rolls back the whole batch.
    /// </summary>
    public async Task UpsertTransportAttachmentsAsync(
        IEnumerable<TransportAttachmentApiDto> remoteAttachments)
    {
        ArgumentNullException.ThrowIfNull(remoteAttachments);
        // Read once, before the loop, so every upserted row gets the active company whatever the
        // remote item says.
        var companyId = await GetActiveCompanyIdAsync();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();

        foreach (var remote in remoteAttachments)
        {
            await using var cmd = conn.CreateCommand();
            // Microsoft.Data.Sqlite requires a command to carry the pending transaction of its
            // connection. The cast is needed because BeginTransactionAsync returns a
            // DbTransaction.
            cmd.Transaction = (SqliteTransaction)tx;

            cmd.CommandText = @"
INSERT INTO transport_attachments
(
    id,
    company_id,
    server_id,
    client_local_id,

    transport_comment_id,
    original_file_name,
    stored_file_name,
    local_path,
    content_type,
    size_bytes,
    sha256,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    retry_count,
    last_error,
    version
)
VALUES
(
    @id,
    @company_id,
    @server_id,
    @client_local_id,

    @transport_comment_id,
    @original_file_name,
    @stored_file_name,
    NULL,
    @content_type,
    @size_bytes,
    @sha256,

    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,

    0,
    0,
    NULL,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    server_id = excluded.server_id,
    client_local_id = excluded.client_local_id,

    transport_comment_id = excluded.transport_comment_id,
    original_file_name = excluded.original_file_name,
    stored_file_name = excluded.stored_file_name,
    content_type = excluded.content_type,
    size_bytes = excluded.size_bytes,
    sha256 = excluded.sha256,

    created_at_utc = excluded.created_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,

    sync_state = 0,
    retry_count = 0,
    last_error = NULL,
    version = excluded.version;
";

            // An attachment created on this device keeps its existing row, while a foreign one
            // uses the server Id as its local id. Because ?? is used, an empty-string
            // ClientLocalId is kept as the key, whereas the comment upsert also treats a blank
            // value as absent.
            var localId = remote.ClientLocalId ?? remote.Id;

            cmd.Parameters.AddWithValue("@id", localId);
            cmd.Parameters.AddWithValue("@company_id", (object?)companyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@server_id", remote.Id);
            cmd.Parameters.AddWithValue("@client_local_id", localId);

            cmd.Parameters.AddWithValue("@transport_comment_id", remote.TransportCommentId);
            cmd.Parameters.AddWithValue("@original_file_name", remote.OriginalFileName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@stored_file_name", remote.StoredFileName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@content_type", remote.ContentType ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@size_bytes", remote.SizeBytes);
            cmd.Parameters.AddWithValue("@sha256", remote.Sha256 ?? (object)DBNull.Value);

            cmd.Parameters.AddWithValue("@created_at_utc", remote.CreatedAtUtc.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", remote.UpdatedAtUtc.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue(
                "@deleted_at_utc",
                remote.DeletedAtUtc?.ToUniversalTime().ToString("o") ?? (object)DBNull.Value);

            cmd.Parameters.AddWithValue("@version", remote.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Records where the file for an attachment lives. localPath is resolved only to check that the
    /// file exists, and the unresolved value is what gets stored, without ToStoredPath. Throws
    /// FileNotFoundException when the file is missing and InvalidOperationException when no
    /// non-deleted row matches.
    /// </summary>
    public async Task SetTransportAttachmentLocalPathAsync(string attachmentLocalId, string localPath)
    {
        if (string.IsNullOrWhiteSpace(attachmentLocalId))
            throw new ArgumentException("attachmentLocalId is required.", nameof(attachmentLocalId));

        if (string.IsNullOrWhiteSpace(localPath))
            throw new ArgumentException("localPath is required.", nameof(localPath));

        string resolvedPath = AttachmentStoragePath.Resolve(localPath);
        if (!File.Exists(resolvedPath))
            throw new FileNotFoundException("Transport attachment file was not found.", resolvedPath);

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
UPDATE transport_attachments
SET
    local_path = @local_path
WHERE id = @id
  AND deleted_at_utc IS NULL;";
        cmd.Parameters.AddWithValue("@id", attachmentLocalId);
        cmd.Parameters.AddWithValue("@local_path", localPath);

        var updated = await cmd.ExecuteNonQueryAsync();
        if (updated == 0)
            throw new InvalidOperationException(
                $"Transport attachment was not found locally: {attachmentLocalId}");
    }




    /// <summary>
    /// Returns the non-deleted comments of one request, or an empty array if there are none. The
    /// methods here store every timestamp as a UTC "o" string, so ordering that text matches
    /// chronological order, and id breaks ties between equal timestamps.
    /// </summary>
    public async Task<TransportCommentRow[]> GetTransportCommentsForRequestAsync(
        string transportRequestId)
    {
        var rows = new List<TransportCommentRow>();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT
    id,
    transport_request_id,
    author_user_id,
    content,
    created_at_utc
FROM transport_comments
WHERE transport_request_id = @transport_request_id
  AND deleted_at_utc IS NULL
ORDER BY created_at_utc, id;";

        cmd.Parameters.AddWithValue("@transport_request_id", transportRequestId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // GetString throws if any selected column holds NULL.
            rows.Add(new TransportCommentRow
            {
                Id = reader.GetString(0),
                TransportRequestId = reader.GetString(1),
                AuthorUserId = reader.GetString(2),
                Content = reader.GetString(3),
                CreatedAtUtc = ParseUtcDateTime(reader.GetString(4)),
            });
        }

        return rows.ToArray();
    }

    /// <summary>
    /// Lists the server ids of non-deleted transport requests, de-duplicated and sorted. Requests
    /// that have no server_id yet are left out.
    /// </summary>
    public async Task<string[]> GetTransportRequestServerIdsAsync()
    {
        var result = new List<string>();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT DISTINCT server_id
FROM transport_requests
WHERE deleted_at_utc IS NULL
  AND server_id IS NOT NULL
ORDER BY server_id;";

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));

        return result.ToArray();
    }

    /// <summary>
    /// Creates a comment on a request locally and queues it. It validates the content, reads the
    /// acting company and user from the latest session, and requires the request to have a
    /// server_id within that company. Only then does it insert the row with sync_state 1 and
    /// enqueue the create. The reads and the insert share one connection but no transaction.
    /// </summary>
    public async Task<string> CreateTransportCommentLocalAsync(
        string transportRequestId,
        string content)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        // Null content becomes "" and is rejected, as is whitespace-only content. Content is
        // stored trimmed, so "  hi \n" is saved as "hi".
        content = content?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Comment content is required.", nameof(content));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";
        string userId = "";
        string serverTransportRequestId = "";

        await using (var cmdSession = conn.CreateCommand())
        {
            // The non-deleted session with the latest updated_at_utc supplies the company and
            // author. If no row exists, both stay empty and the check below throws.
            cmdSession.CommandText = @"
SELECT
    company_id,
    user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            await using var reader = await cmdSession.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                companyId = reader.IsDBNull(reader.GetOrdinal("company_id"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("company_id"));

                userId = reader.IsDBNull(reader.GetOrdinal("user_id"))
                    ? ""
                    : reader.GetString(reader.GetOrdinal("user_id"));
            }
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        if (string.IsNullOrWhiteSpace(userId))
            throw new InvalidOperationException("No active session or UserId.");

        // The lookup is scoped to the session's company, so a request that belongs to another
        // company yields no server id and the create is refused.
        await using (var serverIdCmd = conn.CreateCommand())
        {
            serverIdCmd.CommandText = @"
SELECT server_id
FROM transport_requests
WHERE company_id = @company_id
  AND id = @transport_request_id
  AND deleted_at_utc IS NULL
LIMIT 1;";

            serverIdCmd.Parameters.AddWithValue("@company_id", companyId);
            serverIdCmd.Parameters.AddWithValue("@transport_request_id", transportRequestId);

            var value = await serverIdCmd.ExecuteScalarAsync();
            // A missing row gives null, and a NULL server_id gives DBNull, whose ToString is
            // empty. Both end up as "" and fail the check below.
            serverTransportRequestId = value?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(serverTransportRequestId))
            throw new InvalidOperationException("Transport request has no server_id yet.");

        var id = Guid.NewGuid().ToString();
        var nowUtc = DateTime.UtcNow.ToString("o");

        await using (var insertCmd = conn.CreateCommand())
        {
            insertCmd.CommandText = @"
INSERT INTO transport_comments
(
    id,
    company_id,
    server_id,
    client_local_id,

    transport_request_id,
    author_user_id,
    content,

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
    NULL,
    @client_local_id,

    @transport_request_id,
    @author_user_id,
    @content,

    @created_at_utc,
    @updated_at_utc,
    NULL,

    1,
    1
);";

            insertCmd.Parameters.AddWithValue("@id", id);
            insertCmd.Parameters.AddWithValue("@company_id", companyId);
            insertCmd.Parameters.AddWithValue("@client_local_id", id);

            insertCmd.Parameters.AddWithValue("@transport_request_id", transportRequestId);
            insertCmd.Parameters.AddWithValue("@author_user_id", userId);
            insertCmd.Parameters.AddWithValue("@content", content);

            insertCmd.Parameters.AddWithValue("@created_at_utc", nowUtc);
            insertCmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);

            await insertCmd.ExecuteNonQueryAsync();
        }

        // The payload carries the request's server id rather than the local transportRequestId,
        // which is why the create is refused until the request has synced.
        var payload = new
        {
            clientLocalId = id,
            TransportRequestId = serverTransportRequestId,
            authorUserId = userId,
            content,
        };

        await EnqueueSyncOperationAsync("transport_comment", id, "create", payload);

        return id;
    }

    /// <summary>
    /// Merges server comments in one transaction, keyed on ClientLocalId when it is not blank and
    /// otherwise on the server Id. On a conflict, transport_request_id keeps its existing value, so
    /// a comment created here stays linked to its local request id. New rows take
    /// remote.TransportRequestId as given. Unlike the attachment upsert, company_id comes from each
    /// remote item.
    /// </summary>
    public async Task UpsertTransportCommentsAsync(
        IEnumerable<TransportCommentApiDto> remoteComments)
    {
        ArgumentNullException.ThrowIfNull(remoteComments);

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();

        foreach (var remote in remoteComments)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = (SqliteTransaction)tx;

            cmd.CommandText = @"
INSERT INTO transport_comments
(
    id,
    company_id,
    server_id,
    client_local_id,

    transport_request_id,
    author_user_id,
    content,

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
    @server_id,
    @client_local_id,

    @transport_request_id,
    @author_user_id,
    @content,

    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,

    0,
    @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    server_id = excluded.server_id,
    client_local_id = excluded.client_local_id,

    transport_request_id = transport_comments.transport_request_id,
    author_user_id = excluded.author_user_id,
    content = excluded.content,

    created_at_utc = excluded.created_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,

    sync_state = 0,
    version = excluded.version;
";

            var localId = string.IsNullOrWhiteSpace(remote.ClientLocalId)
                ? remote.Id
                : remote.ClientLocalId!;

            cmd.Parameters.AddWithValue("@id", localId);
            cmd.Parameters.AddWithValue("@company_id", remote.CompanyId);
            cmd.Parameters.AddWithValue("@server_id", remote.Id);
            cmd.Parameters.AddWithValue("@client_local_id", localId);

            cmd.Parameters.AddWithValue("@transport_request_id", remote.TransportRequestId);
            cmd.Parameters.AddWithValue("@author_user_id", remote.AuthorUserId);
            // Null content is stored as "", so GetTransportCommentsForRequestAsync never reads a
            // NULL content from a row written here.
            cmd.Parameters.AddWithValue("@content", remote.Content ?? "");

            cmd.Parameters.AddWithValue("@created_at_utc", remote.CreatedAtUtc.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", remote.UpdatedAtUtc.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue(
                "@deleted_at_utc",
                remote.DeletedAtUtc?.ToUniversalTime().ToString("o") ?? (object)DBNull.Value);

            cmd.Parameters.AddWithValue("@version", remote.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }



    /// <summary>
    /// Parses a stored timestamp with the invariant culture. Text without an offset is taken as
    /// UTC, and text with an offset is converted to UTC. Unparseable text yields DateTime.MinValue
    /// with Utc kind instead of throwing, so one bad row does not stop a comment list from loading.
    /// </summary>
    private static DateTime ParseUtcDateTime(string value)
    {
        if (DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed))
        {
            // SpecifyKind guarantees that the returned value carries the Utc kind.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
    }
}
