/*
 * Both methods do local SQLite maintenance for the company of the most recently updated
 * non-deleted session row. Each opens its own connection to DbPath and reads that company id
 * before doing anything else. One soft-deletes sync queue jobs that have stayed at sync_state 1
 * for at least five minutes, stores a recovery message in last_error and returns the number of
 * rows changed. The other patches a ticket's fields in place, leaves unspecified fields untouched
 * and reports whether a live ticket matched.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using static Fennorio.Services.ApiClient;
using Fennorio.Services.Attachments;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<int> SoftDeleteStaleSendingSyncQueueJobsAsync()
    {
        await using var connection = new SqliteConnection($"Data Source={DbPath}");
        await connection.OpenAsync();

        var companyId = "";

        // The newest non-deleted session decides the company; a missing row or NULL value becomes
        // an empty string, which raises the exception below.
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

        // Both timestamps are round-trip UTC strings in the same format, so the text comparison in
        // the WHERE clause follows time order. Example: a job last updated at 10:00 is caught by a
        // run at 10:05 or later.
        var now = DateTime.UtcNow.ToString("o");

        // SENDING is only valid while the app is actively running.
        // If it remains SENDING after an app close/crash, it must not remain locked forever.
        // The operation is not automatically re-sent here.
        var staleBeforeUtc = DateTime.UtcNow.AddMinutes(-5).ToString("o");

        await using var markCmd = connection.CreateCommand();
        // Matched rows get deleted_at_utc and updated_at_utc set to now, so the deleted_at_utc IS
        // NULL filter makes a repeat run skip them.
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

        // The failure is logged, then rethrown so callers still receive the exception.
        try
        {
            return await markCmd.ExecuteNonQueryAsync();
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
        // COALESCE keeps the stored value wherever the argument is null, so callers pass only the
        // fields to change, and no column can be cleared to NULL here. Each matched call still
        // stamps updated_at_utc and sets sync_state to 1, even when all five fields are null.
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
        // False means no live ticket with this id exists under the session's company; database
        // errors surface as exceptions instead.
        return affected > 0;
    }

}
