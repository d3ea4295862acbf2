using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Fennorio.Models;

namespace Fennorio.Data;

public partial class DatabaseService
{
    public async Task<TicketDetailHeaderRow?> GetTicketDetailHeaderAsync(string ticketId)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
            return null;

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
            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = @"
SELECT
    t.id,
    t.ticket_number,
    t.title,
    t.description,
    t.status_code,
    s.display_name_bg AS status_display_name,
    t.priority,
    t.category_code,
    c.display_name_bg AS category_display_name,
    t.assigned_team_id,
    tm.name AS assigned_team_name,
    t.created_by_user_id,
    t.created_at_utc,
    t.updated_at_utc,
    t.due_at_utc,
    t.closed_at_utc,
    t.is_overdue,
    t.source_type,
    t.inventory_number,
    3 AS attachments_count,
    4 AS comments_count
FROM tickets t
LEFT JOIN ticket_statuses s
    ON s.code = t.status_code
LEFT JOIN ticket_categories c
    ON c.code = t.category_code
LEFT JOIN teams tm
    ON tm.id = t.assigned_team_id
WHERE t.company_id = @company_id
  AND t.id = @ticket_id
  AND t.deleted_at_utc IS NULL
LIMIT 1;";

            command.Parameters.AddWithValue("@company_id", companyId);
            command.Parameters.AddWithValue("@ticket_id", ticketId);

            await using var reader = await command.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
                return null;

            string? GetNullableString(string name)
            {
                var ordinal = reader.GetOrdinal(name);
                return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
            }

            DateTime ParseUtc(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

                if (DateTime.TryParse(
                        value,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var parsed))
                {
                    return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                }

                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }

            return new TicketDetailHeaderRow
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                TicketNumber = GetNullableString("ticket_number"),
                Title = GetNullableString("title") ?? "",
                Description = GetNullableString("description"),
                StatusCode = GetNullableString("status_code") ?? "",
                StatusDisplayName = GetNullableString("status_display_name"),
                Priority = GetNullableString("priority"),
                CategoryCode = GetNullableString("category_code"),
                CategoryDisplayName = GetNullableString("category_display_name"),
                AssignedTeamId = GetNullableString("assigned_team_id"),
                AssignedTeamName = GetNullableString("assigned_team_name"),
                CreatedByUserId = GetNullableString("created_by_user_id"),
                CreatedAtUtc = ParseUtc(GetNullableString("created_at_utc")),
                UpdatedAtUtc = ParseUtc(GetNullableString("updated_at_utc")),
                DueAtUtc = string.IsNullOrWhiteSpace(GetNullableString("due_at_utc"))
                    ? null
                    : ParseUtc(GetNullableString("due_at_utc")),
                ClosedAtUtc = string.IsNullOrWhiteSpace(GetNullableString("closed_at_utc"))
                    ? null
                    : ParseUtc(GetNullableString("closed_at_utc")),
                IsOverdue = !reader.IsDBNull(reader.GetOrdinal("is_overdue")) && reader.GetInt64(reader.GetOrdinal("is_overdue")) == 1,
                SourceType = GetNullableString("source_type"),
                InventoryNumber = GetNullableString("inventory_number"),
                AttachmentsCount = (int)reader.GetInt64(reader.GetOrdinal("attachments_count")),
                CommentsCount = (int)reader.GetInt64(reader.GetOrdinal("comments_count"))
            };
        }
    }

    public async Task<TicketTimelineItem[]> GetTicketTimelineAsync(string ticketId)
    {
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
            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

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
            if (!string.IsNullOrWhiteSpace(createdRaw) &&
                DateTime.TryParse(createdRaw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                createdUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }
            else
            {
                createdUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }

            var localPath = reader.IsDBNull(reader.GetOrdinal("local_path")) ? null : reader.GetString(reader.GetOrdinal("local_path"));
            var fileName = reader.IsDBNull(reader.GetOrdinal("file_name")) ? null : reader.GetString(reader.GetOrdinal("file_name"));
            var createdByUserId = reader.IsDBNull(reader.GetOrdinal("created_by_user_id")) ? null : reader.GetString(reader.GetOrdinal("created_by_user_id"));
            var isMine = !string.IsNullOrWhiteSpace(currentUserId) &&
                         string.Equals(createdByUserId, currentUserId, StringComparison.OrdinalIgnoreCase);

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
