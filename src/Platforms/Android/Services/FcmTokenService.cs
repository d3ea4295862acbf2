/*
 * Connects Firebase Cloud Messaging to the app. FcmTokenService supplies the device token to
 * UserDeviceRegistrationService. A tap's data becomes a pending navigation, which is opened at
 * once if a shell exists and otherwise by OnSignedInAsync after device registration.
 */
using Plugin.Firebase.CloudMessaging;

namespace Fennorio.Services.Notifications;

public sealed class FcmTokenService : IFcmTokenService
{
    public Task<string> GetTokenAsync(CancellationToken cancellationToken = default)
        => CrossFirebaseCloudMessaging.Current.GetTokenAsync();
}

// The Android/iOS part of push: a tapped notification is kept (SetPending) and opened once the shell is there;
// the device is registered for push once signed in.
public static class PushNotificationsPlatform
{
    public static void Init()
    {
        // Removing the handler before adding it keeps a single subscription even if Init runs
        // again.
        CrossFirebaseCloudMessaging.Current.NotificationTapped -= OnNotificationTapped;
        CrossFirebaseCloudMessaging.Current.NotificationTapped += OnNotificationTapped;
    }

    private static void OnNotificationTapped(object? sender, FCMNotificationTappedEventArgs e)
    {
        var data = e.Notification.Data;
        // A key missing from the notification data becomes an empty string, so all three arguments
        // are non-null.
        NotificationNavigationService.SetPending(
            data.TryGetValue("module", out var module) ? module : "",
            data.TryGetValue("entityId", out var entityId) ? entityId : "",
            data.TryGetValue("eventType", out var eventType) ? eventType : "");

        // With no shell yet, the tap is only stored; OnSignedInAsync opens it later.
        if (Shell.Current is not null)
            _ = OpenPendingAsync();
    }

    public static async Task OnSignedInAsync(string deviceId)
    {
        try
        {
            var registration = new UserDeviceRegistrationService(new FcmTokenService());
            // Platforms other than Android and iOS skip registration but still reach
            // OpenPendingAsync.
            if (DeviceInfo.Platform == DevicePlatform.Android)
                await registration.RegisterAndroidDeviceAsync(deviceId);
            else if (DeviceInfo.Platform == DevicePlatform.iOS)
                await registration.RegisterIosDeviceAsync(deviceId);
        }
        catch (Exception)
        {
            // logged by UserDeviceRegistrationService; push stays off until the next sign-in
        }

        await OpenPendingAsync();
    }

    private static async Task OpenPendingAsync()
    {
        if (NotificationNavigationService.TakePending() is not { } pending)
            return;

        // The log shows the presentation title, or the raw event type when GetTitle gives null.
        await App.Log.InfoAsync($"Push notification opened: {NotificationPresentationService.GetTitle(pending.Module, pending.EventType) ?? pending.EventType}.");
        await NotificationNavigationService.HandleAsync(pending.Module, pending.EntityId, pending.EventType);
    }
}
