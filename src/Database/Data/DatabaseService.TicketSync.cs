/*
 * Writes server data and locally captured attachments into the local SQLite database. Three public
 * methods only forward tickets, attachments and file downloads to the methods that implement them.
 * UpsertNotesAsync writes every pulled note inside one transaction, keyed by the client-side id,
 * so the server's copy of a note made on this device replaces its local row.
 * CreateAttachmentLocalAsync inserts a pending attachment row, closes that connection, and then
 * queues an attachments/create job through EnqueueSyncOperationAsync.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Services;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Data;

public partial class DatabaseService
{
    // joined: the bodies are UpsertTicketsFromServerAsync (DatabaseService.ServerTickets.cs), ImportRemoteAttachmentsAsync
    // (DatabaseService.AttachmentImport.cs) and EnsureAttachmentExistsLocallyAsync (DatabaseService.AttachmentFiles.cs)
    public Task UpsertTicketsAsync(IEnumerable<TicketApiDto> tickets) => UpsertTicketsFromServerAsync(tickets);

    public Task UpsertAttachmentsAsync(IEnumerable<AttachmentApiDto> attachments) => ImportRemoteAttachmentsAsync(attachments);

    public Task EnsureAttachmentFileDownloadedAsync(ApiClient api, string attachmentId, string fileName)
        => EnsureAttachmentExistsLocallyAsync(api, attachmentId, fileName);

    //--------------------------------------------
    // Notes pulled from the server; a local note (same client_local_id) is confirmed in place
    //--------------------------------------------
    public async Task UpsertNotesAsync(IEnumerable<NoteApiDto> notes)
    {
        // The company id is read once and applied to every note in the batch.
        var companyId = await GetActiveCompanyIdAsync();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();
        // If any write throws, the transaction is disposed without a commit and none of the
        // batch's notes are kept.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync();

        // A null collection is treated as empty, which commits an empty transaction.
        foreach (var n in notes ?? Enumerable.Empty<NoteApiDto>())
        {
            // A blank ClientLocalId falls back to the server id. For example, ClientLocalId "" and
            // Id "n7" store "n7" in both columns.
            var clientLocalId = string.IsNullOrWhiteSpace(n.ClientLocalId) ? n.Id : n.ClientLocalId;

            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The conflict target is id, and client_local_id is not updated. sync_state is forced
            // to 0, and version is copied from the server rather than incremented.
            cmd.CommandText = @"
INSERT INTO notes (
    id, client_local_id, company_id, entity_type, entity_id, content, created_by_user_id,
    created_at_utc, updated_at_utc, deleted_at_utc, sync_state, version
)
VALUES (
    @id, @client_local_id, @company_id, @entity_type, @entity_id, @content, @created_by_user_id,
    @created_at_utc, @updated_at_utc, @deleted_at_utc, 0, @version
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    entity_type = excluded.entity_type,
    entity_id = excluded.entity_id,
    content = excluded.content,
    created_by_user_id = excluded.created_by_user_id,
    created_at_utc = excluded.created_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,
    sync_state = 0,
    version = excluded.version;";

            // a note made on this device has id = client_local_id
            cmd.Parameters.AddWithValue("@id", clientLocalId);
            cmd.Parameters.AddWithValue("@client_local_id", clientLocalId);
            cmd.Parameters.AddWithValue("@company_id", (object?)companyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entity_type", n.EntityType);
            cmd.Parameters.AddWithValue("@entity_id", n.EntityId);
            // Null content becomes an empty string.
            cmd.Parameters.AddWithValue("@content", n.Content ?? "");
            cmd.Parameters.AddWithValue("@created_by_user_id", (object?)n.UserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@created_at_utc", n.CreatedAtUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@updated_at_utc", n.UpdatedAtUtc.ToString("o"));
            // A null DeletedAtUtc is stored as NULL, which on an update also clears an earlier
            // local deletion.
            cmd.Parameters.AddWithValue("@deleted_at_utc", n.DeletedAtUtc.HasValue ? n.DeletedAtUtc.Value.ToString("o") : DBNull.Value);
            cmd.Parameters.AddWithValue("@version", n.Version);

            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    //--------------------------------------------
    // Ticket photo taken on this device: local row (Pending) + sync_queue attachments/create
    //--------------------------------------------
    public async Task<string> CreateAttachmentLocalAsync(
        string ticketId,
        string localPath,
        string fileName,
        string? mimeType,
        long fileSize,
        string? uploadedByUserId,
        string attachmentLocalId)
    {
        // Both checks run before any database work, so invalid input leaves neither a row nor a
        // queue job.
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));
        if (string.IsNullOrWhiteSpace(localPath))
            throw new ArgumentException("localPath is required.", nameof(localPath));

        // The same value becomes the row id, the client_local_id and the queue entity id. A blank
        // attachmentLocalId gets a fresh GUID.
        var id = string.IsNullOrWhiteSpace(attachmentLocalId) ? Guid.NewGuid().ToString() : attachmentLocalId;
        var companyId = await GetActiveCompanyIdAsync();
        // An explicit uploader takes precedence. Otherwise the active user is looked up, and null
        // is stored as SQL NULL.
        var userId = uploadedByUserId ?? await GetActiveUserIdAsync();
        var nowUtc = DateTime.UtcNow.ToString("o");

        // The using block closes this connection before the queue insert opens its own. The two
        // writes are not in one transaction, so if the enqueue throws, the pending row stays
        // without a job.
        await using (var conn = new SqliteConnection($"Data Source={DbPath}"))
        {
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            // The row starts with sync_state 1, retry_count 0 and version 1, unlike pulled rows,
            // which get sync_state 0.
            cmd.CommandText = @"
INSERT INTO attachments (
    id, company_id, ticket_id, created_by_user_id, file_name, content_type,
    local_path, client_local_id, size_bytes,
    created_at_utc, updated_at_utc, sync_state, retry_count, version
)
VALUES (
    @id, @company_id, @ticket_id, @created_by_user_id, @file_name, @content_type,
    @local_path, @client_local_id, @size_bytes,
    @now, @now, 1, 0, 1
);";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@company_id", (object?)companyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ticket_id", ticketId);
            cmd.Parameters.AddWithValue("@created_by_user_id", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@file_name", (object?)fileName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@content_type", (object?)mimeType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@local_path", localPath);
            cmd.Parameters.AddWithValue("@client_local_id", id);
            cmd.Parameters.AddWithValue("@size_bytes", fileSize);
            cmd.Parameters.AddWithValue("@now", nowUtc);

            await cmd.ExecuteNonQueryAsync();
        }

        // read by SyncQueueWorker (AttachmentCreatePayload)
        await EnqueueSyncOperationAsync(
            "attachments",
            id,
            "create",
            new
            {
                AttachmentId = id,
                TicketId = ticketId,
                ClientLocalId = id,
                LocalPath = localPath,
                FileName = fileName,
                ContentType = mimeType,
                SizeBytes = fileSize,
                Sha256 = (string?)null
            });

        // The returned id equals the AttachmentId and ClientLocalId in the queued payload, so a
        // caller can match the local row to the later upload.
        return id;
    }
}
