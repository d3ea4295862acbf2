// Stand-in for Essentials Microsoft.Maui.Networking (the app imports the namespace): the headless host is always online.
namespace Microsoft.Maui.Networking;

public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

public class ConnectivityChangedEventArgs : EventArgs
{
    public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;
    public NetworkAccess NetworkAccess { get; }
}

public interface IConnectivity
{
    NetworkAccess NetworkAccess { get; }
    event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
}

public static class Connectivity
{
    public static IConnectivity Current { get; } = new AlwaysOnline();
    public static NetworkAccess NetworkAccess => Current.NetworkAccess;
    public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }

    sealed class AlwaysOnline : IConnectivity
    {
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }
    }
}
