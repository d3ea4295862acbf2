/*
 * Builds timeline entries for one ticket's attachments from the local SQLite database. It opens
 * its own connection and takes the company and user ids from the most recently updated session row
 * that is not deleted. It then reads that company's undeleted attachments for the ticket, oldest
 * first, and maps each row to an attachment item flagged as the current user's own when the
 * creator id matches.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Fennorio.Models;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<TicketTimelineItem[]> GetTicketAttachmentsTimelineAsync(string ticketId)
    {
        // A null or blank ticket id returns an empty array without opening a connection.
        if (string.IsNullOrWhiteSpace(ticketId))
            return Array.Empty<TicketTimelineItem>();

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
            // Both a missing row and a NULL column end up as an empty string, and either case
            // throws below.
            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        // An empty user id does not throw; it only makes every item's IsMine false.
        var currentUserId = "";
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            currentUserId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        var items = new List<TicketTimelineItem>();

        await using var command = connection.CreateCommand();
        // Sorting by id after the timestamp keeps rows with equal timestamps in a stable order.
        command.CommandText = @"
SELECT
    id,
    local_path,
    file_name,
    created_at_utc,
    created_by_user_id
FROM attachments
WHERE company_id = @company_id
  AND ticket_id = @ticket_id
  AND deleted_at_utc IS NULL
ORDER BY created_at_utc ASC, id ASC;";
        command.Parameters.AddWithValue("@company_id", companyId);
        command.Parameters.AddWithValue("@ticket_id", ticketId);

        await using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            var createdRaw = reader.IsDBNull(reader.GetOrdinal("created_at_utc")) ? null : reader.GetString(reader.GetOrdinal("created_at_utc"));
            DateTime createdUtc;
            // A timestamp with no zone is read as UTC, and one with an offset is converted to UTC.
            if (!string.IsNullOrWhiteSpace(createdRaw) &&
                DateTime.TryParse(createdRaw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                createdUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }
            else
            {
                // A missing or unparsable timestamp becomes DateTime.MinValue instead of failing
                // the whole read.
                createdUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }

            var localPath = reader.IsDBNull(reader.GetOrdinal("local_path")) ? null : reader.GetString(reader.GetOrdinal("local_path"));
            var fileName = reader.IsDBNull(reader.GetOrdinal("file_name")) ? null : reader.GetString(reader.GetOrdinal("file_name"));
            var createdByUserId = reader.IsDBNull(reader.GetOrdinal("created_by_user_id")) ? null : reader.GetString(reader.GetOrdinal("created_by_user_id"));
            // The match ignores case, and a NULL creator never matches because the current id is
            // known not to be blank here.
            var isMine = !string.IsNullOrWhiteSpace(currentUserId) &&
                         string.Equals(createdByUserId, currentUserId, StringComparison.OrdinalIgnoreCase);

            // Id and AttachmentId both carry the row id, and a missing file name falls back to a
            // fixed label.
            items.Add(new TicketTimelineItem
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                ItemType = "attachment",
                Text = fileName ?? "Снимка",
                AttachmentId = reader.GetString(reader.GetOrdinal("id")),
                ImagePath = localPath,
                TimestampUtc = createdUtc,
                IsMine = isMine,
                IsSystem = false
            });
        }

        return items.ToArray();
    }
}
