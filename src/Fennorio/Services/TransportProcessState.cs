namespace Fennorio.Services;

public static class TransportProcessState
{
    public const string Draft = "draft";
}
