// Stands in for the Fennorio REST backend: its in-memory store (documents by collection, tokens, markers, codes, blobs).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Fennorio.Backend;

public sealed record Caller(string CompanyId, string UserId, string Role, bool Deleted);

public sealed class TokenInfo
{
    public string CompanyId = "", UserId = "", RefreshToken = "";
    public DateTime ExpiresAtUtc;
    public bool Revoked;
}

public sealed class PendingCode
{
    public string Id = "", Code = "";
    public JsonObject Request = new();
    public DateTime ExpiresAtUtc;
    public int Attempts;
}

public sealed class Store
{
    public readonly object Gate = new();
    public TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(60);
    public string UpdateVersion = "1.0.0";

    readonly Dictionary<string, Dictionary<string, JsonObject>> _docs = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _passwords = new();                 // userId -> pbkdf2 hash
    readonly Dictionary<string, TokenInfo> _access = new(), _refresh = new();
    readonly Dictionary<(string, string), long> _markers = new();
    readonly Dictionary<(string, string), int> _conversation = new();
    public readonly Dictionary<string, PendingCode> Registrations = new();
    public readonly Dictionary<string, PendingCode> Erasures = new();        // userId -> pending erasure
    public readonly Dictionary<string, (byte[] Bytes, string ContentType)> Blobs = new();
    /// <summary>Last code "e-mailed" per address (printed on the console as well).</summary>
    public readonly Dictionary<string, string> SentCodes = new(StringComparer.OrdinalIgnoreCase);
    DateTime _last;

    // ---- time and formats
    public DateTime Tick()
    {
        var now = DateTime.UtcNow;
        if (now <= _last) now = _last.AddTicks(1);
        return _last = now;
    }

    public static string Iso(DateTime d) =>
        d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    public static DateTime? ParseUtc(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.UtcDateTime : null;

    public static string? Str(JsonObject o, string name) =>
        o.TryGetPropertyValue(name, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    static JsonNode? Norm(string field, JsonNode? v) =>
        field.EndsWith("Utc") && v is JsonValue jv && jv.TryGetValue<string>(out var s) && ParseUtc(s) is { } d
            ? JsonValue.Create(Iso(d)) : v?.DeepClone();

    // ---- documents
    Dictionary<string, JsonObject> Col(string col) =>
        _docs.TryGetValue(col, out var c) ? c : _docs[col] = new Dictionary<string, JsonObject>();

    public IEnumerable<JsonObject> All(string col, string companyId) =>
        Col(col).Values.Where(d => Str(d, "companyId") == companyId);

    public IEnumerable<JsonObject> Everything(string col) => Col(col).Values;

    public static bool IsDeleted(JsonObject d) => d["deletedAtUtc"] is not null;

    public JsonObject? Get(string col, string companyId, string id) =>
        Col(col).TryGetValue(id, out var d) && Str(d, "companyId") == companyId ? d : null;

    public JsonObject? Active(string col, string companyId, string id) =>
        Get(col, companyId, id) is { } d && !IsDeleted(d) ? d : null;

    public List<JsonObject> List(string col, string companyId, bool? includeDeleted, string? sinceUtc, Func<JsonObject, bool>? where = null)
    {
        var since = ParseUtc(sinceUtc)?.AddMinutes(-2);          // grace window for the client's clock-based cursors
        var tombstones = includeDeleted == true || since is not null;
        return All(col, companyId)
            .Where(d => tombstones || !IsDeleted(d))
            .Where(d => since is null || ParseUtc(Str(d, "updatedAtUtc")) >= since)
            .Where(d => where is null || where(d))
            .OrderBy(d => Str(d, "updatedAtUtc"), StringComparer.Ordinal)
            .Select(d => (JsonObject)d.DeepClone())
            .ToList();
    }

    public JsonObject Insert(string col, string companyId, JsonObject fields, string? preferredId = null)
    {
        var c = Col(col);
        var id = !string.IsNullOrWhiteSpace(preferredId) && !c.ContainsKey(preferredId) ? preferredId : Guid.NewGuid().ToString();
        var now = Iso(Tick());
        var doc = new JsonObject { ["id"] = id, ["companyId"] = companyId };
        foreach (var (k, v) in fields) doc[k] = v?.DeepClone();
        doc["createdAtUtc"] = now;
        doc["updatedAtUtc"] = now;
        doc["deletedAtUtc"] = null;
        doc["syncState"] = 0;
        doc["version"] = 1;
        c[id] = doc;
        return doc;
    }

    /// <summary>Copies the named fields present in <paramref name="body"/> ("name=default" gives a default, "@caller" = caller id).</summary>
    public static void Apply(JsonObject doc, JsonObject body, IEnumerable<string> fields, bool mergeNonNull, Caller? caller, bool create)
    {
        foreach (var spec in fields)
        {
            var eq = spec.IndexOf('=');
            var name = (eq < 0 ? spec : spec[..eq]).TrimEnd('!');
            if (body.TryGetPropertyValue(name, out var v) && !(mergeNonNull && v is null))
                doc[name] = Norm(name, v);
            else if (create && !doc.ContainsKey(name))
                doc[name] = null;
            if (eq >= 0 && doc[name] is null)
                doc[name] = spec[(eq + 1)..] == "@caller" ? caller?.UserId : JsonNode.Parse(spec[(eq + 1)..]);
        }
    }

    public static string? Missing(JsonObject body, IEnumerable<string> fields) =>
        fields.Where(f => f.Split('=')[0].EndsWith('!')).Select(f => f.Split('=')[0].TrimEnd('!'))
              .FirstOrDefault(f => string.IsNullOrWhiteSpace(body[f]?.ToString()));

    public void Touch(JsonObject doc)
    {
        doc["updatedAtUtc"] = Iso(Tick());
        doc["version"] = (doc["version"]?.GetValue<int>() ?? 0) + 1;
    }

    public void SoftDelete(JsonObject doc)
    {
        if (!IsDeleted(doc)) doc["deletedAtUtc"] = Iso(Tick());
        Touch(doc);
    }

    public static JsonObject Out(JsonObject doc) => (JsonObject)doc.DeepClone();

    // ---- markers and conversation versions
    public void Bump(string companyId, string? domains)
    {
        foreach (var d in (domains ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            _markers[(companyId, d)] = _markers.GetValueOrDefault((companyId, d)) + 1;
    }

    public Dictionary<string, long> Markers(string companyId) =>
        new[] { "security", "access", "transport" }.ToDictionary(d => d, d => _markers.GetValueOrDefault((companyId, d)));

    public void BumpConversation(string companyId, string? ticketId)
    {
        if (!string.IsNullOrEmpty(ticketId))
            _conversation[(companyId, ticketId)] = _conversation.GetValueOrDefault((companyId, ticketId)) + 1;
    }

    public int Conversation(string companyId, string ticketId) => _conversation.GetValueOrDefault((companyId, ticketId));

    // ---- passwords
    public void SetPassword(string userId, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
        _passwords[userId] = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }

    public bool CheckPassword(string userId, string? password)
    {
        if (password is null || !_passwords.TryGetValue(userId, out var stored)) return false;
        var parts = stored.Split(':');
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 10_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
    }

    public void ForgetPassword(string userId) => _passwords.Remove(userId);

    // ---- tokens
    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Issues an access + refresh token pair and returns the LoginResponse shape.</summary>
    public JsonObject IssueTokens(JsonObject user)
    {
        var companyId = Str(user, "companyId")!;
        var userId = Str(user, "id")!;
        var refresh = NewToken();
        var access = NewToken();
        var expires = DateTime.UtcNow.Add(AccessTokenLifetime);
        _refresh[refresh] = new TokenInfo { CompanyId = companyId, UserId = userId, ExpiresAtUtc = DateTime.UtcNow.AddDays(30) };
        _access[access] = new TokenInfo { CompanyId = companyId, UserId = userId, ExpiresAtUtc = expires, RefreshToken = refresh };
        return new JsonObject
        {
            ["token"] = access, ["refreshToken"] = refresh, ["expiresAtUtc"] = Iso(expires),
            ["companyId"] = companyId, ["userId"] = userId, ["role"] = Str(user, "role") ?? "User",
            ["username"] = Str(user, "username") ?? "", ["displayName"] = Str(user, "displayName"),
        };
    }

    public Caller? Authenticate(string? bearer)
    {
        if (bearer is null || !_access.TryGetValue(bearer, out var t) || t.Revoked || t.ExpiresAtUtc <= DateTime.UtcNow) return null;
        var user = Get("users", t.CompanyId, t.UserId);
        return user is null ? null : new Caller(t.CompanyId, t.UserId, Str(user, "role") ?? "User", IsDeleted(user));
    }

    /// <summary>Rotates a refresh token; null when it is unknown, revoked, expired, of another company or of a deleted user.</summary>
    public JsonObject? Refresh(string? companyId, string? refreshToken)
    {
        if (refreshToken is null || !_refresh.TryGetValue(refreshToken, out var t) || t.Revoked || t.ExpiresAtUtc <= DateTime.UtcNow) return null;
        if (!string.IsNullOrEmpty(companyId) && companyId != t.CompanyId) return null;
        if (Active("users", t.CompanyId, t.UserId) is not { } user) return null;
        t.Revoked = true;                                          // rotation: the old refresh token is spent
        return IssueTokens(user);
    }

    public void Revoke(string? refreshToken)
    {
        if (refreshToken is null || !_refresh.TryGetValue(refreshToken, out var t)) return;
        t.Revoked = true;
        foreach (var a in _access.Values.Where(a => a.RefreshToken == refreshToken)) a.Revoked = true;
    }

    /// <summary>Revokes the user's refresh tokens; access tokens stay valid until expiry so the client can still read the security marker.</summary>
    public void RevokeUser(string userId)
    {
        foreach (var t in _refresh.Values.Where(t => t.UserId == userId)) t.Revoked = true;
    }

    // ---- codes
    public string NewCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        SentCodes[email] = code;
        Console.WriteLine($"verification code for {email}: {code}");
        return code;
    }
}
