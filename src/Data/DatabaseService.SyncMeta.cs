/*
 * Reads sync bookkeeping from the local SQLite database at DbPath, and each method opens its own
 * connection. Both methods first take the company_id of the most recently updated non-deleted
 * session row as the active company. GetSyncMetaValueAsync returns the newest value for a
 * sync_meta key. GetStaleSendingSyncQueueJobsAsync lists that company's sync_queue jobs in state 1
 * that have not been updated for five minutes.
 */
using Microsoft.Maui.Storage;
using Microsoft.Data.Sqlite;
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
        /// <summary>
        /// Throws on a blank key. Returns null when no non-deleted row has that key.
        /// </summary>
        public async Task<string?> GetSyncMetaValueAsync(string syncName)
        {
            if (string.IsNullOrWhiteSpace(syncName))
                throw new ArgumentException("sync_meta key is required.", nameof(syncName));

            await using var connection = new SqliteConnection($"Data Source={DbPath}");
            await connection.OpenAsync();

            // Stays empty when there is no live session, and the first query below then matches
            // the key across every company.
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

                    cmd.Parameters.AddWithValue("@key", syncName);
                }
                else
                {
                    // Rows with a null or blank company_id count as shared. Only the newest row
                    // wins, so a shared row updated later overrides the company's own row.
                    cmd.CommandText = @"
SELECT value
FROM sync_meta
WHERE key = @key
  AND deleted_at_utc IS NULL
  AND (company_id = @company_id OR company_id IS NULL OR TRIM(company_id) = '')
ORDER BY updated_at_utc DESC
LIMIT 1;";

                    cmd.Parameters.AddWithValue("@key", syncName);
                    cmd.Parameters.AddWithValue("@company_id", activeCompanyId);
                }

                var raw = await cmd.ExecuteScalarAsync();
                // A matched row whose value is NULL comes back as DBNull, whose ToString gives an
                // empty string rather than null.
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

            // Unlike the sync_meta lookup, this method has no unscoped fallback and fails without
            // a company.
            if (string.IsNullOrWhiteSpace(activeCompanyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            // The cutoff is compared as text in SQL, so stored updated_at_utc values must use the
            // same round-trip format. For example, at 12:00 the cutoff is 11:55, so a job updated
            // at 11:54 is returned and one updated at 11:56 is not.
            var staleBeforeUtc = DateTime.UtcNow.AddMinutes(-5).ToString("o");
            var stale = new List<StaleSyncQueueJob>();

            await using (var cmd = connection.CreateCommand())
            {
                // Oldest jobs come first, and id breaks ties between equal timestamps.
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
                        // A NULL in any selected column makes GetString or GetInt32 throw, and the
                        // catch below logs and rethrows it.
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
    }
}
