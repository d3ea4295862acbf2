/*
 * Shows a fixed info alert on the current page and registers this device for push notifications
 * with the backend. Both registration methods take the same path: check the device id, fetch a
 * token from the injected token service, return null when the token is blank, and otherwise send a
 * request tagged with the platform name through App.Api and log the record that comes back.
 * Failures after the id check are logged and rethrown.
 */
using static Fennorio.Services.ApiClient;
using Microsoft.Maui.Controls;

namespace Fennorio.Services.Notifications;

public static class NotificationService
{
    private const string ChannelId = "test_channel_id";
    private const string ChannelName = "Test Notifications";

    public static async Task TestAsync()
    {
        // Uses the page of the first open window; when there is no application, window or page,
        // nothing is shown and the task still completes.
        if (Application.Current?.Windows.FirstOrDefault()?.Page is Page page)
        {
            await page.DisplayAlertAsync("Info", "Този тест е само за Android.", "OK");
        }
    }
}

public sealed class UserDeviceRegistrationService
{
    private readonly IFcmTokenService _fcmTokenService;

    public UserDeviceRegistrationService(IFcmTokenService fcmTokenService)
    {
        _fcmTokenService = fcmTokenService;
    }

    public async Task<UserDeviceApiDto?> RegisterAndroidDeviceAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // Thrown before the try block, so a missing id reaches the caller without an error log
        // entry.
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("DeviceId is required.", nameof(deviceId));

        try
        {
            var token = await _fcmTokenService.GetTokenAsync(cancellationToken);

            // A blank token is not treated as an error: it is logged as info and null is returned,
            // so callers must handle null apart from exceptions.
            if (string.IsNullOrWhiteSpace(token))
            {
                await App.Log.InfoAsync("User device registration skipped: FCM token is empty.");
                return null;
            }

            // The Platform value is the only field that differs from the iOS request, which sends
            // "ios".
            var request = new RegisterUserDeviceRequest
            {
                DeviceId = deviceId,
                Platform = "android",
                PushToken = token
            };

            var registeredDevice = await App.Api.RegisterUserDeviceAsync(
                request,
                cancellationToken);

            await App.Log.InfoAsync(
                $"Android user device registered. DeviceId={deviceId}, " +
                $"UserDeviceId={registeredDevice.Id}, " +
                $"IsActive={registeredDevice.IsActive}.");

            return registeredDevice;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UserDeviceRegistrationService.RegisterAndroidDeviceAsync failed.");
            // A bare throw keeps the original stack trace after logging; a cancelled token also
            // ends up here and is logged as an error.
            throw;
        }
    }

    public async Task<UserDeviceApiDto?> RegisterIosDeviceAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("DeviceId is required.", nameof(deviceId));

        try
        {
            // Uses the same token service as the Android path; only the platform tag and the log
            // text differ.
            var token = await _fcmTokenService.GetTokenAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(token))
            {
                await App.Log.InfoAsync("User device registration skipped: FCM token is empty.");
                return null;
            }

            var request = new RegisterUserDeviceRequest
            {
                DeviceId = deviceId,
                Platform = "ios",
                PushToken = token
            };

            var registeredDevice = await App.Api.RegisterUserDeviceAsync(
                request,
                cancellationToken);

            await App.Log.InfoAsync(
                $"iOS user device registered. DeviceId={deviceId}, " +
                $"UserDeviceId={registeredDevice.Id}, " +
                $"IsActive={registeredDevice.IsActive}.");

            return registeredDevice;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "UserDeviceRegistrationService.RegisterIosDeviceAsync failed.");
            throw;
        }
    }
}
