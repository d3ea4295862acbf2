/*
 * Wraps one HttpClient, created in the constructor with a normalized base address, in typed async
 * calls to the backend's REST routes: companies and registration, login and token refresh, the
 * factory/plant/line/module hierarchy, tickets and their activity, notes and attachments, teams,
 * users, devices, erasure requests and the transport-request workflow. Nearly every call builds a
 * relative URL, sends or reads JSON through System.Net.Http.Json, and turns a failed status or an
 * empty body into an exception, an empty list or a fresh DTO. Authentication state is the client's
 * default Authorization header, which SetBearerToken writes. EnsureValidAccessTokenAsync reads the
 * stored session from App.Db, refreshes it through RefreshAsync when it is close to expiry and
 * saves the new tokens, with a semaphore allowing one refresh at a time. Only the user,
 * sync-status, transport-user and erasure calls renew the header themselves; every other call
 * sends whatever header an earlier call left on the client.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Services;

public sealed partial class ApiClient
{
    /// <summary>
    /// The one HttpClient behind every request, assigned only in the constructor. Its BaseAddress
    /// and its DefaultRequestHeaders.Authorization are shared by all methods, so a bearer token set
    /// or cleared by one call stays in effect for every later request until SetBearerToken runs
    /// again.
    /// </summary>
    private readonly HttpClient _http;


    /// <summary>
    /// Incremental fetch of app modules. includeDeleted is always sent as a lowercase literal.
    /// sinceUtc is added only when it has a value, so a null asks for the full set. The same
    /// pattern is repeated by most Get…Async list methods below.
    /// </summary>
    public async Task<IReadOnlyList<AppModuleApiDto>> GetAppModulesAsync(
       bool includeDeleted,
       DateTime? sinceUtc,
       CancellationToken ct)
    {
        // Written as the literals "true"/"false" rather than bool.ToString(), which would produce
        // "True"/"False".
        var url = "api/AppModules?includeDeleted=" + (includeDeleted ? "true" : "false");
        // ToUniversalTime first, so a local time is shifted to UTC; a DateTime of unspecified kind
        // is treated as local by that call. The "o" round-trip format of a UTC value ends in Z,
        // for example T08:30:00.0000000Z. EscapeDataString then encodes the colons as %3A so the
        // value survives as one query parameter.
        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        // GetFromJsonAsync checks the status itself and throws HttpRequestException for any
        // non-2xx response, so no status check appears here. It yields null only when the body is
        // the JSON literal null, and the next line replaces that with an empty list.
        var items = await _http.GetFromJsonAsync<List<AppModuleApiDto>>(url, ct);
        return items ?? new List<AppModuleApiDto>();
    }

    /// <summary>
    /// Shape of one app-module row as the server returns it. Property names are matched
    /// case-insensitively by the web JSON defaults that the System.Net.Http.Json helpers use.
    /// CreatedAtUtc, UpdatedAtUtc, DeletedAtUtc, SyncState and Version make up the bookkeeping
    /// block that every synced DTO in this class repeats.
    /// </summary>
    public sealed class AppModuleApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string? CompanyId { get; set; }

        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }

        public int SortOrder { get; set; }
        public bool IsEnabled { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Uploads one local file as a multipart form to a ticket's attachments route and returns the
    /// attachment list the server answers with. clientLocalId is sent alongside the file so the
    /// caller can match the returned row to its own local record.
    /// </summary>
    public async Task<IReadOnlyList<AttachmentApiDto>> UploadAttachmentAsync(
    string ticketId,
    string filePath,
    string clientLocalId,
    string? fileName,
    string? contentType,
    string? createdByUserId,
    CancellationToken ct)
    {
        // All three identifiers are checked before the file is touched or any request is built, so
        // a blank argument fails fast with ArgumentException and no network traffic.
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));

        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("filePath is required.", nameof(filePath));

        if (string.IsNullOrWhiteSpace(clientLocalId))
            throw new ArgumentException("clientLocalId is required.", nameof(clientLocalId));

        // Checked up front so a missing file gives a readable InvalidOperationException naming the
        // path, instead of a FileNotFoundException from File.OpenRead further down.
        if (!File.Exists(filePath))
            throw new InvalidOperationException($"Attachment file does not exist: {filePath}");

        using var form = new MultipartFormDataContent();

        // The stream has to stay open until PostAsync has sent the body, which is why it is a
        // using declaration scoped to the whole method. Disposal runs in reverse order at the end:
        // fileContent, then fs, then form.
        await using var fs = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fs);

        // The part gets a Content-Type header only when the caller supplies one.
        // MediaTypeHeaderValue throws FormatException for text that is not a valid media type, so
        // a malformed value fails here before anything is sent.
        if (!string.IsNullOrWhiteSpace(contentType))
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        // The part name "files" and the separate "clientLocalIds" field are the form keys the
        // upload route reads. The file name falls back to the last segment of filePath: for a path
        // ending in photo.jpg with fileName blank, the server receives photo.jpg.
        form.Add(
            content: fileContent,
            name: "files",
            fileName: string.IsNullOrWhiteSpace(fileName)
                ? Path.GetFileName(filePath)
                : fileName);

        // One client id is sent for the single file in the form, so the id and the file pair up by
        // position.
        form.Add(new StringContent(clientLocalId), "clientLocalIds");

        // Optional: the field is left out of the form entirely when no user id is given, rather
        // than sent empty.
        if (!string.IsNullOrWhiteSpace(createdByUserId))
            form.Add(new StringContent(createdByUserId), "createdByUserId");

        // The ticket id is escaped because it becomes a path segment. An id containing a slash
        // would otherwise split into two segments and reach a different route.
        using var resp = await _http.PostAsync(
            $"api/tickets/{Uri.EscapeDataString(ticketId)}/attachments",
            form,
            ct);

        // On failure the response body is read and placed in the exception message together with
        // the numeric status and reason phrase, so server-side validation text reaches the logs
        // and the caller.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"UploadAttachmentAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        // The result is a list even though one file was sent, because the route answers with every
        // attachment it created. A JSON null body becomes an empty list.
        var list = await resp.Content.ReadFromJsonAsync<List<AttachmentApiDto>>(cancellationToken: ct);
        return list ?? new List<AttachmentApiDto>();
    }

    /// <summary>
    /// Every field is nullable here, so a partially filled server row deserializes without errors.
    /// Sha256 and SizeBytes describe the stored file; StoragePath is the server's location for it.
    /// </summary>
    public sealed class AttachmentApiDto
    {
        public string? Id { get; set; }
        public string? TicketId { get; set; }
        public string? CreatedByUserId { get; set; }
        public string? ClientLocalId { get; set; }

        public string? FileName { get; set; }
        public string? ContentType { get; set; }

        public string? StoragePath { get; set; }

        public string? Sha256 { get; set; }
        public long SizeBytes { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Incremental fetch of attachments across all tickets, using the same includeDeleted/sinceUtc
    /// query shape as the other list calls.
    /// </summary>
    public async Task<IReadOnlyList<AttachmentApiDto>> GetAttachmentsAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        var url = $"api/attachments?includeDeleted={(includeDeleted ? "true" : "false")}";

        if (sinceUtc is not null)
        {
            // Unlike most list calls, the value is formatted without ToUniversalTime. The "o"
            // format then writes Z for a UTC value, a numeric offset for a local one and no zone
            // at all for an unspecified one, so callers should pass UTC values.
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToString("o"));
        }

        var items = await _http.GetFromJsonAsync<List<AttachmentApiDto>>(url, ct);
        return items ?? new List<AttachmentApiDto>();
    }

    /// <summary>
    /// Downloads an attachment's content as a byte array. The whole body is buffered in memory, so
    /// very large files cost their full size in RAM.
    /// </summary>
    public async Task<byte[]> DownloadAttachmentAsync(
    string attachmentId,
    CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(attachmentId))
            throw new ArgumentException("attachmentId is required.", nameof(attachmentId));

        using var resp = await _http.GetAsync(
            $"api/attachments/{Uri.EscapeDataString(attachmentId)}/download",
            ct);

        // A non-success response throws with the body text included, as in the upload method,
        // instead of returning an empty array.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"DownloadAttachmentAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Same route as the upload but with GET, returning that ticket's attachments. There are no
    /// includeDeleted or sinceUtc parameters, so whatever the server returns for the ticket is
    /// taken as-is.
    /// </summary>
    public async Task<IReadOnlyList<AttachmentApiDto>> GetAttachmentsByTicketAsync(
    string ticketId,
    CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));

        var url = $"api/tickets/{Uri.EscapeDataString(ticketId)}/attachments";

        var items = await _http.GetFromJsonAsync<List<AttachmentApiDto>>(url, ct);
        return items ?? new List<AttachmentApiDto>();
    }

    /// <summary>
    /// Body of the refresh call: the company the session belongs to and the refresh token, both
    /// read from App.Db by EnsureValidAccessTokenAsync.
    /// </summary>
    public sealed class RefreshRequest
    {
        public string CompanyId { get; set; } = "";
        public string RefreshToken { get; set; } = "";
    }

    /// <summary>
    /// Body of the logout call, with the same two fields as the refresh request.
    /// </summary>
    public sealed class LogoutRequest
    {
        public string CompanyId { get; set; } = "";
        public string RefreshToken { get; set; } = "";
    }

    /// <summary>
    /// Outcome of the most recent refresh decision in EnsureValidAccessTokenAsync, letting a caller
    /// tell a rejected session (Unauthorized) apart from conditions that may pass on their own,
    /// such as network errors or timeouts.
    /// </summary>
    public enum RefreshFailureKind
    {
        None,
        Unauthorized, // real login/refresh problem
        NetworkError, // no internet / DNS / connection blocked
        Timeout, // request timed out
        HttpError, // reached server, but unexpected non-auth HTTP failure
        UnexpectedError // anything else unexpected
    }

    /// <summary>
    /// Written only inside EnsureValidAccessTokenAsync. That method's early return for a missing
    /// access token, and its return after another caller has already refreshed, leave the earlier
    /// value unchanged.
    /// </summary>
    public RefreshFailureKind LastRefreshFailure { get; private set; } = RefreshFailureKind.None;

    /// <summary>
    /// Sets or clears the default Authorization header for every later request on _http. Null,
    /// empty or whitespace removes the header completely instead of sending an empty Bearer value.
    /// </summary>
    public void SetBearerToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            _http.DefaultRequestHeaders.Authorization = null;
            return;
        }

        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// One-step company registration returning tokens for the new admin. EnsureSuccessStatusCode
    /// turns any non-2xx answer into HttpRequestException, and a JSON null body yields a default
    /// response with empty strings.
    /// </summary>
    public async Task<RegisterCompanyResponse> RegisterCompanyAsync(
    RegisterCompanyRequest req,
    CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/companies/register", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<RegisterCompanyResponse>(cancellationToken: ct)
               ?? new RegisterCompanyResponse();
    }

    /// <summary>
    /// Posts credentials and returns the token pair. The caller stores the result; this method does
    /// not put the new token on the header.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(
    LoginRequest req,
    CancellationToken ct)
    {
        // Drops any bearer header left from an earlier session, so the login request goes out
        // anonymously and not with a stale or foreign token.
        SetBearerToken(null);

        var resp = await _http.PostAsJsonAsync("api/auth/login", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken: ct)
               ?? new LoginResponse();
    }

    /// <summary>
    /// Exchanges a refresh token for a new access token. EnsureSuccessStatusCode throws
    /// HttpRequestException with StatusCode set, and EnsureValidAccessTokenAsync's catch filters
    /// read that status to sort the failure into a RefreshFailureKind.
    /// </summary>
    public async Task<LoginResponse> RefreshAsync(
    RefreshRequest req,
    CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/auth/refresh", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken: ct)
               ?? new LoginResponse();
    }

    /// <summary>
    /// Invalidates the refresh token on the server. It neither clears the Authorization header nor
    /// touches App.Db; any local cleanup belongs to the caller.
    /// </summary>
    public async Task LogoutAsync(LogoutRequest req, CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/auth/logout", req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Initial and maximum count of 1, so at most one caller at a time runs the refresh section of
    /// EnsureValidAccessTokenAsync. Concurrent callers that all find the token near expiry queue
    /// behind it instead of each spending the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// Makes the header match the stored session: it puts a valid (possibly just refreshed) access
    /// token on the client and returns true, or clears the header and returns false. The erasure
    /// calls use it to refuse to run without a session.
    /// </summary>
    public async Task<bool> EnsureAuthenticatedAsync(CancellationToken ct)
    {
        var token = await EnsureValidAccessTokenAsync(ct).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(token))
        {
            SetBearerToken(null);
            return false;
        }

        SetBearerToken(token);

        return true;
    }

    /// <summary>
    /// Like EnsureAuthenticatedAsync but reports nothing: when no token is available the header is
    /// cleared and the request that follows goes out without one, leaving the server to reject it.
    /// Every call logs whether the header ended up set.
    /// </summary>
    private async Task ApplyAuthAsync(CancellationToken ct)
    {
        var accessToken = await EnsureValidAccessTokenAsync(ct).ConfigureAwait(false);
        SetBearerToken(accessToken);

        await App.Log.InfoAsync(
            $"ApplyAuthAsync: authorization header {(string.IsNullOrWhiteSpace(accessToken) ? "missing." : "set.")}");
    }

    /// <summary>
    /// Fetches the company of the current session. Any failure, including a non-2xx status raised
    /// by GetFromJsonAsync, is logged and rethrown with its original stack trace kept by the bare
    /// throw.
    /// </summary>
    public async Task<CompanyApiDto> GetCurrentCompanyAsync(CancellationToken ct)
    {
        try
        {
            var dto = await _http.GetFromJsonAsync<CompanyApiDto>("api/Companies/current", ct);
            return dto!;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.GetCurrentCompanyAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Returns an access token that is usable for at least the next five minutes, refreshing it
    /// when needed, or null when none can be had. The stored session in App.Db is the source of
    /// truth; after a successful refresh the new tokens and expiry are written back there before
    /// the token is returned.
    /// </summary>
    private async Task<string?> EnsureValidAccessTokenAsync(CancellationToken ct)
    {
        // No stored access token means there is no session at all, so null is returned before any
        // refresh is tried and LastRefreshFailure is not changed.
        var accessToken = await App.Db.GetActiveAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        // Fast path without the semaphore: when the stored expiry is more than five minutes away,
        // the stored token is returned as it is.
        if (!NeedsRefresh(await App.Db.GetActiveSessionExpiresAtUtcAsync().ConfigureAwait(false)))
        {
            LastRefreshFailure = RefreshFailureKind.None;
            return accessToken;
        }

        // Waiting honours ct, so a cancelled caller leaves the queue with
        // OperationCanceledException without ever holding the gate, and the finally below is not
        // reached.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // another caller may have refreshed while this one waited
            if (!NeedsRefresh(await App.Db.GetActiveSessionExpiresAtUtcAsync().ConfigureAwait(false)))
                return await App.Db.GetActiveAccessTokenAsync().ConfigureAwait(false);

            // The refresh needs both values. When either is missing the session cannot be renewed,
            // which counts as an authorization failure rather than a network one.
            var companyId = await App.Db.GetActiveCompanyIdAsync().ConfigureAwait(false);
            var refreshToken = await App.Db.GetActiveRefreshTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(refreshToken))
            {
                LastRefreshFailure = RefreshFailureKind.Unauthorized;
                return null;
            }

            try
            {
                // The request goes through RefreshAsync, so a rejected or failed refresh arrives
                // here as an HttpRequestException carrying the status code, or no status for
                // transport errors.
                var refreshed = await RefreshAsync(
                    new RefreshRequest { CompanyId = companyId, RefreshToken = refreshToken }, ct).ConfigureAwait(false);

                // A success status with no token in the body is handled like a rejection: nothing
                // is saved and the caller gets null.
                if (string.IsNullOrWhiteSpace(refreshed.Token))
                {
                    LastRefreshFailure = RefreshFailureKind.Unauthorized;
                    return null;
                }

                // The server's company id wins when present, otherwise the one the refresh was
                // made for is kept. The display name falls back to the username, so a response
                // without DisplayName still stores a readable name.
                await App.Db.SetActiveSessionFromApiAsync(
                    string.IsNullOrWhiteSpace(refreshed.CompanyId) ? companyId : refreshed.CompanyId,
                    refreshed.UserId,
                    refreshed.Token,
                    refreshed.RefreshToken,
                    refreshed.ExpiresAtUtc,
                    refreshed.Username,
                    refreshed.Role,
                    refreshed.DisplayName ?? refreshed.Username).ConfigureAwait(false);

                // Cleared only after the new session is saved, so a failure while writing to
                // App.Db goes to the general catch below and is reported as UnexpectedError.
                LastRefreshFailure = RefreshFailureKind.None;
                await App.Log.InfoAsync("EnsureValidAccessTokenAsync: access token refreshed.").ConfigureAwait(false);
                return refreshed.Token;
            }
            catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                LastRefreshFailure = RefreshFailureKind.Unauthorized;
                await App.Log.ErrorAsync(ex, "EnsureValidAccessTokenAsync: refresh rejected.").ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Any other HttpRequestException: without a status code the server was never
                // reached (DNS, refused connection, no network); with one, the server answered
                // with a non-auth error such as a 500.
                LastRefreshFailure = ex.StatusCode is null ? RefreshFailureKind.NetworkError : RefreshFailureKind.HttpError;
                await App.Log.ErrorAsync(ex, "EnsureValidAccessTokenAsync: refresh failed.").ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                LastRefreshFailure = RefreshFailureKind.Timeout;
                await App.Log.ErrorAsync(ex, "EnsureValidAccessTokenAsync: refresh timed out.").ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LastRefreshFailure = RefreshFailureKind.UnexpectedError;
                await App.Log.ErrorAsync(ex, "EnsureValidAccessTokenAsync: refresh failed unexpectedly.").ConfigureAwait(false);
            }

            // Reached only through one of the logging catch blocks: every failure kind comes back
            // to the caller as null, with the cause in LastRefreshFailure.
            return null;
        }
        finally
        {
            // Released on every path out of the try, including exceptions that propagate, so a
            // failed refresh never leaves the gate held and the later callers blocked.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Decides whether a stored expiry timestamp calls for a refresh. Missing or unparseable text
    /// counts as expired, so a corrupt value leads to a refresh attempt instead of sending a token
    /// of unknown age.
    /// </summary>
    private static bool NeedsRefresh(string? expiresAtUtcText)
    {
        if (string.IsNullOrWhiteSpace(expiresAtUtcText))
            return true;

        // AssumeUniversal reads text without a zone as UTC and AdjustToUniversal converts text
        // with an offset to UTC. For example, a stored time of 10:00:00+02:00 compares as 08:00
        // UTC. The invariant culture keeps parsing independent of the device's locale settings.
        if (!DateTime.TryParse(
            expiresAtUtcText,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var expiresAtUtc))
        {
            return true;
        }

        // refresh a little early
        return expiresAtUtc <= DateTime.UtcNow.AddMinutes(5);
    }

    /// <summary>
    /// The company of the current session as returned by the current-company route. Code is
    /// nullable, while Id and Name default to empty strings.
    /// </summary>
    public sealed class CompanyApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// First step of the verified registration flow. The server answers with a
    /// RegistrationRequestId that ConfirmCompanyRegistrationAsync later sends back together with
    /// the verification code. Failures become InvalidOperationException carrying the server's own
    /// message.
    /// </summary>
    public async Task<StartCompanyRegistrationResponse> StartCompanyRegistrationAsync(
    StartCompanyRegistrationRequest req,
    CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("api/companies/start-registration", req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadRegistrationErrorMessageAsync(resp, ct));

        // A body of JSON null is treated as an error here, not replaced with a default object,
        // because the flow cannot continue without the request id.
        return await resp.Content.ReadFromJsonAsync<StartCompanyRegistrationResponse>(cancellationToken: ct)
               ?? throw new InvalidOperationException("Empty response from start company registration.");
    }

    /// <summary>
    /// Second step of the verified registration: the request id from the first step plus the code
    /// the user received. On success the response carries a full token pair for the new admin, like
    /// a login.
    /// </summary>
    public async Task<ConfirmCompanyRegistrationResponse> ConfirmCompanyRegistrationAsync(
        ConfirmCompanyRegistrationRequest req,
        CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("api/companies/confirm-registration", req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadRegistrationErrorMessageAsync(resp, ct));

        return await resp.Content.ReadFromJsonAsync<ConfirmCompanyRegistrationResponse>(cancellationToken: ct)
               ?? throw new InvalidOperationException("Empty response from confirm company registration.");
    }

    /// <summary>
    /// Pulls a user-facing message out of an error response. It checks, in order, a bare JSON
    /// string, then the object properties message, error and title, then falls back to the trimmed
    /// raw body. For example, a body of {"error":"Code expired"} yields "Code expired", and a
    /// plain-text body fails to parse and is returned trimmed.
    /// </summary>
    private static async Task<string> ReadRegistrationErrorMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        // An empty body still produces a message, built from the numeric status, for example
        // "…failed with status code 409.".
        if (string.IsNullOrWhiteSpace(body))
            return $"Registration request failed with status code {(int)response.StatusCode}.";

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.String)
                return root.GetString() ?? body;

            if (root.ValueKind == JsonValueKind.Object)
            {
                // The first property that exists and holds a string wins. A property holding a
                // number or an object is skipped, and if none match the raw JSON text is returned
                // below.
                if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                    return msg.GetString() ?? body;
                if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                    return err.GetString() ?? body;
                if (root.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
                    return title.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
        }

        // Reached for non-JSON bodies (JsonException is swallowed above) and for JSON with none of
        // the recognised string properties.
        return body.Trim();
    }
    /// <summary>
    /// Body of the first registration step. SelectedModuleCodes starts as an empty list, so it
    /// serializes as [] and never as null when the caller chooses no modules.
    /// </summary>
    public sealed class StartCompanyRegistrationRequest
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string AdminUsername { get; set; } = "";
        public string AdminPassword { get; set; } = "";
        public string AdminDisplayName { get; set; } = "";
        public string AdminEmail { get; set; } = "";
        public List<string> SelectedModuleCodes { get; set; } = new();
    }

    public sealed class StartCompanyRegistrationResponse
    {
        public string RegistrationRequestId { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public sealed class ConfirmCompanyRegistrationRequest
    {
        public string RegistrationRequestId { get; set; } = "";
        public string VerificationCode { get; set; } = "";
    }

    /// <summary>
    /// Token pair and identity of the admin account created by confirmation. It has no DisplayName
    /// field, unlike LoginResponse.
    /// </summary>
    public sealed class ConfirmCompanyRegistrationResponse
    {
        public string Token { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }

        public string CompanyId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Role { get; set; } = "";
        public string Username { get; set; } = "";
    }


    /// <summary>
    /// Body of the one-step registration route. It has no email and no module selection, unlike
    /// StartCompanyRegistrationRequest.
    /// </summary>
    public sealed class RegisterCompanyRequest
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string AdminUsername { get; set; } = "";
        public string AdminPassword { get; set; } = "";
        public string AdminDisplayName { get; set; } = "";
    }

    /// <summary>
    /// Response of the one-step registration, with the same token and identity fields as
    /// ConfirmCompanyRegistrationResponse.
    /// </summary>
    public sealed class RegisterCompanyResponse
    {
        public string Token { get; set; } = "";
        public string RefreshToken { get; set; } = "";

        public DateTime ExpiresAtUtc { get; set; }
        public string CompanyId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Role { get; set; } = "";
        public string Username { get; set; } = "";
    }

    /// <summary>
    /// Login identifies the user by company id plus username, so the same username can exist in
    /// different companies.
    /// </summary>
    public sealed class LoginRequest
    {
        public string CompanyId { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }

    /// <summary>
    /// Shared by login and refresh. DisplayName is the only nullable field;
    /// EnsureValidAccessTokenAsync falls back to Username when it is missing.
    /// </summary>
    public sealed class LoginResponse
    {
        public string Token { get; set; } = "";
        public string RefreshToken { get; set; } = "";

        public DateTime ExpiresAtUtc { get; set; }
        public string CompanyId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Role { get; set; } = "";
        public string Username { get; set; } = "";
        public string? DisplayName { get; set; }
    }


    /// <summary>
    /// Builds the HttpClient once per instance. A blank base URL throws, because every route in
    /// this class is relative and needs a base address to resolve against.
    /// </summary>
    public ApiClient(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("BaseUrl is required.", nameof(baseUrl));

        // Ensures exactly one trailing slash. TrimEnd removes any number of slashes before one is
        // added back. This matters for relative resolution: a base …/v1 resolves api/ping to
        // …/api/ping and drops v1, while …/v1/ resolves it to …/v1/api/ping.
        var normalizedBaseUrl = baseUrl.TrimEnd('/') + "/";

        // Compared after normalization and ignoring case, so different letter casing or extra
        // trailing slashes still select the failover path.
        if (string.Equals(
            normalizedBaseUrl,
            "https://app-backend.example/",
            StringComparison.OrdinalIgnoreCase))
        {
            // For this one base address, requests pass through ApiFailoverHandler, which is given
            // a primary and a fallback address. HttpClientHandler does the actual network I/O as
            // its inner handler.
            var failover = new ApiFailoverHandler(
                primaryBaseUrl: "https://app-backend.example",
                fallbackBaseUrl: "https://fallback.app-backend.example")
            {
                InnerHandler = new HttpClientHandler()
            };

            // BaseAddress is still the normalized primary. The handler receives requests already
            // resolved against it.
            _http = new HttpClient(failover)
            {
                BaseAddress = new Uri(normalizedBaseUrl)
            };
        }
        else
        {
            // Any other base address uses a plain HttpClient with the default handler and no
            // failover.
            _http = new HttpClient
            {
                BaseAddress = new Uri(normalizedBaseUrl)
            };
        }
    }



    // ---------------------------
    // Factories
    // ---------------------------

    public async Task<IReadOnlyList<FactoryApiDto>> GetFactoriesAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental factory fetch, built the same way as the app-module list.
        var url = "api/Factories?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<FactoryApiDto>>(url, ct);
        return items ?? new List<FactoryApiDto>();
    }

    /// <summary>
    /// Creates a factory and returns the server's row. The null check sits inside the try, so even
    /// an ArgumentNullException is logged before it is rethrown.
    /// </summary>
    public async Task<FactoryApiDto> CreateFactoryAsync(CreateFactoryRequest req, CancellationToken ct)
    {
        try
        {
            if (req is null) throw new ArgumentNullException(nameof(req));

            var resp = await _http.PostAsJsonAsync("api/Factories", req, ct);
            resp.EnsureSuccessStatusCode();

            // The fallback applies only to a body of JSON null. A completely empty body makes
            // ReadFromJsonAsync throw JsonException, which the catch logs and rethrows.
            return await resp.Content.ReadFromJsonAsync<FactoryApiDto>(cancellationToken: ct)
                   ?? new FactoryApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.CreateFactoryAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Replaces a factory's fields with PUT, reusing CreateFactoryRequest as the body. Validation,
    /// the request and deserialization all run inside one try so every failure is logged once and
    /// rethrown.
    /// </summary>
    public async Task<FactoryApiDto> UpdateFactoryAsync(string factoryId, CreateFactoryRequest req, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(factoryId))
                throw new ArgumentException("factoryId is required.", nameof(factoryId));

            if (req is null)
                throw new ArgumentNullException(nameof(req));

            // The id is inserted without escaping, so it must already be a valid path segment, as
            // server-generated ids normally are.
            var url = $"api/Factories/{factoryId}";

            var resp = await _http.PutAsJsonAsync(url, req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                // A non-2xx status becomes a plain Exception with the server body in the message;
                // the numeric status is not kept on the exception.
                throw new Exception($"UpdateFactory failed: {body}");
            }

            return await resp.Content.ReadFromJsonAsync<FactoryApiDto>(cancellationToken: ct)
                   ?? new FactoryApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.UpdateFactoryAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Deletes a factory by id. Success returns nothing; a failure throws with the response body
    /// and is logged by the catch.
    /// </summary>
    public async Task DeleteFactoryAsync(string factoryId, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(factoryId))
                throw new ArgumentException("factoryId is required.", nameof(factoryId));

            var url = $"api/Factories/{factoryId}";

            var resp = await _http.DeleteAsync(url, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"DeleteFactory failed: {body}");
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.DeleteFactoryAsync failed.");
            throw;
        }
    }



    /// <summary>
    /// Factory row from the server. Code and Description are optional; Name defaults to an empty
    /// string.
    /// </summary>
    public sealed class FactoryApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string Name { get; set; } = string.Empty;

        public string? Code { get; set; }
        public string? Description { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Body for both creating and updating a factory. Only Name is non-nullable.
    /// </summary>
    public sealed class CreateFactoryRequest
    {
        public string Name { get; set; } = "";
        public string? Code { get; set; }
        public string? Description { get; set; }
    }

    

    /// <summary>
    /// Incremental issue-type fetch; the URL is built by interpolation, but the query is the same
    /// as in the other list calls.
    /// </summary>
    public async Task<IReadOnlyList<IssueTypeApiDto>> GetIssueTypesAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        var url =
            $"api/IssueTypes" +
            $"?includeDeleted={(includeDeleted ? "true" : "false")}";

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<IssueTypeApiDto>>(url, ct);
        return items ?? new List<IssueTypeApiDto>();
    }

    /// <summary>
    /// Creates an issue type. Unlike the factory calls there is no logging wrapper, and a body of
    /// JSON null throws instead of returning an empty DTO.
    /// </summary>
    public async Task<IssueTypeApiDto> CreateIssueTypeAsync(CreateIssueTypeRequest req, CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/IssueTypes", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<IssueTypeApiDto>(cancellationToken: ct)
               ?? throw new InvalidOperationException("CreateIssueTypeAsync: empty response body.");
    }

    /// <summary>
    /// The id is escaped here, unlike the factory, line, module, plant and status routes, which
    /// insert their ids as given.
    /// </summary>
    public async Task<IssueTypeApiDto> UpdateIssueTypeAsync(string id, UpdateIssueTypeRequest req, CancellationToken ct)
    {
        var resp = await _http.PutAsJsonAsync($"api/IssueTypes/{Uri.EscapeDataString(id)}", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<IssueTypeApiDto>(cancellationToken: ct)
               ?? throw new InvalidOperationException("UpdateIssueTypeAsync: empty response body.");
    }

    /// <summary>
    /// Failure surfaces as HttpRequestException from EnsureSuccessStatusCode, without the response
    /// body.
    /// </summary>
    public async Task DeleteIssueTypeAsync(string id, CancellationToken ct)
    {
        var resp = await _http.DeleteAsync($"api/IssueTypes/{Uri.EscapeDataString(id)}", ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Issue type row. Severity is an integer whose scale is defined by the server.
    /// </summary>
    public sealed class IssueTypeApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string? CompanyId { get; set; }

        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        public string? Description { get; set; }
        public int Severity { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create body; field for field the same as UpdateIssueTypeRequest below.
    /// </summary>
    public sealed class CreateIssueTypeRequest
    {
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        public string? Description { get; set; }
        public int Severity { get; set; }
    }

    public sealed class UpdateIssueTypeRequest
    {
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        public string? Description { get; set; }
        public int Severity { get; set; }
    }

    // ---------------------------
    // Lines
    // ---------------------------
    public async Task<IReadOnlyList<LineApiDto>> GetLinesAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental production-line fetch.
        var url = "api/Lines?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<LineApiDto>>(url, ct);
        return items ?? new List<LineApiDto>();
    }

    /// <summary>
    /// Line row; PlantId is the parent plant. The default! initializer leaves it null until
    /// deserialization fills it, despite the non-nullable type.
    /// </summary>
    public sealed class LineApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string? CompanyId { get; set; }

        public string PlantId { get; set; } = default!;
        public string Name { get; set; } = string.Empty;

        public string? Code { get; set; }
        public string? Description { get; set; }
        public bool IsTemplate { get; set; }

        public string? StatusId { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Creates a line. EnsureSuccessStatusCode throws without the body, and a JSON null body yields
    /// an empty LineApiDto.
    /// </summary>
    public async Task<LineApiDto> CreateLineAsync(CreateLineRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("api/Lines", req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<LineApiDto>(cancellationToken: ct)
               ?? new LineApiDto();
    }

    /// <summary>
    /// Updates a line with PUT, using the same validate, send, log-and-rethrow shape as
    /// UpdateFactoryAsync. The id goes into the path unescaped.
    /// </summary>
    public async Task<LineApiDto> UpdateLineAsync(string lineId, CreateLineRequest req, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(lineId))
                throw new ArgumentException("lineId is required.", nameof(lineId));
            if (req is null)
                throw new ArgumentNullException(nameof(req));

            var url = $"api/Lines/{lineId}";
            var resp = await _http.PutAsJsonAsync(url, req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"UpdateLine failed: {body}");
            }

            return await resp.Content.ReadFromJsonAsync<LineApiDto>(cancellationToken: ct)
                   ?? new LineApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.UpdateLineAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Deletes a line. A failure message includes the server body and is logged before rethrow.
    /// </summary>
    public async Task DeleteLineAsync(string lineId, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(lineId))
                throw new ArgumentException("lineId is required.", nameof(lineId));

            var url = $"api/Lines/{lineId}";
            var resp = await _http.DeleteAsync(url, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"DeleteLine failed: {body}");
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.DeleteLineAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Create and update body for a line. PlantId uses default!, so a caller that forgets to set it
    /// sends JSON null.
    /// </summary>
    public sealed class CreateLineRequest
    {
        public string Name { get; set; } = "";
        public string PlantId { get; set; } = default!;

        public string? Code { get; set; }
        public string? Description { get; set; }
        public bool IsTemplate { get; set; }

        public string? StatusId { get; set; }
    }

    // ---------------------------
    // Modules
    // ---------------------------
    public async Task<IReadOnlyList<ModuleApiDto>> GetModulesAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental module fetch.
        var url = "api/Modules?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<ModuleApiDto>>(url, ct);
        return items ?? new List<ModuleApiDto>();
    }

    /// <summary>
    /// Module row; LineId links it to its parent line.
    /// </summary>
    public sealed class ModuleApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string? CompanyId { get; set; }

        public string LineId { get; set; } = default!;
        public string Name { get; set; } = string.Empty;

        public string? Code { get; set; }
        public string? Description { get; set; }
        public bool IsTemplate { get; set; }
        public string? StatusId { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Creates a module; there is no logging here, unlike the update and delete calls.
    /// </summary>
    public async Task<ModuleApiDto> CreateModuleAsync(CreateModuleRequest req, CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/Modules", req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<ModuleApiDto>(cancellationToken: ct)
               ?? new ModuleApiDto();
    }

    /// <summary>
    /// Updates a module with PUT, following the same pattern as the line and factory updates.
    /// </summary>
    public async Task<ModuleApiDto> UpdateModuleAsync(string moduleId, CreateModuleRequest req, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(moduleId))
                throw new ArgumentException("moduleId is required.", nameof(moduleId));
            if (req is null)
                throw new ArgumentNullException(nameof(req));

            var url = $"api/Modules/{moduleId}";
            var resp = await _http.PutAsJsonAsync(url, req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"UpdateModule failed: {body}");
            }

            return await resp.Content.ReadFromJsonAsync<ModuleApiDto>(cancellationToken: ct)
                   ?? new ModuleApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.UpdateModuleAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Deletes a module by id, with the body in the failure message and logging before rethrow.
    /// </summary>
    public async Task DeleteModuleAsync(string moduleId, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(moduleId))
                throw new ArgumentException("moduleId is required.", nameof(moduleId));

            var url = $"api/Modules/{moduleId}";
            var resp = await _http.DeleteAsync(url, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"DeleteModule failed: {body}");
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.DeleteModuleAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Create and update body for a module. LineId starts null through default!.
    /// </summary>
    public sealed class CreateModuleRequest
    {
        public string Name { get; set; } = "";
        public string LineId { get; set; } = default!;

        public string? Code { get; set; }
        public string? Description { get; set; }
        public bool IsTemplate { get; set; }

        public string? StatusId { get; set; }
    }

    // ---------------------------
    // Notes
    // ---------------------------
    public async Task<IReadOnlyList<NoteApiDto>> GetNotesAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental fetch of all notes across every entity.
        var url = "api/Notes?includeDeleted=" + (includeDeleted ? "true" : "false");
        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<NoteApiDto>>(url, ct);
        return items ?? new List<NoteApiDto>();
    }

    /// <summary>
    /// Notes attached to one entity, selected by the pair entityType and entityId. Both are escaped
    /// as query values; Uri.EscapeDataString throws ArgumentNullException when either is null.
    /// </summary>
    public async Task<IReadOnlyList<NoteApiDto>> GetNotesByEntityAsync(
    string entityType,
    string entityId,
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        var url =
            $"api/Notes/by-entity" +
            $"?entityType={Uri.EscapeDataString(entityType)}" +
            $"&entityId={Uri.EscapeDataString(entityId)}" +
            $"&includeDeleted={(includeDeleted ? "true" : "false")}";

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<NoteApiDto>>(url, ct);
        return items ?? new List<NoteApiDto>();
    }

    /// <summary>
    /// Creates a note. A body of JSON null throws, so callers always get the stored note with its
    /// server Id.
    /// </summary>
    public async Task<NoteApiDto> CreateNoteAsync(CreateNoteRequest request, CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/Notes", request, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<NoteApiDto>(cancellationToken: ct)
               ?? throw new InvalidOperationException("CreateNoteAsync returned empty response body.");
    }

    /// <summary>
    /// Note row. ClientLocalId echoes the id the client sent on create, which links the server row
    /// to the local record.
    /// </summary>
    public sealed class NoteApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string ClientLocalId { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public string EntityId { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public string Content { get; set; } = string.Empty;

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create body; EntityType and EntityId name the record the note belongs to.
    /// </summary>
    public sealed class CreateNoteRequest
    {
        public string ClientLocalId { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public string EntityId { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public string Content { get; set; } = string.Empty;
    }

    // ---------------------------
    // OnCallAssignments
    // ---------------------------

    public async Task<IReadOnlyList<OnCallAssignmentApiDto>> GetOnCallAssignmentsAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental on-call assignment fetch.
        var url = "api/OnCallAssignments?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<OnCallAssignmentApiDto>>(url, ct);
        return items ?? new List<OnCallAssignmentApiDto>();
    }

    /// <summary>
    /// Creates an on-call assignment. On failure the raw server body becomes the exception message,
    /// or a fixed message when the body is blank, so validation text can be shown directly.
    /// </summary>
    public async Task<OnCallAssignmentApiDto> CreateOnCallAssignmentAsync(
    CreateOnCallAssignmentRequest req,
    CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("api/OnCallAssignments", req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception(string.IsNullOrWhiteSpace(body)
                    ? "CreateOnCallAssignmentAsync failed."
                    : body);
            }

            return await resp.Content.ReadFromJsonAsync<OnCallAssignmentApiDto>(cancellationToken: ct)
                   ?? throw new InvalidOperationException("CreateOnCallAssignmentAsync: empty response body.");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.CreateOnCallAssignmentAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Updates an assignment by escaped id, with the same error handling as the create call.
    /// </summary>
    public async Task<OnCallAssignmentApiDto> UpdateOnCallAssignmentAsync(
        string assignmentId,
        UpdateOnCallAssignmentRequest req,
        CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.PutAsJsonAsync(
                $"api/OnCallAssignments/{Uri.EscapeDataString(assignmentId)}",
                req,
                ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception(string.IsNullOrWhiteSpace(body)
                    ? "UpdateOnCallAssignmentAsync failed."
                    : body);
            }

            return await resp.Content.ReadFromJsonAsync<OnCallAssignmentApiDto>(cancellationToken: ct)
                   ?? throw new InvalidOperationException("UpdateOnCallAssignmentAsync: empty response body.");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.UpdateOnCallAssignmentAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Deletes an assignment by escaped id. A blank body gives the fixed failure message.
    /// </summary>
    public async Task DeleteOnCallAssignmentAsync(string assignmentId, CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.DeleteAsync(
                $"api/OnCallAssignments/{Uri.EscapeDataString(assignmentId)}",
                ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception(string.IsNullOrWhiteSpace(body)
                    ? "DeleteOnCallAssignmentAsync failed."
                    : body);
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.DeleteOnCallAssignmentAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Assignment row. FactoryId is optional and EndAtUtc may be null; StartAtUtc is always
    /// present.
    /// </summary>
    public sealed class OnCallAssignmentApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string ClientLocalId { get; set; } = string.Empty;
        public string CompanyId { get; set; } = string.Empty;
        public string? FactoryId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public DateTime StartAtUtc { get; set; }
        public DateTime? EndAtUtc { get; set; }
        public string? CreatedByUserId { get; set; }
        public string? UpdatedByUserId { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    public sealed class CreateOnCallAssignmentRequest
    {
        public string ClientLocalId { get; set; } = string.Empty;
        public string? FactoryId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public DateTime StartAtUtc { get; set; }
        public DateTime? EndAtUtc { get; set; }
        public string? CreatedByUserId { get; set; }
        public string? UpdatedByUserId { get; set; }
    }

    /// <summary>
    /// Update body. It has no ClientLocalId or CreatedByUserId, so neither can be changed after
    /// creation through this call.
    /// </summary>
    public sealed class UpdateOnCallAssignmentRequest
    {
        public string? FactoryId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public DateTime StartAtUtc { get; set; }
        public DateTime? EndAtUtc { get; set; }
        public string? UpdatedByUserId { get; set; }
    }

    // ---------------------------
    // Ping (no auth)
    // ---------------------------
    // Simple health probe for connectivity checks.
    //Uses GET /api/ping and returns true on 2xx.On any error returns false.
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http
                .GetAsync("api/ping", ct)
                .ConfigureAwait(false);

            // The log line records both the numeric and named status and the URI the request was
            // finally sent to, which shows which address answered.
            await App.Log.InfoAsync(
                $"ApiClient.PingAsync: " +
                $"status={(int)response.StatusCode} {response.StatusCode}, " +
                $"uri={response.RequestMessage?.RequestUri}");

            // A reachable server answering with a non-2xx status gives false without throwing.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into false, including cancellation through ct, so
            // callers cannot tell a cancelled probe from a failed one.
            await App.Log.ErrorAsync(ex, "ApiClient.PingAsync failed.")
                .ConfigureAwait(false);

            return false;
        }
    }

    /// <summary>
    /// Incremental plant fetch.
    /// </summary>
    public async Task<IReadOnlyList<PlantApiDto>> GetPlantsAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        var url = "api/Plants?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToString("O"));

        var items = await _http.GetFromJsonAsync<List<PlantApiDto>>(url, ct);
        return items ?? new List<PlantApiDto>();
    }

    /// <summary>
    /// Creates a plant; a body of JSON null yields an empty PlantApiDto.
    /// </summary>
    public async Task<PlantApiDto> CreatePlantAsync(CreatePlantRequest req, CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/Plants", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<PlantApiDto>(cancellationToken: ct)
               ?? new PlantApiDto();
    }

    /// <summary>
    /// Deletes a plant by id inserted unescaped, with the server body in the failure message and
    /// logging before rethrow.
    /// </summary>
    public async Task DeletePlantAsync(string plantId, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(plantId))
                throw new ArgumentException("plantId is required.", nameof(plantId));

            var url = $"api/Plants/{plantId}";

            var resp = await _http.DeleteAsync(url, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"DeletePlant failed: {body}");
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.DeletePlantAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Updates a plant with PUT, reusing CreatePlantRequest as the body.
    /// </summary>
    public async Task<PlantApiDto> UpdatePlantAsync(string plantId, CreatePlantRequest req, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(plantId))
                throw new ArgumentException("plantId is required.", nameof(plantId));

            if (req is null)
                throw new ArgumentNullException(nameof(req));

            var url = $"api/Plants/{plantId}";

            var resp = await _http.PutAsJsonAsync(url, req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"UpdatePlant failed: {body}");
            }

            return await resp.Content.ReadFromJsonAsync<PlantApiDto>(cancellationToken: ct)
                   ?? new PlantApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.UpdatePlantAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Plant row; FactoryId is nullable, so a plant can come back without a parent factory.
    /// </summary>
    public sealed class PlantApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string? FactoryId { get; set; }
        public string Name { get; set; } = string.Empty;

        public string? Code { get; set; }
        public string? Description { get; set; }
        public bool IsTemplate { get; set; }

        public string? StatusId { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create and update body for a plant.
    /// </summary>
    public sealed class CreatePlantRequest
    {
        public string Name { get; set; } = "";
        public string? FactoryId { get; set; }

        public string? Code { get; set; }
        public string? Description { get; set; }
        public bool IsTemplate { get; set; }

        public string? StatusId { get; set; }
    }

    // ---------------------------
    // Statuses
    // ---------------------------
    public async Task<IReadOnlyList<StatusApiDto>> GetStatusesAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental status fetch.
        var url = "api/Statuses?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<StatusApiDto>>(url, ct);
        return items ?? new List<StatusApiDto>();
    }

    /// <summary>
    /// Creates a status definition. The null check, the request and deserialization share one
    /// logging try.
    /// </summary>
    public async Task<StatusApiDto> CreateStatusAsync(CreateStatusRequest req, CancellationToken ct)
    {
        try
        {
            if (req is null)
                throw new ArgumentNullException(nameof(req));

            var resp = await _http.PostAsJsonAsync("api/Statuses", req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                // Built with string concatenation, but the message shape is the same as the other
                // "… failed: body" errors.
                throw new Exception("CreateStatus failed: " + body);
            }

            return await resp.Content.ReadFromJsonAsync<StatusApiDto>(cancellationToken: ct)
                   ?? new StatusApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.CreateStatusAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Updates a status definition by id, inserted unescaped.
    /// </summary>
    public async Task<StatusApiDto> UpdateStatusAsync(string statusId, CreateStatusRequest req, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(statusId))
                throw new ArgumentException("statusId is required.", nameof(statusId));

            if (req is null)
                throw new ArgumentNullException(nameof(req));

            var url = $"api/Statuses/{statusId}";
            var resp = await _http.PutAsJsonAsync(url, req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception("UpdateStatus failed: " + body);
            }

            return await resp.Content.ReadFromJsonAsync<StatusApiDto>(cancellationToken: ct)
                   ?? new StatusApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.UpdateStatusAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Deletes a status definition, with the server body in the failure message.
    /// </summary>
    public async Task DeleteStatusAsync(string statusId, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(statusId))
                throw new ArgumentException("statusId is required.", nameof(statusId));

            var url = $"api/Statuses/{statusId}";
            var resp = await _http.DeleteAsync(url, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception("DeleteStatus failed: " + body);
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.DeleteStatusAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Status definition row. EntityType and Scope say which kind of record the status applies to;
    /// IsActive marks whether it is currently selectable.
    /// </summary>
    public sealed class StatusApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string EntityType { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool IsActive { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }

        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Description defaults to an empty string instead of null, so it always serializes as a
    /// string.
    /// </summary>
    public sealed class CreateStatusRequest
    {
        public string EntityType { get; set; } = "";
        public string Scope { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsActive { get; set; }
    }

    // ---------------------------
    // Teams
    // ---------------------------

    // ---------------------------
    // TeamMembers
    // ---------------------------
    public async Task<IReadOnlyList<TeamMemberApiDto>> GetTeamMembersAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental team-membership fetch.
        var url = "api/TeamMembers?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<TeamMemberApiDto>>(url, ct);
        return items ?? new List<TeamMemberApiDto>();
    }

    /// <summary>
    /// One membership row linking TeamId and UserId.
    /// </summary>
    public sealed class TeamMemberApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string TeamId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Adds a user to a team. A body of JSON null gives an empty DTO instead of an error.
    /// </summary>
    public async Task<TeamMemberApiDto> CreateTeamMemberAsync(CreateTeamMemberRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("api/TeamMembers", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<TeamMemberApiDto>(cancellationToken: ct)
               ?? new TeamMemberApiDto();
    }

    // DELETE api/TeamMembers?teamId=...&userId=...
    public async Task DeleteTeamMemberAsync(string teamId, string userId, CancellationToken ct = default)
    {
        // A membership is addressed by the team and user pair in the query string, not by its own
        // Id. Both values are escaped.
        var url = $"api/TeamMembers?teamId={Uri.EscapeDataString(teamId)}&userId={Uri.EscapeDataString(userId)}";
        var resp = await _http.DeleteAsync(url, ct);
        resp.EnsureSuccessStatusCode();
    }

    public sealed class CreateTeamMemberRequest
    {
        public string TeamId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Incremental team fetch.
    /// </summary>
    public async Task<IReadOnlyList<TeamApiDto>> GetTeamsAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        var url = "api/Teams?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<TeamApiDto>>(url, ct);
        return items ?? new List<TeamApiDto>();
    }

    /// <summary>
    /// Creates a team; a body of JSON null throws, unlike CreateTeamMemberAsync.
    /// </summary>
    public async Task<TeamApiDto> CreateTeamAsync(CreateTeamRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("api/Teams", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<TeamApiDto>(cancellationToken: ct)
               ?? throw new InvalidOperationException("CreateTeamAsync: empty response body.");
    }

    /// <summary>
    /// Updates a team by escaped id, reusing CreateTeamRequest as the body.
    /// </summary>
    public async Task<TeamApiDto> UpdateTeamAsync(string teamId, CreateTeamRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PutAsJsonAsync($"api/Teams/{Uri.EscapeDataString(teamId)}", req, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<TeamApiDto>(cancellationToken: ct)
               ?? throw new InvalidOperationException("UpdateTeamAsync: empty response body.");
    }
    /// <summary>
    /// Deletes a team by escaped id. Failures throw HttpRequestException without the body.
    /// </summary>
    public async Task DeleteTeamAsync(string teamId, CancellationToken ct = default)
    {
        var resp = await _http.DeleteAsync($"api/Teams/{Uri.EscapeDataString(teamId)}", ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Team row; FactoryId is optional.
    /// </summary>
    public sealed class TeamApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string? FactoryId { get; set; }
        public string Name { get; set; } = string.Empty;

        public string? Code { get; set; }
        public string? Description { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    public sealed class CreateTeamRequest
    {
        public string? FactoryId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Code { get; set; }
        public string? Description { get; set; }
    }

    // ---------------------------
    // TicketActivity
    // ---------------------------
    public async Task<IReadOnlyList<TicketActivityApiDto>> GetTicketActivityByTicketAsync(
    string ticketId,
    bool includeDeleted,
    DateTime? sinceUtc = null,
    CancellationToken ct = default)
    {
        // Activity of one ticket. The ticket id is a path segment, so it is escaped; sinceUtc is
        // optional and converted to UTC like the general list calls.
        var url =
            $"api/TicketActivity/by-ticket/{Uri.EscapeDataString(ticketId)}" +
            $"?includeDeleted={(includeDeleted ? "true" : "false")}";

        if (sinceUtc is not null)
        {
            url += "&sinceUtc=" +
                   Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));
        }

        var items = await _http.GetFromJsonAsync<List<TicketActivityApiDto>>(url, ct);
        return items ?? new List<TicketActivityApiDto>();
    }

    public async Task<IReadOnlyList<TicketActivityApiDto>> GetTicketActivityAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental fetch of activity across all tickets.
        var url = "api/TicketActivity?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<TicketActivityApiDto>>(url, ct);
        return items ?? new List<TicketActivityApiDto>();
    }

    /// <summary>
    /// Posts one activity entry. The result stays nullable: a JSON null body is passed through to
    /// the caller rather than replaced or rejected.
    /// </summary>
    public async Task<TicketActivityApiDto?> CreateTicketActivityAsync(
    CreateTicketActivityRequest request,
    CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/TicketActivity",
            request,
            cancellationToken: ct);

        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<TicketActivityApiDto>(cancellationToken: ct);
    }

    /// <summary>
    /// Activity row. ActivityType is an integer code defined by the server.
    /// </summary>
    public sealed class TicketActivityApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string TicketId { get; set; } = string.Empty;

        public string? ClientLocalId { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public int ActivityType { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create body. Message is nullable here, although the returned DTO's Message defaults to an
    /// empty string.
    /// </summary>
    public sealed class CreateTicketActivityRequest
    {
        public string TicketId { get; set; } = string.Empty;

        public string? ClientLocalId { get; set; }
        public string? UserId { get; set; }
        public int ActivityType { get; set; }
        public string? Message { get; set; }
    }

    // ---------------------------
    // Tickets
    // ---------------------------
    public async Task<TicketApiDto> CreateTicketAsync(
    CreateTicketRequest req,
    CancellationToken ct)
    {
        // A ticket cannot be created without ClientLocalId. The server row is matched back to the
        // local ticket through it, and a missing one fails here before any request.
        if (req is null)
            throw new ArgumentNullException(nameof(req));

        if (string.IsNullOrWhiteSpace(req.ClientLocalId))
            throw new ArgumentException("ClientLocalId is required.", nameof(req));

        try
        {
            using var resp = await _http.PostAsJsonAsync(
                "api/tickets",
                req,
                ct);

            // The failure message carries the status and body, but the exception is built without
            // a StatusCode, so callers cannot filter on HttpRequestException.StatusCode for this
            // call.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new HttpRequestException(
                    $"CreateTicketAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
            }

            var created = await resp.Content.ReadFromJsonAsync<TicketApiDto>(cancellationToken: ct);

            // An empty result is an error, so the caller always receives the created ticket with
            // its server Id.
            if (created is null)
                throw new InvalidOperationException("CreateTicketAsync: empty response body.");

            return created;
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// PUTs changes to a ticket. Null means the server does not know this id (404); every other
    /// failure throws with the body.
    /// </summary>
    public async Task<TicketApiDto?> UpdateTicketAsync(
    string ticketId,
    UpdateTicketRequest req,
    CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));
        if (req is null)
            throw new ArgumentNullException(nameof(req));

        using var resp = await _http.PutAsJsonAsync(
            $"api/Tickets/{Uri.EscapeDataString(ticketId)}",
            req,
            ct);

        // If server doesn't have this TicketId, signal to caller with null.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"UpdateTicketAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        // A success status with a JSON null body throws, so null from this method always means
        // 404.
        var updated = await resp.Content.ReadFromJsonAsync<TicketApiDto>(cancellationToken: ct);
        if (updated is null)
            throw new InvalidOperationException("UpdateTicketAsync: empty response body.");

        return updated;
    }

    /// <summary>
    /// Create body. Status and Priority are integers, so an unset value goes out as 0.
    /// </summary>
    public sealed class CreateTicketRequest
    {
        public string? ClientLocalId { get; set; }

        public string? FactoryId { get; set; }
        public string? TeamId { get; set; }
        public string? PlantId { get; set; }
        public string? LineId { get; set; }
        public string? ModuleId { get; set; }
        public string? IssueTypeId { get; set; }

        public string? Title { get; set; }
        public string? Description { get; set; }

        public int Status { get; set; }
        public int Priority { get; set; }

        public string? CreatedByUserId { get; set; }
        public string? AssignedToUserId { get; set; }
    }

    /// <summary>
    /// Update body. Status and Priority are nullable here; when left null they are sent as JSON
    /// null instead of 0.
    /// </summary>
    public sealed class UpdateTicketRequest
    {
        public string? FactoryId { get; set; }
        public string? TeamId { get; set; }
        public string? PlantId { get; set; }
        public string? LineId { get; set; }
        public string? ModuleId { get; set; }
        public string? IssueTypeId { get; set; }

        public string? Title { get; set; }
        public string? Description { get; set; }

        public int? Status { get; set; }
        public int? Priority { get; set; }

        public string? CreatedByUserId { get; set; }
        public string? AssignedToUserId { get; set; }
    }

    /// <summary>
    /// Ticket row; Id uses default! and is filled by deserialization.
    /// </summary>
    public sealed class TicketApiDto
    {
        public string Id { get; set; } = default!;
        public string? ClientLocalId { get; set; }

        public string? FactoryId { get; set; }
        public string? TeamId { get; set; }
        public string? PlantId { get; set; }
        public string? LineId { get; set; }
        public string? ModuleId { get; set; }
        public string? IssueTypeId { get; set; }

        public string? Title { get; set; }
        public string? Description { get; set; }

        public int Status { get; set; }
        public int Priority { get; set; }

        public string? CreatedByUserId { get; set; }
        public string? AssignedToUserId { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Fetches one ticket. A 404 gives null; any other non-2xx status throws through
    /// EnsureSuccessStatusCode.
    /// </summary>
    public async Task<TicketApiDto?> GetTicketByIdAsync(string ticketId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));

        using var resp = await _http.GetAsync($"api/Tickets/{Uri.EscapeDataString(ticketId)}", ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<TicketApiDto>(cancellationToken: ct);
    }

    /// <summary>
    /// Reads a ticket's conversation version marker, which lets a caller tell whether the ticket's
    /// conversation changed without downloading it. 404 gives null.
    /// </summary>
    public async Task<TicketConversationMarkerDto?> GetTicketConversationMarkerAsync(
    string ticketId,
    CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
            throw new ArgumentException("ticketId is required.", nameof(ticketId));

        using var resp = await _http.GetAsync(
            $"api/Tickets/{Uri.EscapeDataString(ticketId)}/conversation-version",
            ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<TicketConversationMarkerDto>(cancellationToken: ct);
    }

    /// <summary>
    /// Markers for every ticket in one call. GetFromJsonAsync throws on non-2xx, and a JSON null
    /// body gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TicketConversationMarkerDto>> GetTicketConversationMarkersAsync(CancellationToken ct)
    {
        var items = await _http.GetFromJsonAsync<List<TicketConversationMarkerDto>>(
            "api/Tickets/conversation-versions",
            ct);

        return items ?? new List<TicketConversationMarkerDto>();
    }

    /// <summary>
    /// Incremental ticket fetch.
    /// </summary>
    public async Task<IReadOnlyList<TicketApiDto>> GetTicketsAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        var url = "api/Tickets?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
        {
            // Formatted without ToUniversalTime, unlike most list calls, so the caller's DateTime
            // kind decides the zone suffix.
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToString("o"));
        }

        var items = await _http.GetFromJsonAsync<List<TicketApiDto>>(url, ct);
        return items ?? new List<TicketApiDto>();
    }

    // ---------------------------
    // TicketSeen
    // ---------------------------

    public async Task<IReadOnlyList<TicketSeenApiDto>> GetTicketSeenAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        // Incremental fetch of ticket seen markers.
        var url = "api/TicketSeen?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<TicketSeenApiDto>>(url, ct);
        return items ?? new List<TicketSeenApiDto>();
    }

    /// <summary>
    /// Incremental fetch of ticket-to-team links.
    /// </summary>
    public async Task<IReadOnlyList<TicketTeamApiDto>> GetTicketTeamsAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        var url = "api/TicketTeams?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<TicketTeamApiDto>>(url, ct);
        return items ?? new List<TicketTeamApiDto>();
    }

    /// <summary>
    /// Records when a user last saw a ticket; SeenAtUtc is separate from the row's own CreatedAtUtc
    /// and UpdatedAtUtc.
    /// </summary>
    public sealed class TicketSeenApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string TicketId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;

        public DateTime SeenAtUtc { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Link row between a ticket and a team.
    /// </summary>
    public sealed class TicketTeamApiDto
    {
        public string Id { get; set; } = string.Empty;
        public string TicketId { get; set; } = string.Empty;
        public string TeamId { get; set; } = string.Empty;

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// TicketId is initialized with null!, so it holds null until deserialization sets it.
    /// ConversationVersion is the integer compared between calls.
    /// </summary>
    public sealed class TicketConversationMarkerDto
    {
        public string TicketId { get; set; } = null!;
        public int ConversationVersion { get; set; }
    }
    // ---------------------------
    // UserAppModules
    // ---------------------------
    public async Task<IReadOnlyList<UserAppModuleApiDto>> GetUserAppModulesAsync(
        bool includeDeleted,
        DateTime? sinceUtc = null,
        CancellationToken ct = default)
    {
        // Incremental fetch of per-user app-module permissions. sinceUtc and ct are optional here.
        var url = "api/UserAppModules?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<UserAppModuleApiDto>>(url, ct);
        return items ?? new List<UserAppModuleApiDto>();
    }

    /// <summary>
    /// One permission row: CanView and CanAdmin for one user on one app module.
    /// </summary>
    public sealed class UserAppModuleApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string AppModuleId { get; set; } = string.Empty;

        public bool CanView { get; set; }
        public bool CanAdmin { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    public sealed class CreateUserAppModuleRequest
    {
        public string UserId { get; set; } = "";
        public string AppModuleId { get; set; } = "";
        public bool CanView { get; set; }
        public bool CanAdmin { get; set; }
    }

    /// <summary>
    /// Grants a user access to an app module. The request body is built from the arguments, and a
    /// JSON null response throws.
    /// </summary>
    public async Task<UserAppModuleApiDto> CreateUserAppModuleAsync(
    string userId,
    string appModuleId,
    bool canView,
    bool canAdmin,
    CancellationToken ct = default)
    {
        var req = new CreateUserAppModuleRequest
        {
            UserId = userId,
            AppModuleId = appModuleId,
            CanView = canView,
            CanAdmin = canAdmin
        };

        var resp = await _http.PostAsJsonAsync("api/UserAppModules", req, ct);

        resp.EnsureSuccessStatusCode();

        var created = await resp.Content.ReadFromJsonAsync<UserAppModuleApiDto>(cancellationToken: ct);
        if (created is null)
            throw new InvalidOperationException("CreateUserAppModuleAsync returned empty response.");

        return created;
    }

    /// <summary>
    /// Revokes a permission row by its own escaped id.
    /// </summary>
    public async Task DeleteUserAppModuleAsync(string id, CancellationToken ct = default)
    {
        var resp = await _http.DeleteAsync($"api/UserAppModules/{Uri.EscapeDataString(id)}", ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Device registration row; PushToken is nullable, so a device can be registered without one.
    /// </summary>
    public sealed class UserDeviceApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string CompanyId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;

        public string DeviceId { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string? PushToken { get; set; }

        public bool IsActive { get; set; }
        public DateTime? LastSeenAtUtc { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    public sealed class RegisterUserDeviceRequest
    {
        public string DeviceId { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string? PushToken { get; set; }
    }

    /// <summary>
    /// Registers the current device. The raw server body becomes the exception message on failure,
    /// and every error is logged and rethrown.
    /// </summary>
    public async Task<UserDeviceApiDto> RegisterUserDeviceAsync(
    RegisterUserDeviceRequest request,
    CancellationToken ct)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("api/UserDevices/register", request, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception(string.IsNullOrWhiteSpace(body)
                    ? "RegisterUserDeviceAsync failed."
                    : body);
            }

            return await resp.Content.ReadFromJsonAsync<UserDeviceApiDto>(cancellationToken: ct)
                   ?? throw new InvalidOperationException("RegisterUserDeviceAsync: empty response body.");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.RegisterUserDeviceAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Shared result shape for creating and confirming an erasure request. ConfirmationMethod is
    /// only filled by the create call.
    /// </summary>
    public sealed class UserErasureCreateResponse
    {
        public bool Success { get; set; }
        public string ConfirmationMethod { get; set; } = "";
    }

    /// <summary>
    /// Starts an account-erasure request for the signed-in user. A valid session is required:
    /// without one, InvalidOperationException is thrown before any request is made.
    /// </summary>
    public async Task<UserErasureCreateResponse> CreateUserErasureRequestAsync(CancellationToken ct = default)
    {
        if (!await EnsureAuthenticatedAsync(ct))
            throw new InvalidOperationException("No valid authenticated session.");

        // The POST has no body; the server identifies the user from the bearer token that
        // EnsureAuthenticatedAsync just set.
        using var response = await _http.PostAsync(
            "api/UserErasedRequest/create",
            content: null,
            cancellationToken: ct);

        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<UserErasureCreateResponse>(cancellationToken: ct)
               ?? throw new InvalidOperationException("Empty user erasure response.");
    }

    /// <summary>
    /// Confirms an erasure with an emailed or sent code. It returns false only for the server's
    /// specific invalid-or-expired-code answer; any other failure throws.
    /// </summary>
    public async Task<bool> ConfirmUserErasureCodeAsync(string verificationCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(verificationCode))
            throw new ArgumentException("Verification code is required.", nameof(verificationCode));

        if (!await EnsureAuthenticatedAsync(ct))
            throw new InvalidOperationException("No valid authenticated session.");

        using var response = await _http.PostAsJsonAsync(
            "api/UserErasedRequest/confirm",
            new
            {
                verificationCode
            },
            cancellationToken: ct);

        // A 400 body is parsed to look for the code property. A 400 without the expected code
        // falls through to EnsureSuccessStatusCode, which throws.
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            using var problem = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken: ct);

            if (problem is not null &&
                problem.RootElement.TryGetProperty("code", out var codeElement) &&
                codeElement.GetString() == "invalid_or_expired_code")
            {
                return false;
            }
        }

        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<UserErasureCreateResponse>(cancellationToken: ct);

        // A JSON null body or Success false both give false.
        return result?.Success == true;
    }

    /// <summary>
    /// Confirms an erasure with the account password instead of a code, mirroring
    /// ConfirmUserErasureCodeAsync with the invalid_password code.
    /// </summary>
    public async Task<bool> ConfirmUserErasurePasswordAsync(string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Password is required.", nameof(password));

        if (!await EnsureAuthenticatedAsync(ct))
            throw new InvalidOperationException("No valid authenticated session.");

        using var response = await _http.PostAsJsonAsync(
            "api/UserErasedRequest/confirm-password",
            new
            {
                password
            },
            cancellationToken: ct);

        // Only the specific invalid_password code is treated as a wrong password. Other 400
        // responses throw through EnsureSuccessStatusCode below.
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            using var problem = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken: ct);

            if (problem is not null &&
                problem.RootElement.TryGetProperty("code", out var codeElement) &&
                codeElement.GetString() == "invalid_password")
            {
                return false;
            }
        }

        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<UserErasureCreateResponse>(cancellationToken: ct);

        return result?.Success == true;
    }



    /// <summary>
    /// Link row assigning a user to a factory.
    /// </summary>
    public sealed class UserFactoryApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string FactoryId { get; set; } = string.Empty;

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    public sealed class AddUserFactoryRequest
    {
        public string UserId { get; set; } = string.Empty;
        public string FactoryId { get; set; } = string.Empty;
    }

    public async Task<IReadOnlyList<UserFactoryApiDto>> GetUserFactoriesAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        // Incremental fetch of user-to-factory assignments.
        var url = "api/UserFactories?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("o"));

        var items = await _http.GetFromJsonAsync<List<UserFactoryApiDto>>(url, ct);
        return items ?? new List<UserFactoryApiDto>();
    }

    // POST api/UserFactories
    public async Task AddUserFactoryAsync(string userId, string factoryId, CancellationToken ct)
    {
        // The assignment is identified by the user and factory pair; no id is returned, and
        // success is just a 2xx status.
        var req = new AddUserFactoryRequest
        {
            UserId = userId,
            FactoryId = factoryId
        };

        var resp = await _http
            .PostAsJsonAsync("api/UserFactories", req, ct)
            .ConfigureAwait(false);

        // Failure throws InvalidOperationException with the raw body, or a status-based message
        // when the body is blank.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(body)
                    ? $"AddUserFactory failed: {(int)resp.StatusCode} {resp.ReasonPhrase}"
                    : body);
        }
    }

    // DELETE api/UserFactories?userId=...&factoryId=...
    public async Task RemoveUserFactoryAsync(string userId, string factoryId, CancellationToken ct)
    {
        // Removal addresses the assignment by the same pair in the query string, both values
        // escaped.
        var url = $"api/UserFactories?userId={Uri.EscapeDataString(userId)}&factoryId={Uri.EscapeDataString(factoryId)}";

        var resp = await _http.DeleteAsync(url, ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(body)
                    ? $"RemoveUserFactory failed: {(int)resp.StatusCode} {resp.ReasonPhrase}"
                    : body);
        }
    }

    // ---------------------------
    // Users
    // ---------------------------
    public async Task<IReadOnlyList<UserApiDto>> GetUsersAsync(
    bool includeDeleted = true,
    DateTime? sinceUtc = null,
    CancellationToken ct = default)
    {
        // Renews or clears the bearer header before fetching. Without a session the request still
        // goes out without the header, and a rejection surfaces from GetFromJsonAsync as
        // HttpRequestException.
        await ApplyAuthAsync(ct).ConfigureAwait(false);

        var url = $"api/Users?includeDeleted={(includeDeleted ? "true" : "false")}";
        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToString("o"));

        var items = await _http.GetFromJsonAsync<List<UserApiDto>>(url, ct);
        return items ?? new List<UserApiDto>();
    }

    /// <summary>
    /// User row. Only Id and Username default to non-null strings; every profile field is nullable.
    /// </summary>
    public sealed class UserApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }

        public string? DisplayName { get; set; }


        /// <summary>
        /// Role is free text as sent by the server.
        /// </summary>
        public string? Role { get; set; }

        public string Username { get; set; } = string.Empty;

        public string? Email { get; set; }
        public string? Phone { get; set; }

        public string? FirstName { get; set; }
        public string? LastName { get; set; }

        public string? Address { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create, restore and update body for a user. Only Username is non-nullable.
    /// </summary>
    public sealed class CreateUserRequest
    {
        public string Username { get; set; } = "";
        public string? DisplayName { get; set; }

        public string? Role { get; set; }
        public string? Email { get; set; }

        public string? Phone { get; set; }

        public string? FirstName { get; set; }
        public string? LastName { get; set; }

        public string? Address { get; set; }
    }

    /// <summary>
    /// Body of a 409 answer from user creation. UsernameMatch and EmailMatch tell which field
    /// collided, and UserId identifies the existing user.
    /// </summary>
    public sealed class CreateUserConflictDto
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public string? UserId { get; set; }
        public bool UsernameMatch { get; set; }
        public bool EmailMatch { get; set; }
    }

    /// <summary>
    /// Carries the parsed conflict to the caller, so the UI can offer to restore or open the
    /// existing user instead of showing a bare error. The message falls back to a fixed text when
    /// the server gave none.
    /// </summary>
    public sealed class CreateUserConflictException : Exception
    {
        public CreateUserConflictDto Conflict { get; }

        public CreateUserConflictException(CreateUserConflictDto conflict)
            : base(conflict.Message ?? "User creation conflict.")
        {
            Conflict = conflict;
        }
    }

    /// <summary>
    /// Creates a user. A 409 with a readable body throws CreateUserConflictException; any other
    /// non-2xx status, including a 409 with a JSON null body, throws HttpRequestException from
    /// EnsureSuccessStatusCode.
    /// </summary>
    public async Task<UserApiDto> CreateUserAsync(CreateUserRequest req, CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/Users", req, ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var conflict = await resp.Content.ReadFromJsonAsync<CreateUserConflictDto>(cancellationToken: ct);
            if (conflict is not null)
                throw new CreateUserConflictException(conflict);
        }

        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<UserApiDto>(cancellationToken: ct)
               ?? new UserApiDto();
    }

    /// <summary>
    /// Restores a deleted user by id through a POST to the restore route, sending the profile to
    /// apply.
    /// </summary>
    public async Task<UserApiDto> RestoreUserAsync(string userId, CreateUserRequest req, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("userId is required.", nameof(userId));

        if (req is null)
            throw new ArgumentNullException(nameof(req));

        var resp = await _http.PostAsJsonAsync($"api/Users/{userId}/restore", req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<UserApiDto>(cancellationToken: ct)
               ?? new UserApiDto();
    }

    /// <summary>
    /// Sets a user's password. The anonymous object serializes to a JSON object with a single
    /// newPassword property.
    /// </summary>
    public async Task SetUserPasswordAsync(
    string userId,
    string newPassword,
    CancellationToken ct)
    {
        try
        {
            var url = $"api/Users/{userId}/set-password";

            var body = new
            {
                newPassword = newPassword
            };

            var resp = await _http.PostAsJsonAsync(url, body, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var responseBody = await resp.Content.ReadAsStringAsync(ct);
                // The body is included in the message so the server's password rule text reaches
                // the caller.
                throw new Exception("SetPassword failed: " + responseBody);
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.SetUserPasswordAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Updates a user with PUT. Username is checked locally because the body replaces the profile
    /// and an empty username would fail on the server.
    /// </summary>
    public async Task<UserApiDto> UpdateUserAsync(string userId, CreateUserRequest req, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentException("userId is required.", nameof(userId));

            if (req is null)
                throw new ArgumentNullException(nameof(req));

            if (string.IsNullOrWhiteSpace(req.Username))
                throw new ArgumentException("Username is required for update.", nameof(req.Username));

            var resp = await _http.PutAsJsonAsync($"api/Users/{userId}", req, ct);

            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<UserApiDto>(cancellationToken: ct)
                   ?? new UserApiDto();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.UpdateUserAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Deletes a user by id, logging before rethrow.
    /// </summary>
    public async Task DeleteUserAsync(string userId, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentException("userId is required.", nameof(userId));

            var resp = await _http.DeleteAsync($"api/Users/{userId}", ct);
            resp.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "ApiClient.DeleteUserAsync failed.");
            throw;
        }
    }

    /// <summary>
    /// Fetches a map from key to a 64-bit value. The call renews the header first, and on failure
    /// throws HttpRequestException with StatusCode set, so callers can branch on the status.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> GetSyncStatusAsync(CancellationToken ct)
    {
        await ApplyAuthAsync(ct).ConfigureAwait(false);

        using var resp = await _http.GetAsync("api/SyncStatus", ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);

            throw new HttpRequestException(
                $"GetSyncStatusAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. " +
                $"Body: {body}",
                inner: null,
                statusCode: resp.StatusCode);
        }

        // A JSON null body becomes an empty dictionary rather than an error.
        return await resp.Content.ReadFromJsonAsync<Dictionary<string, long>>(cancellationToken: ct)
               ?? new Dictionary<string, long>();
    }

    // ---------------------------
    // TransportAttachments
    // ---------------------------
    public async Task<TransportAttachmentApiDto?> UploadTransportAttachmentAsync(
        string transportCommentId,
        string clientLocalId,
        string localPath,
        string originalFileName,
        string? contentType,
        CancellationToken ct)
    {
        // Uploads one file to a transport comment's attachments route. All three identifiers must
        // be non-blank; they are checked before the file system is touched.
        if (string.IsNullOrWhiteSpace(transportCommentId))
            throw new ArgumentException("transportCommentId is required.", nameof(transportCommentId));

        if (string.IsNullOrWhiteSpace(clientLocalId))
            throw new ArgumentException("clientLocalId is required.", nameof(clientLocalId));

        if (string.IsNullOrWhiteSpace(localPath))
            throw new ArgumentException("localPath is required.", nameof(localPath));

        // A missing file throws FileNotFoundException with the path, unlike the ticket upload,
        // which throws InvalidOperationException.
        if (!File.Exists(localPath))
            throw new FileNotFoundException("Transport attachment file was not found.", localPath);

        // The stream stays open until PostAsync has sent the form; the using declarations dispose
        // it at the end of the method.
        await using var fileStream = File.OpenRead(localPath);
        using var multipart = new MultipartFormDataContent();

        using var fileContent = new StreamContent(fileStream);

        if (!string.IsNullOrWhiteSpace(contentType))
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        // Same form layout as the ticket upload: a "files" part and a matching "clientLocalIds"
        // field. The name falls back to the last segment of localPath.
        multipart.Add(
            fileContent,
            "files",
            string.IsNullOrWhiteSpace(originalFileName)
                ? Path.GetFileName(localPath)
                : originalFileName);

        multipart.Add(new StringContent(clientLocalId), "clientLocalIds");

        var url = $"api/transport-comments/{Uri.EscapeDataString(transportCommentId)}/attachments";

        using var resp = await _http.PostAsync(url, multipart, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"UploadTransportAttachmentAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        // The route answers with a list; only its first element is returned. An empty list is
        // treated as an error, so the nullable return type never carries null from this method.
        var list = await resp.Content.ReadFromJsonAsync<List<TransportAttachmentApiDto>>(cancellationToken: ct);
        if (list is null || list.Count == 0)
            throw new InvalidOperationException("UploadTransportAttachmentAsync: empty response body.");

        return list[0];
    }

    public async Task<List<TransportAttachmentApiDto>> GetTransportAttachmentsAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        // The query is collected in a list and joined with "&". bool.ToString() gives
        // "True"/"False", hence ToLowerInvariant to send true/false.
        var query = new List<string>
        {
            $"includeDeleted={includeDeleted.ToString().ToLowerInvariant()}"
        };

        if (sinceUtc.HasValue)
        {
            var iso = sinceUtc.Value.ToUniversalTime().ToString("o");
            query.Add($"sinceUtc={Uri.EscapeDataString(iso)}");
        }

        // For example, includeDeleted true with no sinceUtc gives
        // transport-attachments?includeDeleted=true.
        var url = $"api/transport-attachments?{string.Join("&", query)}";

        using var resp = await _http.GetAsync(url, ct);

        // Checked by hand instead of through GetFromJsonAsync, so the failure message can include
        // the response body.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"GetTransportAttachmentsAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        return await resp.Content.ReadFromJsonAsync<List<TransportAttachmentApiDto>>(cancellationToken: ct)
               ?? new List<TransportAttachmentApiDto>();
    }

    /// <summary>
    /// Downloads a transport attachment into memory by its server id, which is escaped into the
    /// path.
    /// </summary>
    public async Task<byte[]> DownloadTransportAttachmentAsync(
    string attachmentServerId,
    CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(attachmentServerId))
            throw new ArgumentException("attachmentServerId is required.", nameof(attachmentServerId));

        var url = $"api/transport-attachments/{Uri.EscapeDataString(attachmentServerId)}/download";

        using var resp = await _http.GetAsync(url, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"DownloadTransportAttachmentAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Transport attachment row. OriginalFileName is the name sent on upload; StoredFileName and
    /// StoragePath describe where the server keeps the file.
    /// </summary>
    public sealed class TransportAttachmentApiDto
    {
        public string Id { get; set; } = default!;
        public string ClientLocalId { get; set; } = default!;
        public string TransportCommentId { get; set; } = default!;

        public string OriginalFileName { get; set; } = default!;
        public string StoredFileName { get; set; } = default!;

        public string ContentType { get; set; } = default!;
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; } = default!;

        public string StoragePath { get; set; } = default!;

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Attachment description carrying a local file path along with its hash and size; AttachmentId
    /// is nullable.
    /// </summary>
    public sealed class CreateTransportAttachment
    {
        public string? AttachmentId { get; set; }
        public string TransportCommentId { get; set; } = default!;
        public string ClientLocalId { get; set; } = default!;

        public string LocalPath { get; set; } = default!;
        public string OriginalFileName { get; set; } = default!;
        public string ContentType { get; set; } = default!;

        public long SizeBytes { get; set; }
        public string Sha256 { get; set; } = default!;
    }

    // ---------------------------
    // TransportComments
    // ---------------------------
    public async Task<IReadOnlyList<TransportCommentApiDto>> GetTransportCommentsByRequestAsync(
    string transportRequestId,
    bool includeDeleted,
    CancellationToken ct)
    {
        // Comments of one transport request. There is no sinceUtc filter; includeDeleted is still
        // sent.
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        var url =
            $"api/TransportComments/by-request/{Uri.EscapeDataString(transportRequestId)}" +
            $"?includeDeleted={(includeDeleted ? "true" : "false")}";

        var items = await _http.GetFromJsonAsync<List<TransportCommentApiDto>>(url, ct);
        return items ?? new List<TransportCommentApiDto>();
    }

    public async Task<IReadOnlyList<TransportCommentApiDto>> GetTransportCommentsAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        // Incremental fetch of all transport comments.
        var url = "api/TransportComments?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
        {
            // Not converted with ToUniversalTime before formatting.
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToString("o"));
        }

        var items = await _http.GetFromJsonAsync<List<TransportCommentApiDto>>(url, ct);
        return items ?? new List<TransportCommentApiDto>();
    }

    /// <summary>
    /// Posts a comment. Client id, request id and non-blank content are all checked before sending,
    /// each reported as an ArgumentException on req.
    /// </summary>
    public async Task<TransportCommentApiDto> CreateTransportCommentAsync(
    CreateTransportComment req,
    CancellationToken ct)
    {
        if (req is null)
            throw new ArgumentNullException(nameof(req));
        if (string.IsNullOrWhiteSpace(req.ClientLocalId))
            throw new ArgumentException("ClientLocalId is required.", nameof(req));
        if (string.IsNullOrWhiteSpace(req.TransportRequestId))
            throw new ArgumentException("TransportRequestId is required.", nameof(req));
        if (string.IsNullOrWhiteSpace(req.Content))
            throw new ArgumentException("Content is required.", nameof(req));

        using var resp = await _http.PostAsJsonAsync(
            "api/TransportComments",
            req,
            ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"CreateTransportCommentAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        // A JSON null body throws, so the caller always receives the created comment.
        var created = await resp.Content.ReadFromJsonAsync<TransportCommentApiDto>(cancellationToken: ct);
        if (created is null)
            throw new InvalidOperationException("CreateTransportCommentAsync: empty response body.");

        return created;
    }

    /// <summary>
    /// Comment row; AuthorUserId and ClientLocalId may be null.
    /// </summary>
    public sealed class TransportCommentApiDto
    {
        public string Id { get; set; } = default!;
        public string? CompanyId { get; set; }
        public string TransportRequestId { get; set; } = default!;

        public string? ClientLocalId { get; set; }
        public string? AuthorUserId { get; set; }
        public string Content { get; set; } = default!;

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create body; AuthorUserId is optional.
    /// </summary>
    public sealed class CreateTransportComment
    {
        public string TransportRequestId { get; set; } = default!;
        public string ClientLocalId { get; set; } = default!;

        public string? AuthorUserId { get; set; }
        public string Content { get; set; } = default!;
    }

    // ---------------------------
    // TransportRequests
    // ---------------------------
    public async Task<TransportRequestApiDto> CreateTransportRequestAsync(
    CreateTransportRequest req,
    CancellationToken ct)
    {
        // Creates a transport request. ClientLocalId is required; other fields are sent as given.
        if (req is null)
            throw new ArgumentNullException(nameof(req));

        if (string.IsNullOrWhiteSpace(req.ClientLocalId))
            throw new ArgumentException("ClientLocalId is required.", nameof(req));

        using var resp = await _http.PostAsJsonAsync(
            "api/TransportRequests",
            req,
            ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"CreateTransportRequestAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        var created = await resp.Content.ReadFromJsonAsync<TransportRequestApiDto>(cancellationToken: ct);

        if (created is null)
            throw new InvalidOperationException("CreateTransportRequestAsync: empty response body.");

        return created;
    }

    /// <summary>
    /// PUTs edits to a transport request. The body's ExpectedVersion lets the server detect a
    /// concurrent edit; that case comes back as TransportRequestConflictException, and any other
    /// failure as HttpRequestException with StatusCode set.
    /// </summary>
    public async Task<TransportRequestApiDto?> UpdateTransportRequestAsync(
        string transportRequestId,
        UpdateTransportRequest req,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));
        if (req is null)
            throw new ArgumentNullException(nameof(req));

        using var resp = await _http.PutAsJsonAsync(
            $"api/TransportRequests/{Uri.EscapeDataString(transportRequestId)}",
            req,
            ct);

        if (!resp.IsSuccessStatusCode)
        {
            // Read as a string first so the same text serves both the conflict parsing and the
            // generic error message.
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                TransportRequestConflictResponse? conflict = null;

                try
                {
                    // Parsed by hand with case-insensitive names, because the body is already a
                    // string and the default JsonSerializer options match property names
                    // case-sensitively.
                    conflict = JsonSerializer.Deserialize<TransportRequestConflictResponse>(
                        body,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                }
                catch
                {
                    // ignore parse problems, generic exception below
                }

                // Only a 409 whose code is transport_request_conflict, in any case, becomes the
                // typed exception. A 409 with another or unreadable body falls through to the
                // generic error.
                if (conflict is not null &&
                    string.Equals(conflict.Code, "transport_request_conflict", StringComparison.OrdinalIgnoreCase))
                {
                    throw new TransportRequestConflictException(
                        conflict.Code,
                        conflict.Message,
                        conflict.TransportRequestId,
                        conflict.ExpectedVersion,
                        conflict.CurrentVersion,
                        conflict.UpdatedByUserId,
                        conflict.UpdatedByDisplayName,
                        conflict.UpdatedAtUtc);
                }
            }

            // StatusCode is set on the exception, so callers can still tell a 409 without the
            // expected body from other failures.
            throw new HttpRequestException(
                $"UpdateTransportRequestAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}",
                inner: null,
                statusCode: resp.StatusCode);
        }

        // A JSON null body throws, so the nullable return type never carries null from this
        // method.
        var updated = await resp.Content.ReadFromJsonAsync<TransportRequestApiDto>(cancellationToken: ct);
        if (updated is null)
            throw new InvalidOperationException("UpdateTransportRequestAsync: empty response body.");

        return updated;
    }

    /// <summary>
    /// Moves a transport request to another status through its own route. Status must be non-blank;
    /// failures throw with StatusCode set.
    /// </summary>
    public async Task<TransportRequestApiDto?> ChangeTransportRequestStatusAsync(
    string transportRequestId,
    ChangeTransportRequestStatusRequest req,
    CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        if (req is null)
            throw new ArgumentNullException(nameof(req));

        if (string.IsNullOrWhiteSpace(req.Status))
            throw new ArgumentException("Status is required.", nameof(req));

        using var resp = await _http.PutAsJsonAsync(
            $"api/TransportRequests/{Uri.EscapeDataString(transportRequestId)}/status",
            req,
            ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"ChangeTransportRequestStatusAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}",
                inner: null,
                statusCode: resp.StatusCode);
        }

        var updated = await resp.Content.ReadFromJsonAsync<TransportRequestApiDto>(cancellationToken: ct);
        if (updated is null)
            throw new InvalidOperationException("ChangeTransportRequestStatusAsync: empty response body.");

        return updated;
    }

    public async Task<IReadOnlyList<TransportRequestApiDto>> GetTransportRequestsAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        // Incremental fetch of transport requests.
        var url = "api/TransportRequests?includeDeleted=" + (includeDeleted ? "true" : "false");

        if (sinceUtc is not null)
        {
            // Not converted with ToUniversalTime before formatting.
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToString("o"));
        }

        var items = await _http.GetFromJsonAsync<List<TransportRequestApiDto>>(url, ct);
        return items ?? new List<TransportRequestApiDto>();
    }

    /// <summary>
    /// Fetches one transport request. A 404 gives null; other non-2xx statuses throw with the body.
    /// </summary>
    public async Task<TransportRequestApiDto?> GetTransportRequestByIdAsync(
        string transportRequestId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        using var resp = await _http.GetAsync(
            $"api/TransportRequests/{Uri.EscapeDataString(transportRequestId)}",
            ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"GetTransportRequestByIdAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        return await resp.Content.ReadFromJsonAsync<TransportRequestApiDto>(cancellationToken: ct);
    }

    /// <summary>
    /// Deletes a transport request by escaped id. Failure throws with StatusCode set and the body
    /// in the message.
    /// </summary>
    public async Task DeleteTransportRequestAsync(string transportRequestId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        using var resp = await _http.DeleteAsync(
            $"api/TransportRequests/{Uri.EscapeDataString(transportRequestId)}",
            ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"DeleteTransportRequestAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}",
                inner: null,
                statusCode: resp.StatusCode);
        }
    }

    /// <summary>
    /// Transport request row. Status is a string here, unlike tickets' integer status. The *AtUtc
    /// fields record when each workflow step happened and stay null until then.
    /// </summary>
    public sealed class TransportRequestApiDto
    {
        public string Id { get; set; } = default!;
        public string? CompanyId { get; set; }
        public string? ClientLocalId { get; set; }

        public string RequestNo { get; set; } = default!;
        public string Client { get; set; } = default!;
        public string? CarrierName { get; set; }
        public string? LoadingAddress { get; set; }
        public DateTime? LoadingAtUtc { get; set; }
        public DateTime? RequiredByUtc { get; set; }
        public string? UnloadingAddress { get; set; }
        public string Material { get; set; } = default!;
        /// <summary>
        /// Decimal keeps quantities and prices exact through JSON, without binary floating-point
        /// rounding.
        /// </summary>
        public decimal? QuantityKg { get; set; }
        public string? DriverName { get; set; }
        public string? TruckText { get; set; }
        public decimal? FreightPrice { get; set; }
        public string Status { get; set; } = default!;
        public string? Note { get; set; }

        public string? RequestedByUserId { get; set; }
        public string? AcceptedByUserId { get; set; }
        public string? UpdatedByUserId { get; set; }

        public DateTime RequestedAtUtc { get; set; }
        public DateTime? AcceptedAtUtc { get; set; }
        public DateTime? OrderedAtUtc { get; set; }
        public DateTime? LoadedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public DateTime? CancelledAtUtc { get; set; }

        public DateTime? DeferredUntilUtc { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create body. RequestNo is optional; Client, Material and Status use default! and go out as
    /// null if unset.
    /// </summary>
    public sealed class CreateTransportRequest
    {
        public string? ClientLocalId { get; set; }

        public string? RequestNo { get; set; }
        public string Client { get; set; } = default!;
        public string? CarrierName { get; set; }
        public string? LoadingAddress { get; set; }
        public DateTime? LoadingAtUtc { get; set; }
        public DateTime? RequiredByUtc { get; set; }
        public string? UnloadingAddress { get; set; }
        public string Material { get; set; } = default!;
        public decimal? QuantityKg { get; set; }
        public string? DriverName { get; set; }
        public string? TruckText { get; set; }
        public decimal? FreightPrice { get; set; }
        public string Status { get; set; } = default!;
        public string? Note { get; set; }

        public string? RequestedByUserId { get; set; }
        public string? AcceptedByUserId { get; set; }

        public DateTime? DeferredUntilUtc { get; set; }
    }

    /// <summary>
    /// Edit body. It has no Status field, so status changes go through
    /// ChangeTransportRequestStatusAsync.
    /// </summary>
    public sealed class UpdateTransportRequest
    {
        public string? RequestNo { get; set; }
        public string Client { get; set; } = default!;
        public string? CarrierName { get; set; }
        public string? LoadingAddress { get; set; }
        public DateTime? LoadingAtUtc { get; set; }
        public DateTime? RequiredByUtc { get; set; }
        public string? UnloadingAddress { get; set; }
        public string Material { get; set; } = default!;
        public decimal? QuantityKg { get; set; }
        public string? DriverName { get; set; }
        public string? TruckText { get; set; }
        public decimal? FreightPrice { get; set; }
        public string? Note { get; set; }
        public DateTime? DeferredUntilUtc { get; set; }

        /// <summary>
        /// The Version of the row as the client last read it. The server's 409 reply reports it
        /// back as ExpectedVersion next to its CurrentVersion.
        /// </summary>
        public int ExpectedVersion { get; set; }
      
    }

    /// <summary>
    /// Private shape of the 409 body, used only to build TransportRequestConflictException.
    /// UpdatedBy* and UpdatedAtUtc say who changed the row and when.
    /// </summary>
    private sealed class TransportRequestConflictResponse
    {
        public string Code { get; set; } = default!;
        public string Message { get; set; } = default!;

        public string TransportRequestId { get; set; } = default!;

        public int ExpectedVersion { get; set; }
        public int CurrentVersion { get; set; }

        public string? UpdatedByUserId { get; set; }
        public string? UpdatedByDisplayName { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Body of the status route. AcceptedByUserId and DeferredUntilUtc are optional extras that go
    /// with certain status changes.
    /// </summary>
    public sealed class ChangeTransportRequestStatusRequest
    {
        public string Status { get; set; } = default!;
        public string? AcceptedByUserId { get; set; }
        public DateTime? DeferredUntilUtc { get; set; }
    }

    // ---------------------------
    // TransportSeen
    // ---------------------------
    public async Task<TransportSeenApiDto> MarkTransportSeenAsync(
    string transportRequestServerId,
    CancellationToken ct)
    {
        // Marks a transport request as seen by the current user; the server takes the user from
        // the session. The server id must be non-blank.
        if (string.IsNullOrWhiteSpace(transportRequestServerId))
            throw new ArgumentException("transportRequestServerId is required.", nameof(transportRequestServerId));

        // TransportSeenId is left null, so only the request id is sent.
        var body = new CreateTransportSeen
        {
            TransportRequestId = transportRequestServerId
        };

        using var resp = await _http.PostAsJsonAsync(
            "api/TransportSeen",
            body,
            ct);

        if (!resp.IsSuccessStatusCode)
        {
            var respBody = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"MarkTransportSeenAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {respBody}");
        }

        // A JSON null body throws, so the caller always receives the stored seen row.
        var dto = await resp.Content.ReadFromJsonAsync<TransportSeenApiDto>(cancellationToken: ct);
        if (dto is null)
            throw new InvalidOperationException("MarkTransportSeenAsync: empty response body.");

        return dto;
    }

    /// <summary>
    /// Seen markers of one transport request, for example to list who has opened it.
    /// </summary>
    public async Task<List<TransportSeenApiDto>> GetTransportSeenByRequestAsync(
        string transportRequestServerId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(transportRequestServerId))
            throw new ArgumentException("transportRequestServerId is required.", nameof(transportRequestServerId));

        var url =
            $"api/TransportSeen/by-request/{Uri.EscapeDataString(transportRequestServerId)}";

        using var resp = await _http.GetAsync(url, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"GetTransportSeenByRequestAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        return await resp.Content.ReadFromJsonAsync<List<TransportSeenApiDto>>(cancellationToken: ct)
               ?? new List<TransportSeenApiDto>();
    }

    public async Task<List<TransportSeenApiDto>> GetTransportSeenAsync(
    bool includeDeleted,
    DateTime? sinceUtc,
    CancellationToken ct)
    {
        // Same query-list construction as GetTransportAttachmentsAsync, with UTC conversion of
        // sinceUtc.
        var query = new List<string>
        {
            $"includeDeleted={includeDeleted.ToString().ToLowerInvariant()}"
        };

        if (sinceUtc.HasValue)
        {
            var iso = sinceUtc.Value.ToUniversalTime().ToString("o");
            query.Add($"sinceUtc={Uri.EscapeDataString(iso)}");
        }

        var url = $"api/TransportSeen?{string.Join("&", query)}";

        using var resp = await _http.GetAsync(url, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"GetTransportSeenAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        return await resp.Content.ReadFromJsonAsync<List<TransportSeenApiDto>>(cancellationToken: ct)
               ?? new List<TransportSeenApiDto>();
    }

    /// <summary>
    /// Seen markers of the signed-in user only, through the mine route, with the same query
    /// handling as the general seen fetch.
    /// </summary>
    public async Task<List<TransportSeenApiDto>> GetMyTransportSeenAsync(
        bool includeDeleted,
        DateTime? sinceUtc,
        CancellationToken ct)
    {
        var query = new List<string>
        {
            $"includeDeleted={includeDeleted.ToString().ToLowerInvariant()}"
        };

        if (sinceUtc.HasValue)
        {
            var iso = sinceUtc.Value.ToUniversalTime().ToString("o");
            query.Add($"sinceUtc={Uri.EscapeDataString(iso)}");
        }

        var url = $"api/TransportSeen/mine?{string.Join("&", query)}";

        using var resp = await _http.GetAsync(url, ct);

        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"GetMyTransportSeenAsync failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");
        }

        return await resp.Content.ReadFromJsonAsync<List<TransportSeenApiDto>>(cancellationToken: ct)
               ?? new List<TransportSeenApiDto>();
    }

    /// <summary>
    /// Seen row linking one user and one transport request.
    /// </summary>
    public sealed class TransportSeenApiDto
    {
        public string Id { get; set; } = default!;
        public string CompanyId { get; set; } = default!;
        public string TransportRequestId { get; set; } = default!;
        public string UserId { get; set; } = default!;
        public DateTime SeenAtUtc { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Create body; TransportSeenId is optional.
    /// </summary>
    public sealed class CreateTransportSeen
    {
        public string TransportRequestId { get; set; } = default!;
        public string? TransportSeenId { get; set; }
    }

    // ---------------------------
    // TransportUsers
    // ---------------------------
    public async Task<IReadOnlyList<TransportUserApiDto>> GetTransportUsersAsync(
        bool includeDeleted = true,
        DateTime? sinceUtc = null,
        CancellationToken ct = default)
    {
        // Every transport-user call renews the bearer header first through ApplyAuthAsync. When no
        // session exists the header is cleared and the server decides.
        await ApplyAuthAsync(ct).ConfigureAwait(false);

        var url = $"api/TransportUsers?includeDeleted={(includeDeleted ? "true" : "false")}";
        if (sinceUtc is not null)
            url += "&sinceUtc=" + Uri.EscapeDataString(sinceUtc.Value.ToString("o"));

        // Not converted with ToUniversalTime before formatting (see the URL above).
        var items = await _http.GetFromJsonAsync<List<TransportUserApiDto>>(url, ct);
        return items ?? new List<TransportUserApiDto>();
    }

    public async Task<TransportUserApiDto?> GetTransportUserByUserIdAsync(
        string userId,
        CancellationToken ct = default)
    {
        // Looks up the transport role of one user. 404 gives null; other failures throw through
        // EnsureSuccessStatusCode. The userId is escaped and must not be null.
        await ApplyAuthAsync(ct).ConfigureAwait(false);

        var resp = await _http.GetAsync($"api/TransportUsers/by-user/{Uri.EscapeDataString(userId)}", ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<TransportUserApiDto>(cancellationToken: ct);
    }

    public async Task<TransportUserApiDto> CreateTransportUserAsync(
        string userId,
        string role,
        CancellationToken ct = default)
    {
        await ApplyAuthAsync(ct).ConfigureAwait(false);

        // The whole DTO is serialized, so besides UserId and Role the server also receives the
        // empty Id, null CompanyId and default dates and counters.
        var body = new TransportUserApiDto
        {
            UserId = userId,
            Role = role
        };

        var resp = await _http.PostAsJsonAsync("api/TransportUsers", body, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<TransportUserApiDto>(cancellationToken: ct)
               ?? throw new InvalidOperationException("Transport user create returned empty response.");
    }

    public async Task<TransportUserApiDto> UpdateTransportUserAsync(
        string id,
        string role,
        CancellationToken ct = default)
    {
        await ApplyAuthAsync(ct).ConfigureAwait(false);

        // Only Role is set; UserId goes out as an empty string and the other fields as defaults,
        // with the row chosen by the id in the path.
        var body = new TransportUserApiDto
        {
            Role = role
        };

        var resp = await _http.PutAsJsonAsync($"api/TransportUsers/{Uri.EscapeDataString(id)}", body, ct);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<TransportUserApiDto>(cancellationToken: ct)
               ?? throw new InvalidOperationException("Transport user update returned empty response.");
    }

    /// <summary>
    /// Deletes a transport-user row by its own escaped id after renewing the header.
    /// </summary>
    public async Task DeleteTransportUserAsync(string id, CancellationToken ct = default)
    {
        await ApplyAuthAsync(ct).ConfigureAwait(false);

        var resp = await _http.DeleteAsync($"api/TransportUsers/{Uri.EscapeDataString(id)}", ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Transport role of one user; Role is free text defined by the server.
    /// </summary>
    public sealed class TransportUserApiDto
    {
        public string Id { get; set; } = string.Empty;

        public string? CompanyId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
        public int SyncState { get; set; }
        public int Version { get; set; }
    }

}
