// Stands in for the Fennorio REST backend: ping, tokens, company registration, users, sync markers, erasure, devices, update feed.
using System.IO.Compression;
using System.Text.Json.Nodes;
using static Fennorio.Backend.BackendHost;

namespace Fennorio.Backend;

public static class AuthEndpoints
{
    static readonly (string Code, string Name)[] Modules =
        { ("emergencies", "Emergencies"), ("transport", "Transport"), ("administration", "Administration") };

    static readonly Spec Users = new("users",
        new[] { "username!", "displayName", "role=\"User\"", "email", "phone", "firstName", "lastName", "address" }, "security");

    static readonly Spec Devices = new("userDevices",
        new[] { "userId", "deviceId!", "platform!", "pushToken", "isActive=true", "lastSeenAtUtc" }, Key: new[] { "userId", "deviceId" });

    public static void Map(WebApplication app, Store s, IConfiguration config)
    {
        s.UpdateVersion = config["UpdateVersion"] ?? s.UpdateVersion;

        app.MapGet("/api/ping", () => Results.Ok());

        // ---- tokens
        app.MapPost("/api/auth/login", async Task<IResult> (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (s.Gate)
            {
                var company = FindCompany(s, Store.Str(b, "companyId"));
                var user = company is null ? null : s.All("users", Store.Str(company, "id")!)
                    .FirstOrDefault(u => !Store.IsDeleted(u) && string.Equals(Store.Str(u, "username"), Store.Str(b, "username"), StringComparison.OrdinalIgnoreCase));
                if (user is null || !s.CheckPassword(Store.Str(user, "id")!, Store.Str(b, "password")))
                    return Error(401, "Invalid credentials");
                return Results.Json(s.IssueTokens(user));
            }
        });

        app.MapPost("/api/auth/refresh", async Task<IResult> (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (s.Gate)
                return s.Refresh(Store.Str(b, "companyId"), Store.Str(b, "refreshToken")) is { } tokens
                    ? Results.Json(tokens) : Error(401, "Refresh token is invalid or revoked.");
        });

        app.MapPost("/api/auth/logout", async Task<IResult> (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (s.Gate) s.Revoke(Store.Str(b, "refreshToken"));
            return Results.NoContent();
        });

        // ---- company registration (the code goes to the console instead of an e-mail)
        app.MapPost("/api/companies/start-registration", async Task<IResult> (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var codes = (b["selectedModuleCodes"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString().ToLowerInvariant()).ToList();
            var email = Store.Str(b, "adminEmail");
            lock (s.Gate)
            {
                if (ValidateCompany(s, b, "adminEmail") is { } error) return error;
                if (!email!.Contains('@')) return Error(400, "Admin e-mail is not valid.");
                if (codes.Count == 0 || codes.Any(c => Modules.All(m => m.Code != c)))
                    return Error(400, "Select at least one module (emergencies, transport, administration).");
                var pending = new PendingCode
                {
                    Id = Guid.NewGuid().ToString(), Request = (JsonObject)b.DeepClone(),
                    Code = s.NewCode(email), ExpiresAtUtc = DateTime.UtcNow.AddMinutes(15),
                };
                s.Registrations[pending.Id] = pending;
                return Results.Json(new { registrationRequestId = pending.Id, message = $"Verification code sent to {email}" });
            }
        });

        app.MapPost("/api/companies/confirm-registration", async Task<IResult> (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (s.Gate)
            {
                if (!s.Registrations.TryGetValue(Store.Str(b, "registrationRequestId") ?? "", out var p) || p.ExpiresAtUtc <= DateTime.UtcNow)
                    return Error(400, "The registration request is unknown or has expired. Start again.");
                if (p.Code != Store.Str(b, "verificationCode")?.Trim())
                {
                    if (++p.Attempts >= 5) s.Registrations.Remove(p.Id);
                    return Error(400, p.Attempts >= 5 ? "Too many wrong codes. Start again." : "The verification code is wrong.");
                }
                if (ValidateCompany(s, p.Request, "adminEmail") is { } error) return error;
                s.Registrations.Remove(p.Id);
                var codes = (p.Request["selectedModuleCodes"] as JsonArray)!.Select(n => n!.ToString().ToLowerInvariant()).ToList();
                return Results.Json(s.IssueTokens(CreateCompany(s, p.Request, codes)));
            }
        });

        app.MapPost("/api/companies/register", async Task<IResult> (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (s.Gate)
                return ValidateCompany(s, b, null) is { } error ? error
                    : Results.Json(s.IssueTokens(CreateCompany(s, b, Modules.Select(m => m.Code).ToList())));
        });

        app.MapGet("/api/Companies/current", (HttpContext ctx) =>
        {
            var c = Who(ctx);
            lock (s.Gate) return s.Get("companies", c.CompanyId, c.CompanyId) is { } d ? Results.Json(Store.Out(d)) : Error(404, "Company not found.");
        });

        app.MapGet("/api/SyncStatus", (HttpContext ctx) =>
        {
            lock (s.Gate) return Results.Json(s.Markers(Who(ctx).CompanyId));
        });

        // ---- users
        DataEndpoints.MapCrud(app, s, "Users", Users, "L");

        app.MapPost("/api/Users", async Task<IResult> (HttpContext ctx) =>
        {
            var c = Who(ctx);
            var b = await Body(ctx);
            if (!IsManager(c)) return Error(403, "Only an administrator can create users.");
            lock (s.Gate) return UserConflict(s, c, b, null) ?? DataEndpoints.Create(s, c, Users, b);
        });

        app.MapPut("/api/Users/{id}", async (HttpContext ctx, string id) =>
        {
            var c = Who(ctx);
            var b = await Body(ctx);
            if (!IsManager(c) && c.UserId != id) return Error(403, "Not allowed.");
            if (!IsManager(c)) b.Remove("role");
            lock (s.Gate) return UserConflict(s, c, b, id) ?? DataEndpoints.Update(s, c, Users, id, b);
        });

        app.MapDelete("/api/Users/{id}", (HttpContext ctx, string id) =>
        {
            var c = Who(ctx);
            if (!IsManager(c)) return Error(403, "Only an administrator can delete users.");
            lock (s.Gate)
            {
                if (s.Get("users", c.CompanyId, id) is not { } user) return Error(404, "User not found.");
                s.RevokeUser(id);
                return DataEndpoints.Delete(s, c, Users, user);
            }
        });

        app.MapPost("/api/Users/{id}/restore", async (HttpContext ctx, string id) =>
        {
            var c = Who(ctx);
            var b = await Body(ctx);
            if (!IsManager(c)) return Error(403, "Only an administrator can restore users.");
            lock (s.Gate)
            {
                if (s.Get("users", c.CompanyId, id) is not { } user) return Error(404, "User not found.");
                user["deletedAtUtc"] = null;
                Store.Apply(user, b, Users.Fields, mergeNonNull: true, c, create: false);
                s.Touch(user);
                return DataEndpoints.Written(s, c, Users, user);
            }
        });

        app.MapPost("/api/Users/{id}/set-password", async (HttpContext ctx, string id) =>
        {
            var c = Who(ctx);
            var password = Store.Str(await Body(ctx), "newPassword");
            if (!IsManager(c) && c.UserId != id) return Error(403, "Not allowed.");
            if (string.IsNullOrWhiteSpace(password)) return Error(400, "newPassword is required.");
            lock (s.Gate)
            {
                if (s.Active("users", c.CompanyId, id) is null) return Error(404, "User not found.");
                s.SetPassword(id, password);
                s.Bump(c.CompanyId, "security");
                return Results.NoContent();
            }
        });

        // ---- account erasure: by a code "e-mailed" (printed) to the user's address, or by the password
        app.MapPost("/api/UserErasedRequest/create", (HttpContext ctx) =>
        {
            var c = Who(ctx);
            lock (s.Gate)
            {
                var email = Store.Str(s.Get("users", c.CompanyId, c.UserId)!, "email");
                if (string.IsNullOrWhiteSpace(email))
                    return Results.Json(new { success = true, confirmationMethod = "password" });
                s.Erasures[c.UserId] = new PendingCode { Code = s.NewCode(email), ExpiresAtUtc = DateTime.UtcNow.AddMinutes(15) };
                return Results.Json(new { success = true, confirmationMethod = "email_code" });
            }
        });

        app.MapPost("/api/UserErasedRequest/confirm", async Task<IResult> (HttpContext ctx) =>
        {
            var c = Who(ctx);
            var code = Store.Str(await Body(ctx), "verificationCode")?.Trim();
            lock (s.Gate)
            {
                if (!s.Erasures.TryGetValue(c.UserId, out var p) || p.ExpiresAtUtc <= DateTime.UtcNow || p.Code != code)
                {
                    if (p is not null && ++p.Attempts >= 5) s.Erasures.Remove(c.UserId);
                    return Results.Json(new { code = "invalid_or_expired_code", message = "The code is wrong or has expired." }, statusCode: 400);
                }
                return Erase(s, c, "email_code");
            }
        });

        app.MapPost("/api/UserErasedRequest/confirm-password", async Task<IResult> (HttpContext ctx) =>
        {
            var c = Who(ctx);
            var password = Store.Str(await Body(ctx), "password");
            lock (s.Gate)
                return s.CheckPassword(c.UserId, password) ? Erase(s, c, "password")
                    : Results.Json(new { code = "invalid_password", message = "The password is wrong." }, statusCode: 400);
        });

        // ---- push devices
        app.MapPost("/api/UserDevices/register", async Task<IResult> (HttpContext ctx) =>
        {
            var c = Who(ctx);
            var b = await Body(ctx);
            b["userId"] = c.UserId;
            lock (s.Gate)
            {
                b["lastSeenAtUtc"] = Store.Iso(s.Tick());
                return DataEndpoints.Create(s, c, Devices, b);
            }
        });

        // ---- app update feed (AppUpdateService): version from --UpdateVersion, "1.0.0" = no update
        app.MapGet("/updates/latest.json", (HttpContext ctx) =>
        {
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/updates/files/Fennorio-{s.UpdateVersion}";
            return Results.Json(new { version = s.UpdateVersion, apkUrl = baseUrl + ".apk", zipUrl = baseUrl + ".zip", notes = $"Fennorio {s.UpdateVersion}" });
        });

        app.MapGet("/updates/files/{name}", (string name) =>
        {
            var stem = $"Fennorio-{s.UpdateVersion}";
            if (name != stem + ".apk" && name != stem + ".zip") return Error(404, "No such update file.");
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("VERSION.txt").Open()))
                w.Write($"Fennorio {s.UpdateVersion}\n");
            return Results.File(ms.ToArray(), name.EndsWith(".zip") ? "application/zip" : "application/vnd.android.package-archive", name);
        });
    }

    static JsonObject? FindCompany(Store s, string? idOrCode) =>
        string.IsNullOrWhiteSpace(idOrCode) ? null
            : s.Everything("companies").FirstOrDefault(co => !Store.IsDeleted(co) &&
                (Store.Str(co, "id") == idOrCode.Trim() || string.Equals(Store.Str(co, "code"), idOrCode.Trim(), StringComparison.OrdinalIgnoreCase)));

    static IResult? ValidateCompany(Store s, JsonObject b, string? emailField)
    {
        foreach (var f in new[] { "code", "name", "adminUsername", "adminPassword", emailField })
            if (f is not null && string.IsNullOrWhiteSpace(Store.Str(b, f)))
                return Error(400, $"{f} is required.");
        return FindCompany(s, Store.Str(b, "code")) is null ? null : Error(400, "This company code is already taken.");
    }

    /// <summary>Creates the company, its admin, its app modules, the admin's module access and transport role; markers start at 1.</summary>
    static JsonObject CreateCompany(Store s, JsonObject b, IReadOnlyCollection<string?> moduleCodes)
    {
        var companyId = Guid.NewGuid().ToString();
        s.Insert("companies", companyId, new JsonObject { ["name"] = Store.Str(b, "name")!.Trim(), ["code"] = Store.Str(b, "code")!.Trim() }, companyId);
        var username = Store.Str(b, "adminUsername")!.Trim();
        var admin = s.Insert("users", companyId, new JsonObject
        {
            ["username"] = username,
            ["displayName"] = string.IsNullOrWhiteSpace(Store.Str(b, "adminDisplayName")) ? username : Store.Str(b, "adminDisplayName"),
            ["role"] = "Admin", ["email"] = Store.Str(b, "adminEmail"),
            ["phone"] = null, ["firstName"] = null, ["lastName"] = null, ["address"] = null,
        });
        var adminId = Store.Str(admin, "id")!;
        s.SetPassword(adminId, Store.Str(b, "adminPassword")!);

        var sort = 10;
        foreach (var (code, name) in Modules)
        {
            var enabled = moduleCodes.Contains(code);
            var module = s.Insert("appModules", companyId, new JsonObject
                { ["code"] = code, ["name"] = name, ["description"] = null, ["sortOrder"] = sort, ["isEnabled"] = enabled });
            sort += 10;
            if (enabled)
                s.Insert("userAppModules", companyId, new JsonObject
                    { ["userId"] = adminId, ["appModuleId"] = Store.Str(module, "id"), ["canView"] = true, ["canAdmin"] = true });
        }
        if (moduleCodes.Contains("transport"))
            s.Insert("transportUsers", companyId, new JsonObject { ["userId"] = adminId, ["role"] = "supervisor" });

        s.Bump(companyId, "security,access,transport");
        return admin;
    }

    static IResult? UserConflict(Store s, Caller c, JsonObject b, string? selfId)
    {
        var username = Store.Str(b, "username")?.Trim();
        var email = Store.Str(b, "email")?.Trim();
        foreach (var u in s.All("users", c.CompanyId).Where(u => Store.Str(u, "id") != selfId))
        {
            var byName = string.Equals(Store.Str(u, "username"), username, StringComparison.OrdinalIgnoreCase);
            var byEmail = !string.IsNullOrEmpty(email) && string.Equals(Store.Str(u, "email"), email, StringComparison.OrdinalIgnoreCase);
            if (byName || byEmail)
                return Results.Json(new
                {
                    code = "user_exists", message = "User already exists", userId = Store.Str(u, "id"),
                    usernameMatch = byName, emailMatch = byEmail,
                }, statusCode: 409);
        }
        return null;
    }

    /// <summary>Erases the caller: personal data cleared, soft-deleted, password and refresh tokens revoked, security bumped.</summary>
    static IResult Erase(Store s, Caller c, string method)
    {
        var user = s.Get("users", c.CompanyId, c.UserId)!;
        foreach (var f in new[] { "email", "phone", "firstName", "lastName", "address" }) user[f] = null;
        user["displayName"] = "Deleted user";
        s.SoftDelete(user);
        s.ForgetPassword(c.UserId);
        s.RevokeUser(c.UserId);
        s.Erasures.Remove(c.UserId);
        s.Bump(c.CompanyId, "security");
        return Results.Json(new { success = true, confirmationMethod = method });
    }
}
