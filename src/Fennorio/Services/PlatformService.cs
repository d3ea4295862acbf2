/*
 * Reports whether the app runs as a WinUI (Windows desktop) build.
 */
namespace Fennorio.Services;

public static class PlatformService
{
    public static bool IsWindows() => DeviceInfo.Platform == DevicePlatform.WinUI;
}
