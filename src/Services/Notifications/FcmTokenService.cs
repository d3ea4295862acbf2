/*
 * Contract for asynchronously fetching a token, with optional cancellation.
 */
namespace Fennorio.Services.Notifications;

public interface IFcmTokenService
{
    Task<string> GetTokenAsync(CancellationToken cancellationToken = default);
}
