/*
 * Stores a new transport attachment draft in the local SQLite database and returns its id. The
 * method resolves the company from the most recently updated non-deleted session row. It then
 * checks that the target transport comment belongs to that company and is not deleted, and that
 * the file exists on disk. It inserts the attachment row with the file path relative to the app
 * data directory. Only after that insert does it queue a "create" sync operation carrying the same
 * values.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using Fennorio.Services;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<string> SaveTransportAttachmentDraftAsync(
        string transportCommentId,
        string localPath,
        string? attachmentLocalId = null,
        string? originalFileName = null,
        string? contentType = null,
        long sizeBytes = 0,
        string? sha256 = null)
    {
        string transportAttachmentId;

        if (string.IsNullOrWhiteSpace(transportCommentId))
            throw new ArgumentException("transportCommentId is required.", nameof(transportCommentId));

        if (string.IsNullOrWhiteSpace(localPath))
            throw new ArgumentException("localPath is required.", nameof(localPath));

        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        // Stays empty when the session table has no non-deleted row or that row's company_id is
        // NULL, which triggers the exception below.
        var companyId = "";

        await using (var getCompanyCommand = connection.CreateCommand())
        {
            getCompanyCommand.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            companyId = (await getCompanyCommand.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var validateCommand = connection.CreateCommand())
        {
            // The count is scoped to the session's company, so a comment id that exists only under
            // another company, or is soft-deleted, is treated as not found.
            validateCommand.CommandText = @"
SELECT COUNT(1)
FROM transport_comments
WHERE company_id = @company_id
  AND id = @transport_comment_id
  AND deleted_at_utc IS NULL;";

            validateCommand.Parameters.AddWithValue("@company_id", companyId);
            validateCommand.Parameters.AddWithValue("@transport_comment_id", transportCommentId);

            var exists = Convert.ToInt32(await validateCommand.ExecuteScalarAsync());

            if (exists == 0)
                throw new InvalidOperationException("Transport comment was not found locally.");
        }

        // A null or whitespace attachmentLocalId gets a fresh GUID string; otherwise the caller's
        // value is used as is, both for id and client_local_id.
        var id = string.IsNullOrWhiteSpace(attachmentLocalId)
            ? Guid.NewGuid().ToString()
            : attachmentLocalId;

        // Runs after the database checks but before any write, so a missing file leaves no row and
        // no queued operation.
        if (!File.Exists(localPath))
            throw new FileNotFoundException("Transport attachment file was not found.", localPath);

        // For example, AppDataDirectory "/data/app" and localPath "/data/app/att/a.jpg" give
        // "att/a.jpg".
        var relativePath = Path.GetRelativePath(FileSystem.AppDataDirectory, localPath);
        // Round-trip ISO 8601 text, reused so created_at_utc and updated_at_utc hold the identical
        // value.
        var now = DateTime.UtcNow.ToString("o");

        await using (var command = connection.CreateCommand())
        {
            // server_id, stored_file_name, deleted_at_utc and last_error start as NULL, and a new
            // draft always gets sync_state 1, retry_count 0 and version 1 from these literals.
            command.CommandText = @"
INSERT INTO transport_attachments
(
    id,
    company_id,

    server_id,
    client_local_id,

    transport_comment_id,

    original_file_name,
    stored_file_name,
    content_type,

    size_bytes,
    sha256,

    local_path,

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
    NULL,
    @content_type,

    @size_bytes,
    @sha256,

    @local_path,

    @created_at_utc,
    @updated_at_utc,
    NULL,

    1,
    0,
    NULL,

    1
);";

            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@company_id", companyId);
            command.Parameters.AddWithValue("@client_local_id", id);

            command.Parameters.AddWithValue("@transport_comment_id", transportCommentId);

            // Optional arguments that are null are passed as DBNull so the columns hold SQL NULL.
            command.Parameters.AddWithValue(
                "@original_file_name",
                (object?)originalFileName ?? DBNull.Value);

            command.Parameters.AddWithValue(
                "@content_type",
                (object?)contentType ?? DBNull.Value);

            command.Parameters.AddWithValue("@size_bytes", sizeBytes);

            command.Parameters.AddWithValue(
                "@sha256",
                (object?)sha256 ?? DBNull.Value);

            command.Parameters.AddWithValue("@local_path", relativePath);
            command.Parameters.AddWithValue("@created_at_utc", now);
            command.Parameters.AddWithValue("@updated_at_utc", now);

            await command.ExecuteNonQueryAsync();

            // Mirrors the inserted values, including the relative path rather than the caller's
            // localPath.
            var payload = new
            {
                Id = id,
                TransportCommentId = transportCommentId,
                ClientLocalId = id,
                LocalPath = relativePath,
                OriginalFileName = originalFileName,
                ContentType = contentType,
                SizeBytes = sizeBytes,
                Sha256 = sha256
            };

            // Called only after the insert completes, so the queued create refers to a row that is
            // already stored under the same id.
            await EnqueueSyncOperationAsync(
                entityType: "transport_attachment",
                entityId: id,
                operationType: "create",
                request: payload);

            transportAttachmentId = id;
        }

        return transportAttachmentId;
    }
}
