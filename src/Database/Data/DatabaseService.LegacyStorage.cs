/*
 * Moves the database file out of the local application data folder into the app data directory,
 * and reads the active session's expiry. A preference flag guards the move so it is attempted
 * until one call finishes. An exception before the flag is written leaves it unset, so the next
 * call tries again. GetActiveSessionExpiresAtUtcAsync reads from whatever DbPath names, whether or
 * not the move happened.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Fennorio.Data;

public partial class DatabaseService
{
    // Earlier versions kept maintenance.db directly in the local application data folder; move it (with -wal/-shm)
    // into FileSystem.AppDataDirectory once, keeping a copy of the active session until the move has succeeded.
    public async Task RunLegacyStorageUpgradeIfNeededAsync()
    {
        // Once the flag is set, later calls return here without touching the file system.
        if (Preferences.Default.Get(LegacyStorageMigrationCompletedKey, false))
            return;

        var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DbFileName);
        // Moves only when the old file exists, the new one does not, and the two full paths
        // differ. Where both folders resolve to the same place, nothing is moved, but the flag is
        // still set below.
        if (File.Exists(legacyPath) && !File.Exists(DbPath) &&
            !string.Equals(Path.GetFullPath(legacyPath), Path.GetFullPath(DbPath), StringComparison.Ordinal))
        {
            var backupPath = Path.Combine(FileSystem.AppDataDirectory, LegacyMigrationBackupFileName);
            var sessions = new List<Dictionary<string, object?>>();

            // Read-only with pooling off, so disposing this connection closes the legacy file
            // before File.Move runs on it.
            await using (var conn = new SqliteConnection($"Data Source={legacyPath};Mode=ReadOnly;Pooling=False"))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT * FROM session WHERE deleted_at_utc IS NULL;";
                try
                {
                    await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    // Copies every column of each matching row by name, so the backup keeps
                    // whatever schema the legacy file has.
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        var row = new Dictionary<string, object?>();
                        for (var i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        sessions.Add(row);
                    }
                }
                catch (SqliteException)
                {
                    // no session table in the legacy file
                }
            }

            Directory.CreateDirectory(FileSystem.AppDataDirectory);
            // The backup is written before any file moves. If a move throws, the backup stays on
            // disk and the flag stays unset.
            await File.WriteAllTextAsync(backupPath, JsonSerializer.Serialize(sessions)).ConfigureAwait(false);

            // The main file is moved first, then the -wal and -shm companions under matching
            // names, so the database moves together with its write-ahead log.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                if (File.Exists(legacyPath + suffix))
                    File.Move(legacyPath + suffix, DbPath + suffix);
            }

            // Reached only after every move succeeded.
            File.Delete(backupPath);
            await App.Log.InfoAsync($"DatabaseService: legacy storage moved from {legacyPath} to {DbPath}.").ConfigureAwait(false);
        }

        // Also set when no move was needed, so later calls skip the check.
        Preferences.Default.Set(LegacyStorageMigrationCompletedKey, true);
    }

    public async Task<string?> GetActiveSessionExpiresAtUtcAsync()
    {
        // OpenConnection only builds the connection, so it is opened explicitly on the next line.
        await using var conn = OpenConnection();
        await conn.OpenAsync().ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // LIMIT 1 without ORDER BY returns whichever non-deleted session SQLite reads first.
        cmd.CommandText = @"
            SELECT expires_at_utc
            FROM session
            WHERE deleted_at_utc IS NULL
            LIMIT 1;";

        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        // Null when there is no such row or the column is NULL; otherwise the stored value as
        // text.
        return result is null || result == DBNull.Value ? null : result.ToString();
    }
}
