/*
 * Carries a transport request's version conflict as an HttpRequestException whose StatusCode is
 * 409 Conflict, so code that catches HTTP failures also catches it. The caller can then read which
 * version it expected, which version is current, and who last changed the request and when.
 */
namespace Fennorio.Services;

public sealed class TransportRequestConflictException : HttpRequestException
{
    public TransportRequestConflictException(
        string code,
        string message,
        string transportRequestId,
        int expectedVersion,
        int currentVersion,
        string? updatedByUserId,
        string? updatedByDisplayName,
        DateTime? updatedAtUtc)
        : base(message, null, System.Net.HttpStatusCode.Conflict)
    {
        TransportRequestId = transportRequestId;
        ExpectedVersion = expectedVersion;
        CurrentVersion = currentVersion;
        UpdatedByUserId = updatedByUserId;
        UpdatedByDisplayName = updatedByDisplayName;
        UpdatedAtUtc = updatedAtUtc;
    }

    public string TransportRequestId { get; }
    public int ExpectedVersion { get; }
    public int CurrentVersion { get; }
    public string? UpdatedByUserId { get; }
    public string? UpdatedByDisplayName { get; }
    public DateTime? UpdatedAtUtc { get; }
}
