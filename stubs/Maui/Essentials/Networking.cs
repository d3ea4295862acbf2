// Stand-in for Essentials Microsoft.Maui.Networking: the app only imports the namespace (a global using), so it holds one type.
namespace Microsoft.Maui.Networking;

public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
