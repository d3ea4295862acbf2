/*
 * Turns a notification about a Transport request into Shell navigation. SetPending and TakePending
 * share one lock, hold at most one parked notification, and hand it out once. HandleAsync checks
 * the module, entity id and event type, and maps the event to a page route. It then runs a
 * Transport pull so the record is in SQLite, resolves the server id to a local id and navigates on
 * the main thread. It returns false for rejected input, a missing local record or a missing Shell,
 * and true once navigation completes.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Fennorio.Services.Sync;

namespace Fennorio.Services.Notifications;


public static class NotificationNavigationService
{
    /// <summary>
    /// Serialises access to _pendingNotification so a set and a take from different threads cannot
    /// interleave.
    /// </summary>
    static readonly object PendingLock = new();
    public sealed record PendingNotification(
    string Module,
    string EntityId,
    string EventType);
    /// <summary>
    /// Only one slot exists, so a newer SetPending overwrites an unclaimed older notification.
    /// </summary>
    private static PendingNotification? _pendingNotification;
    public static void SetPending(
    string module,
    string entityId,
    string eventType)
    {
        lock (PendingLock)
        {
            _pendingNotification = new PendingNotification(
                module,
                entityId,
                eventType);
        }
    }

    /// <summary>
    /// Reading and clearing happen under the same lock, so each pending notification is returned
    /// once and a second call gets null.
    /// </summary>
    public static PendingNotification? TakePending()
    {
        lock (PendingLock)
        {
            var pending = _pendingNotification;
            _pendingNotification = null;

            return pending;
        }
    }

    public static async Task<bool> HandleAsync(
    string module,
    string entityId,
    string eventType,
    CancellationToken ct = default)
    {
        // The comparison ignores case, so "Transport" passes, while a null module fails and is
        // logged as "<null>".
        if (!string.Equals(
                module,
                "transport",
                StringComparison.OrdinalIgnoreCase))
        {
            await App.Log.InfoAsync(
                $"NotificationNavigationService: unsupported module. Module={module ?? "<null>"}.");

            return false;
        }

        if (string.IsNullOrWhiteSpace(entityId))
        {
            await App.Log.InfoAsync(
                "NotificationNavigationService: entityId is missing.");

            return false;
        }

        if (string.IsNullOrWhiteSpace(eventType))
        {
            await App.Log.InfoAsync(
                "NotificationNavigationService: eventType is missing.");

            return false;
        }

        // This trimmed, lowercased key drives both the route lookup and the later comment_added
        // branch. For example, " Comment_Added " resolves to the comments page.
        var normalizedEventType = eventType.Trim().ToLowerInvariant();

        // Three events share the details page, and any other value yields null, which is rejected
        // below.
        var route = normalizedEventType switch
        {
            "request_created" =>
                "TransportRequestDetailsPage",

            "request_updated" =>
                "TransportRequestDetailsPage",

            "status_changed" =>
                "TransportRequestDetailsPage",

            "comment_added" =>
                "TransportRequestCommentsPage",

            _ => null
        };

        if (route is null)
        {
            await App.Log.InfoAsync(
                $"NotificationNavigationService: unsupported Transport event. EventType={eventType}.");

            return false;
        }
        // Преди навигация задължително обновяваме локалната Transport база.
        // Това гарантира, че новата или променена заявка вече съществува в SQLite.
        try
        {
            // A failed or partial pull is only logged. The lookup still runs against whatever
            // SQLite already holds, while cancellation is rethrown so the caller can stop.
            var pullSuccess = await SyncBootstrapper.RunTransportPullForNotificationAsync(ct)
                .ConfigureAwait(false);

            if (!pullSuccess)
            {
                await App.Log.InfoAsync(
                    $"NotificationNavigationService: Transport pull was not fully successful. EntityId={entityId}.");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(
                ex,
                $"NotificationNavigationService: Transport pull failed. EntityId={entityId}.");
        }

        // The trimmed id is used for the lookup, but the log messages show the untrimmed entityId.
        var localId = await App.Db
    .GetTransportRequestLocalIdByServerIdAsync(entityId.Trim())
    .ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(localId))
        {
            await App.Log.InfoAsync(
                $"NotificationNavigationService: Transport request not found in SQLite. ServerId={entityId}.");

            return false;
        }

        // Escaping keeps the id intact as one query value even if it contains characters such as &
        // or =.
        var escapedLocalId = Uri.EscapeDataString(localId);

        // Shell navigation runs on the UI thread, and the lambda's bool becomes navigated.
        var navigated = await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (Shell.Current is null)
            {
                await App.Log.InfoAsync(
                    "NotificationNavigationService: Shell.Current is not ready.");

                return false;
            }

            if (normalizedEventType == "comment_added")
            {
                // При нов коментар първо подреждаме стека детайли/коментар

                await Shell.Current.GoToAsync(
                $"TransportRequestDetailsPage?localId={escapedLocalId}");

                // Because the details navigation is awaited first, the comments page is pushed on
                // top of it.
                await Shell.Current.GoToAsync(
                    $"TransportRequestCommentsPage?localId={escapedLocalId}");
            }
            else
            {
                await Shell.Current.GoToAsync(
                $"{route}?localId={escapedLocalId}");
            }
            return true;
        });

        // A false result here means only that Shell was not ready, so the success log is skipped.
        if (!navigated)
        {
            return false;
        }

        await App.Log.InfoAsync(
            $"NotificationNavigationService: navigation processed. " +
            $"EventType={normalizedEventType}, " +
            $"ServerId={entityId}, " +
            $"LocalId={localId}.");

        return true;
    }

}
