// Stands in for Firebase Cloud Messaging (Plugin.Firebase.CloudMessaging): the device's token, and a message the host's `push` command delivers and taps.
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Plugin.Firebase.CloudMessaging;

public sealed class FCMNotification
{
    public IDictionary<string, string> Data { get; init; } = new Dictionary<string, string>();
}

public sealed class FCMNotificationTappedEventArgs(FCMNotification notification) : EventArgs
{
    public FCMNotification Notification { get; } = notification;
}

public interface IFirebaseCloudMessaging
{
    Task<string> GetTokenAsync();
    event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped;
}

public static class CrossFirebaseCloudMessaging
{
    public static IFirebaseCloudMessaging Current { get; } = new HeadlessCloudMessaging();

    /// <summary>The host's `push key=value ...`: the message arrives, its notification is shown and the user taps it.</summary>
    internal static void Deliver(string keyValues) => ((HeadlessCloudMessaging)Current).Deliver(keyValues);

    sealed class HeadlessCloudMessaging : IFirebaseCloudMessaging
    {
        public event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped;

        static bool HasFcm => DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS;

        // one token per app install, kept in the app's data folder
        public async Task<string> GetTokenAsync()
        {
            if (!HasFcm) throw new InvalidOperationException($"Firebase Cloud Messaging is not available on {DeviceInfo.Platform}.");
            var path = Path.Combine(FileSystem.AppDataDirectory, "fcm-token.txt");
            if (!File.Exists(path)) await File.WriteAllTextAsync(path, "fcm-" + Guid.NewGuid().ToString("N"));
            return await File.ReadAllTextAsync(path);
        }

        public void Deliver(string keyValues)
        {
            if (!HasFcm) { Microsoft.Maui.Controls.HeadlessHost.Print($"?? no push notifications on {DeviceInfo.Platform}"); return; }
            var data = keyValues.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(kv => kv.Split('=', 2))
                .ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "");
            Microsoft.Maui.Controls.HeadlessHost.Print("== push: " + keyValues);
            NotificationTapped?.Invoke(this, new FCMNotificationTappedEventArgs(new FCMNotification { Data = data }));
        }
    }
}
