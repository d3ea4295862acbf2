namespace Fennorio.Services.Transport;

public sealed class TransportConflictInfo
{
    public string TransportRequestId { get; set; } = string.Empty;
    public int ExpectedVersion { get; set; }
    public int CurrentVersion { get; set; }
    public string? UpdatedByUserId { get; set; }
    public string? UpdatedByDisplayName { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}

// Holds the last transport conflict met by the push queue until the requests page shows it.
public static class TransportConflictState
{
    private static TransportConflictInfo? _pending;

    public static void Set(TransportConflictInfo info) => Interlocked.Exchange(ref _pending, info);

    public static TransportConflictInfo? Take() => Interlocked.Exchange(ref _pending, null);
}
