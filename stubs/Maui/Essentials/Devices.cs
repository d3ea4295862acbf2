// Stand-in for the Essentials device members the app calls: DeviceInfo (platform from the host's --platform), platform and idiom values.
namespace Microsoft.Maui.Devices;

public readonly struct DevicePlatform : IEquatable<DevicePlatform>
{
    readonly string _name;
    DevicePlatform(string name) => _name = name;
    public static DevicePlatform Create(string name) => new(name);
    public static DevicePlatform Android { get; } = new("Android");
    public static DevicePlatform iOS { get; } = new("iOS");
    public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
    public static DevicePlatform WinUI { get; } = new("WinUI");
    public bool Equals(DevicePlatform other) => string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => obj is DevicePlatform p && Equals(p);
    public override int GetHashCode() => ToString().ToLowerInvariant().GetHashCode();
    public override string ToString() => _name ?? "Unknown";
    public static bool operator ==(DevicePlatform a, DevicePlatform b) => a.Equals(b);
    public static bool operator !=(DevicePlatform a, DevicePlatform b) => !a.Equals(b);
}

public readonly struct DeviceIdiom : IEquatable<DeviceIdiom>
{
    readonly string _name;
    DeviceIdiom(string name) => _name = name;
    public static DeviceIdiom Phone { get; } = new("Phone");
    public static DeviceIdiom Desktop { get; } = new("Desktop");
    public bool Equals(DeviceIdiom other) => ToString() == other.ToString();
    public override bool Equals(object? obj) => obj is DeviceIdiom i && Equals(i);
    public override int GetHashCode() => ToString().GetHashCode();
    public override string ToString() => _name ?? "Unknown";
    public static bool operator ==(DeviceIdiom a, DeviceIdiom b) => a.Equals(b);
    public static bool operator !=(DeviceIdiom a, DeviceIdiom b) => !a.Equals(b);
}

public interface IDeviceInfo
{
    DevicePlatform Platform { get; }
    DeviceIdiom Idiom { get; }
}

public static class DeviceInfo
{
    /// <summary>Set by the headless host from --platform (default WinUI).</summary>
    internal static DevicePlatform CurrentPlatform = DevicePlatform.WinUI;

    public static IDeviceInfo Current { get; } = new HeadlessDeviceInfo();
    public static DevicePlatform Platform => Current.Platform;
    public static DeviceIdiom Idiom => Current.Idiom;

    sealed class HeadlessDeviceInfo : IDeviceInfo
    {
        public DevicePlatform Platform => CurrentPlatform;
        /// <summary>
        /// Idiom follows only the platform: WinUI and MacCatalyst give Desktop and any other
        /// platform gives Phone, so Tablet, TV or Watch never occur, while MAUI reads the idiom
        /// from the device.
        /// </summary>
        public DeviceIdiom Idiom => Platform == DevicePlatform.WinUI || Platform == DevicePlatform.MacCatalyst ? DeviceIdiom.Desktop : DeviceIdiom.Phone;
    }
}
