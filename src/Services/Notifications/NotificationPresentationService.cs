/*
 * Maps a Transport notification's event type to a display title in Bulgarian. It uses the same
 * case-insensitive module check and trimmed, lowercased event keys as the navigation routing. It
 * returns null for other modules, blank event types or unknown events, leaving any fallback to the
 * caller.
 */
using System;

namespace Fennorio.Services.Notifications;

public static class NotificationPresentationService
{
    public static string? GetTitle(
    string module,
    string eventType)
    {
        if (!string.Equals(
                module,
                "transport",
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(eventType))
        {
            return null;
        }

        return eventType.Trim().ToLowerInvariant() switch
        {
            "request_created" =>
                "Нова транспортна заявка",

            "request_updated" =>
                "Промяна по транспортна заявка",

            "status_changed" =>
                "Променен статус на заявка",

            "comment_added" =>
                "Нов коментар по заявка",

            _ =>
                null
        };
    }
}
