/*
 * Reports reachability by delegating to the shared API client's ping.
 */
namespace Fennorio.Services;

public sealed class CheckOnlineService
{
    public Task<bool> PingAsync(CancellationToken ct) => App.Api.PingAsync(ct);
}
