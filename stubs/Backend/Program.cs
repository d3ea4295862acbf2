// Stands in for the Fennorio REST backend: host, bearer auth and wiring (ASP.NET Core minimal API on Kestrel, 127.0.0.1).
using System.Text.Json.Nodes;

namespace Fennorio.Backend;

public static class BackendHost
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    static readonly string[] Anonymous =
    {
        "/api/ping", "/api/auth/login", "/api/auth/refresh", "/api/auth/logout",
        "/api/companies/register", "/api/companies/start-registration", "/api/companies/confirm-registration",
    };

    /// <summary>Builds the backend. Args as for dotnet run: --urls http://127.0.0.1:5080 (default), --UpdateVersion 1.0.0.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

        var config = builder.Configuration;
        var store = new Store();
        builder.Services.AddSingleton(store);

        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            var path = (ctx.Request.Path.Value ?? "").TrimEnd('/');
            if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) ||
                Anonymous.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            var header = ctx.Request.Headers.Authorization.ToString();
            Caller? caller;
            lock (store.Gate)
                caller = store.Authenticate(header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null);

            // a deleted (erased) user may still read the markers and users, so the app learns it was revoked
            var allowedWhenDeleted = HttpMethods.IsGet(ctx.Request.Method) &&
                (path.Equals("/api/SyncStatus", StringComparison.OrdinalIgnoreCase) || path.Equals("/api/Users", StringComparison.OrdinalIgnoreCase));
            if (caller is null || (caller.Deleted && !allowedWhenDeleted))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            ctx.Items["caller"] = caller;
            await next();
        });

        AuthEndpoints.Map(app, store, config);
        DataEndpoints.Map(app, store);
        TicketEndpoints.Map(app, store);
        TransportEndpoints.Map(app, store);
        return app;
    }

    /// <summary>For tests: builds, starts on a free port of 127.0.0.1 and returns the app with its base address ("http://127.0.0.1:NNNN/").</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartOnFreePortAsync(params string[] extraArgs)
    {
        var app = Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(extraArgs).ToArray());
        await app.StartAsync();
        return (app, app.Urls.First().TrimEnd('/') + "/");
    }

    // ---- small helpers shared by the endpoint files
    public static Caller Who(HttpContext ctx) => (Caller)ctx.Items["caller"]!;

    public static async Task<JsonObject> Body(HttpContext ctx)
    {
        try
        {
            return await ctx.Request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
        }
        catch (Exception)
        {
            return new JsonObject();
        }
    }

    public static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    public static bool IsManager(Caller c) => c.Role is "Admin" or "Supervisor";
}

public static class Program
{
    public static void Main(string[] args) => BackendHost.Build(args).Run();
}
