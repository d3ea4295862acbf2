/*
 * Builds the MAUI app with App as its root, initialising push notifications before the build.
 */
using Microsoft.Maui.Hosting;

namespace Fennorio;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        Fennorio.Services.Notifications.PushNotificationsPlatform.Init();
        return builder.Build();
    }
}
