/*
 * Fetches every ticket from the remote API, including deleted ones and with no since-time filter,
 * then upserts the whole batch into the local database and returns the count received. Any
 * failure, cancellation included, is logged and rethrown, so callers still see the original
 * exception.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using System.Text.Json;

namespace Fennorio.Services.Sync.Tickets.Pull;

public static class SyncPuller
{
    public static async Task<int> PullTicketsAsync(CancellationToken ct)
    {
        try
        {
            await App.Log.InfoAsync("SyncPuller: PullTickets started.").ConfigureAwait(false);

            var remoteTickets = await App.Api.GetTicketsAsync(
                includeDeleted: true,
                sinceUtc: null,
                ct).ConfigureAwait(false);

            await App.Db.UpsertTicketsAsync(remoteTickets).ConfigureAwait(false);

            await App.Log.InfoAsync(
                $"SyncPuller: PullTickets finished. Count={remoteTickets.Count}").ConfigureAwait(false);

            return remoteTickets.Count;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "SyncPuller: PullTickets failed.").ConfigureAwait(false);
            throw;
        }
    }
}
