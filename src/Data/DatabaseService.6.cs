using Microsoft.Maui.Storage;
using Microsoft.Data.Sqlite;
using Fennorio.Core;
using Fennorio.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        public async Task<string?> GetSyncMetaValueAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("sync_meta key is required.", nameof(key));

            await using var connection = new SqliteConnection($"Data Source={DbPath}");
            await connection.OpenAsync();

            var activeCompanyId = "";

            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var raw = await cmd.ExecuteScalarAsync();
                activeCompanyId = raw?.ToString() ?? "";
            }

            await using (var cmd = connection.CreateCommand())
            {
                if (string.IsNullOrWhiteSpace(activeCompanyId))
                {
                    cmd.CommandText = @"
SELECT value
FROM sync_meta
WHERE key = @key
  AND deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                    cmd.Parameters.AddWithValue("@key", key);
                }
                else
                {
                    cmd.CommandText = @"
SELECT value
FROM sync_meta
WHERE key = @key
  AND deleted_at_utc IS NULL
  AND (company_id = @company_id OR company_id IS NULL OR TRIM(company_id) = '')
ORDER BY updated_at_utc DESC
LIMIT 1;";

                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@company_id", activeCompanyId);
                }

                var raw = await cmd.ExecuteScalarAsync();
                return raw?.ToString();
            }
        }
        public async Task<StaleSyncQueueJob[]> GetStaleSendingSyncQueueJobsAsync(int maxRows = 25)
        {
            await using var connection = new SqliteConnection($"Data Source={DbPath}");
            await connection.OpenAsync();

            var activeCompanyId = "";

            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var raw = await cmd.ExecuteScalarAsync();
                activeCompanyId = raw?.ToString() ?? "";
            }

            if (string.IsNullOrWhiteSpace(activeCompanyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            var staleBeforeUtc = DateTime.UtcNow.AddMinutes(-5).ToString("o");
            var stale = new List<StaleSyncQueueJob>();

            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT
    id,
    entity_type,
    entity_id,
    operation,
    attempt_count,
    updated_at_utc
FROM sync_queue
WHERE company_id = @company_id
  AND deleted_at_utc IS NULL
  AND sync_state = 1
  AND updated_at_utc <= @stale_before_utc
ORDER BY updated_at_utc ASC, id ASC;";

                cmd.Parameters.AddWithValue("@company_id", activeCompanyId);
                cmd.Parameters.AddWithValue("@stale_before_utc", staleBeforeUtc);

                try
                {
                    await using var reader = await cmd.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        stale.Add(new StaleSyncQueueJob
                        {
                            Id = reader.GetString(0),
                            EntityType = reader.GetString(1),
                            EntityId = reader.GetString(2),
                            Operation = reader.GetString(3),
                            AttemptCount = reader.GetInt32(4),
                            UpdatedAtUtc = reader.GetString(5)
                        });
                    }

                    return stale.ToArray();
                }
                catch (Exception ex)
                {
                    await App.Log.ErrorAsync(ex, "DatabaseService.GetStaleSendingSyncQueueJobsAsync failed.");
                    throw;
                }
            }
        }
        public async Task<TicketTimelineItem[]> GetTicketTimelineAsync(string ticketId)
        {
            var items = new List<TicketTimelineItem>();

            await using var connection = new SqliteConnection($"Data Source={DbPath}");
            await connection.OpenAsync();

            var companyId = "";

            try
            {
                var session = await GetCachedSessionAsync();
                companyId = session?.CompanyId ?? "";
            }
            catch
            {
                return items.ToArray();
            }

            if (string.IsNullOrWhiteSpace(companyId))
                return items.ToArray();

            await using var ticketCmd = connection.CreateCommand();
            ticketCmd.CommandText = @"
SELECT COALESCE(event_uid, '') AS event_uid
FROM tickets
WHERE ticket_uid = @id
  AND company_id = @company_id
LIMIT 1;";

            ticketCmd.Parameters.AddWithValue("@id", ticketId);
            ticketCmd.Parameters.AddWithValue("@company_id", companyId);

            var eventUid = (await ticketCmd.ExecuteScalarAsync() as string) ?? "";

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM (
    SELECT
        tn.created_at_utc AS ts,
        'NOTE' AS kind,
        COALESCE(auth.engineer_fullname, '') AS actor,
        COALESCE(tn.note, '') AS body,
        '' AS extra,
        '#60A5FA' AS color
    FROM ticket_notes tn
    LEFT JOIN tickets t
        ON t.ticket_uid = tn.ticket_uid
    LEFT JOIN tickets et
        ON et.ticket_id = tn.ticket_id
    LEFT JOIN engineers eng
        ON eng.id = COALESCE(NULLIF(tn.engineer_id, 0), et.assigned_engineer_id)
    LEFT JOIN authors auth
        ON auth.id = tn.writer_id
    WHERE tn.deleted_at_utc IS NULL
      AND tn.company_id = @company_id
      AND (
            tn.ticket_uid = @ticket_id
            OR (
                @event_uid <> ''
                AND COALESCE(t.event_uid, et.event_uid, '') = @event_uid
            )
      )

    UNION ALL

    SELECT
        co.occurred_at_utc AS ts,
        'CHECKOUT' AS kind,
        COALESCE(auth.engineer_fullname, '') AS actor,
        COALESCE(co.checkin_note, '') AS body,
        COALESCE(eng.name, '') AS extra,
        '#22D3EE' AS color
    FROM checkouts co
    LEFT JOIN tickets t
        ON t.ticket_uid = co.ticket_uid
    LEFT JOIN tickets et
        ON et.ticket_id = co.ticket_id
    LEFT JOIN engineers eng
        ON eng.id = COALESCE(NULLIF(co.engineer_id, 0), et.assigned_engineer_id)
    LEFT JOIN authors auth
        ON auth.id = co.writer_id
    WHERE co.deleted_at_utc IS NULL
      AND (
            co.ticket_uid = @ticket_id
            OR (
                @event_uid <> ''
                AND COALESCE(t.event_uid, et.event_uid, '') = @event_uid
            )
      )

    UNION ALL

    SELECT
        rr.submitted_at_utc AS ts,
        'REPORT_SUBMITTED' AS kind,
        COALESCE(auth.engineer_fullname, eng.name, '') AS actor,
        COALESCE(rr.late_certification_notes, rr.additional_findings, rr.resolution_summary, '') AS body,
        COALESCE(rr.report_number, '') AS extra,
        '#10B981' AS color
    FROM report_submissions rr
    LEFT JOIN tickets t
        ON t.ticket_uid = rr.ticket_uid
    LEFT JOIN tickets et
        ON et.ticket_id = rr.ticket_id
    LEFT JOIN engineers eng
        ON eng.id = COALESCE(NULLIF(rr.engineer_id, 0), et.assigned_engineer_id)
    LEFT JOIN authors auth
        ON auth.id = rr.writer_id
    WHERE rr.deleted_at_utc IS NULL
      AND rr.company_id = @company_id
      AND (
            rr.ticket_uid = @ticket_id
            OR (
                @event_uid <> ''
                AND COALESCE(t.event_uid, et.event_uid, '') = @event_uid
            )
      )

    UNION ALL

    SELECT
        ta.created_at_utc AS ts,
        'ATTACHMENT' AS kind,
        COALESCE(auth.engineer_fullname, '') AS actor,
        COALESCE(ta.description, ta.file_name, '') AS body,
        '' AS extra,
        '#F472B6' AS color
    FROM ticket_attachments ta
    LEFT JOIN tickets t
        ON t.ticket_uid = ta.ticket_uid
    LEFT JOIN tickets et
        ON et.ticket_id = ta.ticket_id
    LEFT JOIN engineers eng
        ON eng.id = COALESCE(NULLIF(ta.engineer_id, 0), et.assigned_engineer_id)
    LEFT JOIN authors auth
        ON auth.id = ta.writer_id
    WHERE ta.deleted_at_utc IS NULL
      AND ta.company_id = @company_id
      AND (
            ta.ticket_uid = @ticket_id
            OR (
                @event_uid <> ''
                AND COALESCE(t.event_uid, et.event_uid, '') = @event_uid
            )
      )
)
ORDER BY ts DESC
LIMIT 50;";

            cmd.Parameters.AddWithValue("@ticket_id", ticketId);
            cmd.Parameters.AddWithValue("@event_uid", eventUid);
            cmd.Parameters.AddWithValue("@company_id", companyId);

            try
            {
                await using var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    items.Add(new TicketTimelineItem
                    {
                        UtcTimestamp = reader.GetString(0),
                        ActionType = reader.GetString(1),
                        Actor = reader.GetString(2),
                        Value = reader.GetString(3),
                        Extra = reader.GetString(4),
                        Color = reader.GetString(5)
                    });
                }

                return items.ToArray();
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "DatabaseService.GetTicketTimelineAsync failed.");
                throw;
            }
        }
    }
}
