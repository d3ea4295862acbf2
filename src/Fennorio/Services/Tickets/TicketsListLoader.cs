/*
 * Loads ticket list rows and marks which tickets have conversation updates not yet recorded
 * locally. LoadAsync can first run a one-time sync. It then reads up to limit rows from the local
 * database, fetches per-ticket conversation versions from the API and looks up the stored marker
 * for each row. Finally it sets HasConversationChanges on the same row objects it returns. Both
 * lookup maps ignore case, so ids that differ only in case match.
 */
using Fennorio.Models;
using Fennorio.Services.Sync;

namespace Fennorio.Services.Tickets;

/// <summary>
/// Загрузчик данных списка тикетов (без UI-кода).
/// </summary>
public sealed class TicketsListLoader
{
    /// <summary>
    /// Загружает строки списка тикетов.
    ///  - сначала выполняет bootstrap-синхронизацию (runSyncFirst)
    ///  - затем читает данные из локальной БД
    ///  - затем сравнивает server marker с локальным marker и вычисляет HasConversationChanges
    /// </summary>
    public async Task<TicketRow[]> LoadAsync(bool runSyncFirst, int limit, CancellationToken ct = default)
    {
        if (runSyncFirst)
        {
            // Runs before the database read so the rows reflect the sync when one is requested.
            await SyncBootstrapper.RunOnceAsync(ct).ConfigureAwait(false);
        }

        var rows = await App.Db.GetTicketsForListAsync(limit).ConfigureAwait(false);

        // Важно: здесь запрашиваются только marker тикетов.
        // Полная загрузка переписки НЕ делается.
        var remoteMarkers = await App.Api.GetTicketConversationMarkersAsync(ct).ConfigureAwait(false);
        var remoteVersions = BuildRemoteVersionsMap(remoteMarkers);
        var localMarkers = await BuildLocalMarkersMapAsync(rows, ct).ConfigureAwait(false);

        // Flags are written onto the row objects held in rows, which is then returned as is.
        ApplyConversationChangeFlags(rows, remoteVersions, localMarkers);

        return rows;
    }

    private static string BuildTicketMarkerKey(string ticketId)
    {
        if (string.IsNullOrWhiteSpace(ticketId)) return string.Empty;
        return "ticket_marker_" + ticketId;
    }

    private static void ApplyConversationChangeFlags(
        TicketRow[] rows,
        IReadOnlyDictionary<string, int> remoteVersions,
        IReadOnlyDictionary<string, int?> localMarkers)
    {
        if (rows == null || rows.Length == 0) return;

        foreach (var row in rows)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Id)) continue;

            // A ticket with no server version is shown as unchanged, whatever its local marker
            // says.
            if (!remoteVersions.TryGetValue(row.Id, out var remoteVersion))
            {
                row.HasConversationChanges = false;
                continue;
            }

            if (!localMarkers.TryGetValue(row.Id, out var localVersion) || localVersion == null)
            {
                // Нет сохранённого marker.
                // Если на сервере есть сообщения, показываем точку как "есть изменения".
                row.HasConversationChanges = remoteVersion > 0;
                continue;
            }

            // Only a strictly newer server version counts. A remote 5 over a local 3 flags the
            // row, but a remote 5 over a local 5 or 7 does not.
            row.HasConversationChanges = remoteVersion > localVersion.Value;
        }
    }

    private static Dictionary<string, int> BuildRemoteVersionsMap(IReadOnlyList<ApiClient.TicketConversationMarkerDto> remoteMarkers)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        if (remoteMarkers == null || remoteMarkers.Count == 0)
            return result;

        foreach (var marker in remoteMarkers)
        {
            if (marker == null || string.IsNullOrWhiteSpace(marker.TicketId))
                continue;

            // If the server lists a ticket twice, the later entry's version wins.
            result[marker.TicketId] = marker.ConversationVersion;
        }

        return result;
    }

    private static async Task<Dictionary<string, int?>> BuildLocalMarkersMapAsync(TicketRow[] rows, CancellationToken ct)
    {
        var map = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);

        if (rows == null || rows.Length == 0)
            return map;

        foreach (var row in rows)
        {
            // Checked before each per-row query, since these queries run one after another for up
            // to limit rows.
            ct.ThrowIfCancellationRequested();

            if (row == null || string.IsNullOrWhiteSpace(row.Id))
                continue;

            // A null result is kept in the map, and ApplyConversationChangeFlags handles it the
            // same way as a missing entry.
            map[row.Id] = await App.Db.GetTicketConversationMarkerAsync(row.Id).ConfigureAwait(false);
        }

        return map;
    }
}
