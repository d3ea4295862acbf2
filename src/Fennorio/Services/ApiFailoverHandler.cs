/*
 * Buffers the body of each request so it can be sent twice. If sending to a URI under the primary
 * base throws HttpRequestException, the same path and headers are resent once to the fallback
 * base.
 */
namespace Fennorio.Services;

// Sends to the primary backend; when it cannot be reached, sends the same request to the fallback backend.
public sealed class ApiFailoverHandler : DelegatingHandler
{
    private readonly Uri _primary;
    private readonly Uri _fallback;

    public ApiFailoverHandler(string primaryBaseUrl, string fallbackBaseUrl)
    {
        // The trailing slash makes each base act as a directory for IsBaseOf and MakeRelativeUri.
        // A request under "…/api/" yields a relative part such as "users?x=1", which is then
        // joined onto the fallback base.
        _primary = new Uri(primaryBaseUrl.TrimEnd('/') + "/");
        _fallback = new Uri(fallbackBaseUrl.TrimEnd('/') + "/");
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read into bytes up front and replaced with a copy, so the same bytes are
        // still available for the retry after the first send.
        byte[]? body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (body is not null)
            request.Content = CopyContent(request.Content!, body);

        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException) when (request.RequestUri is not null && _primary.IsBaseOf(request.RequestUri))
        {
            var retry = new HttpRequestMessage(request.Method, new Uri(_fallback, _primary.MakeRelativeUri(request.RequestUri)));
            // Request headers are copied across; content headers travel with the body through
            // CopyContent.
            foreach (var header in request.Headers)
                retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (body is not null)
                retry.Content = CopyContent(request.Content!, body);

            // A failure of the fallback send propagates to the caller.
            return await base.SendAsync(retry, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps the source content headers, such as Content-Type, on the new ByteArrayContent.
    /// </summary>
    private static ByteArrayContent CopyContent(HttpContent source, byte[] body)
    {
        var copy = new ByteArrayContent(body);
        foreach (var header in source.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return copy;
    }
}
