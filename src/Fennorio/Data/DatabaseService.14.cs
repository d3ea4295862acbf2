using Microsoft.Data.Sqlite;
using System.Text.Json;
using Fennorio.Services.ApiClient;
using Fennorio.Services.Attachments;
using Fennorio.Services.Changes;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<int> SoftDeleteStaleSendingSyncQueueJobsAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        var companyId = "";

        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var result = await cmd.ExecuteScalarAsync();
            companyId = result?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        var now = DateTime.UtcNow.ToString("o");

        // SENDING is only valid while the app is actively running.
        // If it remains SENDING after an app close/crash, it must not remain locked forever.
        // The operation is not automatically re-sent here.
        var staleBeforeUtc = DateTime.UtcNow.AddMinutes(-5).ToString("o");

        await using var markCmd = connection.CreateCommand();
        markCmd.CommandText = @"
UPDATE sync_queue
SET
    last_error = @last_error,
    deleted_at_utc = @now_utc,
    updated_at_utc = @now_utc
WHERE company_id = @company_id
  AND deleted_at_utc IS NULL
  AND sync_state = 1
  AND updated_at_utc <= @stale_before_utc;";

        markCmd.Parameters.AddWithValue("@company_id", companyId);
        markCmd.Parameters.AddWithValue("@now_utc", now);
        markCmd.Parameters.AddWithValue("@stale_before_utc", staleBeforeUtc);
        markCmd.Parameters.AddWithValue("@last_error", "Recovered after interrupted synchronization. The operation was not resent automatically.");

        try
        {
            var affected = await markCmd.ExecuteNonQueryAsync();

            return affected;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "DatabaseService.SoftDeleteStaleSendingSyncQueueJobsAsync failed.");
            throw;
        }
    }

    public async Task<bool> TryUpdateTicketLocalAsync(
        string ticketId,
        string? assignedToUserId,
        int? status,
        string? title,
        string? description,
        int? priority)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));

        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        var companyId = "";

        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var result = await cmd.ExecuteScalarAsync();
            companyId = result?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        var now = DateTime.UtcNow.ToString("o");

        await using var updateCmd = connection.CreateCommand();
        updateCmd.CommandText = @"
UPDATE tickets
SET
    assigned_to_user_id = COALESCE(@assigned_to_user_id, assigned_to_user_id),
    status = COALESCE(@status, status),
    title = COALESCE(@title, title),
    description = COALESCE(@description, description),
    priority = COALESCE(@priority, priority),
    updated_at_utc = @updated_at_utc,
    sync_state = 1
WHERE company_id = @company_id
  AND id = @ticket_id
  AND deleted_at_utc IS NULL;";

        updateCmd.Parameters.AddWithValue("@assigned_to_user_id", (object?)assignedToUserId ?? DBNull.Value);
        updateCmd.Parameters.AddWithValue("@status", (object?)status ?? DBNull.Value);
        updateCmd.Parameters.AddWithValue("@title", (object?)title ?? DBNull.Value);
        updateCmd.Parameters.AddWithValue("@description", (object?)description ?? DBNull.Value);
        updateCmd.Parameters.AddWithValue("@priority", (object?)priority ?? DBNull.Value);
        updateCmd.Parameters.AddWithValue("@updated_at_utc", now);
        updateCmd.Parameters.AddWithValue("@company_id", companyId);
        updateCmd.Parameters.AddWithValue("@ticket_id", ticketId);

        var affected = await updateCmd.ExecuteNonQueryAsync();
        return affected > 0;
    }

    public async Task ReplaceTicketAttachmentsFromRemoteAsync(
    IEnumerable<AttachmentApiDto> remoteAttachments)
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        var companyId = "";

        await using (var sessionCommand = connection.CreateCommand())
        {
            sessionCommand.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            var result = await sessionCommand.ExecuteScalarAsync();
            companyId = result?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session/company.");

        await using var transaction = await connection.BeginTransactionAsync();

        var nowUtc = DateTime.UtcNow.ToString("o");

        try
        {
            foreach (var attachment in remoteAttachments)
            {
                if (string.IsNullOrWhiteSpace(attachment.Id))
                    continue;

                if (!string.Equals(attachment.RelatedEntityType, AttachmentRelatedEntityTypes.Ticket, StringComparison.OrdinalIgnoreCase))
                    continue;

                var existingLocalPath = await GetLocalPathForAttachmentAsync(connection, transaction, attachment.Id);
                if (string.IsNullOrWhiteSpace(existingLocalPath))
                    continue;

                var extension = Path.GetExtension(existingLocalPath).TrimStart('.').ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(extension))
                    extension = string.IsNullOrWhiteSpace(attachment.MimeType) ? "bin" : "bin";

                var folder =
                    BelbeTo.DoublePm.Shared.Attachments.AttachmentClassificationHelper.GetTargetLocationFolder(
                        attachment.AttachmentCategory,
                        extension);

                var localAttachmentId = string.IsNullOrWhiteSpace(attachment.ClientAttachmentId)
                    ? Guid.NewGuid().ToString()
                    : attachment.ClientAttachmentId;

                if (!string.Equals(localAttachmentId, attachment.Id, StringComparison.Ordinal))
                {
                    await using var replaceMarkerCommand = connection.CreateCommand();
                    replaceMarkerCommand.Transaction = (SqliteTransaction)transaction;
                    replaceMarkerCommand.CommandText = @"
UPDATE sync_queue
SET
    entity_id = @new_entity_id,
    updated_at_utc = @updated_at_utc,
    sync_state = 0
WHERE company_id = @company_id
  AND entity = 'attachment'
  AND operation = 1
  AND entity_id = @old_entity_id
  AND deleted_at_utc IS NULL;";

                    replaceMarkerCommand.Parameters.AddWithValue("@new_entity_id", localAttachmentId);
                    replaceMarkerCommand.Parameters.AddWithValue("@old_entity_id", attachment.Id);
                    replaceMarkerCommand.Parameters.AddWithValue("@company_id", companyId);
                    replaceMarkerCommand.Parameters.AddWithValue("@updated_at_utc", nowUtc);
                    await replaceMarkerCommand.ExecuteNonQueryAsync();
                }

                await using var updateCommand = connection.CreateCommand();
                updateCommand.Transaction = (SqliteTransaction)transaction;
                updateCommand.CommandText = @"
UPDATE attachments
SET
    sync_state = 0,
    last_sync_error = NULL,
    deleted_at_utc = @deleted_at_utc,

    original_file_name = @original_file_name,
    extension = @extension,
    mime_type = @mime_type,
    size_bytes = @size_bytes,

    sha256 = @sha256,
    small_sha256 = @small_sha256,
    type_order_group = @type_order_group,
    location_folder = @location_folder,

    note_file_name = COALESCE(@note_file_name, note_file_name),
    note_size_bytes = COALESCE(@note_size_bytes, note_size_bytes),
    note_sha256 = COALESCE(@note_sha256, note_sha256),

    original_source = @original_source,
    original_source_url = @original_source_url,

    thumbnail_path = COALESCE(@thumbnail_path, thumbnail_path),
    thumbnail_sha256 = COALESCE(@thumbnail_sha256, thumbnail_sha256),

    metadata_json = @metadata_json,
    notes = @notes,

    original_taken_at_utc = @original_taken_at_utc,
    created_at_utc = @created_at_utc,
    updated_at_utc = @updated_at_utc
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL;";

                updateCommand.Parameters.AddWithValue("@original_file_name", attachment.OriginalFileName);
                updateCommand.Parameters.AddWithValue("@extension", extension);
                updateCommand.Parameters.AddWithValue("@mime_type", (object?)attachment.MimeType ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@size_bytes", attachment.SizeBytes);
                updateCommand.Parameters.AddWithValue("@sha256", (object?)attachment.Sha256 ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@small_sha256", (object?)attachment.SmallSha256 ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@type_order_group", attachment.TypeOrderGroup);
                updateCommand.Parameters.AddWithValue("@location_folder", (object?)folder ?? DBNull.Value);

                updateCommand.Parameters.AddWithValue("@note_file_name", (object?)attachment.NoteFileName ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@note_size_bytes", (object?)attachment.NoteSizeBytes ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@note_sha256", (object?)attachment.NoteSha256 ?? DBNull.Value);

                updateCommand.Parameters.AddWithValue("@original_source", attachment.OriginalSource);
                updateCommand.Parameters.AddWithValue("@original_source_url", (object?)attachment.OriginalSourceUrl ?? DBNull.Value);

                updateCommand.Parameters.AddWithValue("@thumbnail_path", (object?)attachment.ThumbnailPath ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@thumbnail_sha256", (object?)attachment.ThumbnailSha256 ?? DBNull.Value);

                updateCommand.Parameters.AddWithValue("@metadata_json", (object?)attachment.MetadataJson ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@notes", (object?)attachment.Notes ?? DBNull.Value);

                updateCommand.Parameters.AddWithValue("@original_taken_at_utc", (object?)attachment.OriginalTakenAtUtc ?? DBNull.Value);
                updateCommand.Parameters.AddWithValue("@created_at_utc", attachment.CreatedAtUtc);
                updateCommand.Parameters.AddWithValue("@updated_at_utc", attachment.UpdatedAtUtc);
                updateCommand.Parameters.AddWithValue("@deleted_at_utc", (object?)attachment.DeletedAtUtc ?? DBNull.Value);

                updateCommand.Parameters.AddWithValue("@company_id", companyId);
                updateCommand.Parameters.AddWithValue("@id", attachment.Id);

                await updateCommand.ExecuteNonQueryAsync();
            }

            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }
}
