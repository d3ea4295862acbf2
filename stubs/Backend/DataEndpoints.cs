// Stands in for the Fennorio REST backend: generic CRUD with soft delete and the master data / module access collections.
using System.Text.Json.Nodes;
using static Fennorio.Backend.BackendHost;

namespace Fennorio.Backend;

/// <summary>A collection: its writable fields ("name!" required, "name=json default", "name=@caller"), the sync markers its
/// writes bump, an optional natural key (POST upserts on it), the fields a PUT may change, a hook after each write and a
/// check of the body that answers 400 with its message.</summary>
public sealed record Spec(
    string Col, string[] Fields, string? Markers = null, string[]? Key = null, string[]? UpdateFields = null,
    bool MergeNonNull = false, Action<Store, Caller, JsonObject>? OnWrite = null, Func<JsonObject, string?>? Check = null)
{
    public bool HasClientLocalId => Fields.Contains("clientLocalId");
}

public static class DataEndpoints
{
    public static void Map(WebApplication app, Store s)
    {
        MapCrud(app, s, "Factories", new Spec("factories", new[] { "name!", "code", "description" }), "LCUD");
        MapCrud(app, s, "Plants", new Spec("plants", new[] { "name!", "factoryId", "code", "description", "isTemplate=false", "statusId" }), "LCUD");
        MapCrud(app, s, "Lines", new Spec("lines", new[] { "name!", "plantId!", "code", "description", "isTemplate=false", "statusId" }), "LCUD");
        MapCrud(app, s, "Modules", new Spec("modules", new[] { "name!", "lineId!", "code", "description", "isTemplate=false", "statusId" }), "LCUD");
        MapCrud(app, s, "Statuses", new Spec("statuses", new[] { "entityType=\"\"", "scope=\"\"", "code=\"\"", "name!", "description", "isActive=false" }), "LCUD");
        MapCrud(app, s, "IssueTypes", new Spec("issueTypes", new[] { "name!", "code", "description", "severity=0" }), "LCUD");
        MapCrud(app, s, "Teams", new Spec("teams", new[] { "factoryId", "name!", "code", "description" }), "LCUD");
        MapCrud(app, s, "OnCallAssignments", new Spec("onCallAssignments", new[]
            { "clientLocalId", "factoryId", "userId!", "role!", "startAtUtc!", "endAtUtc", "createdByUserId=@caller", "updatedByUserId=@caller" },
            Check: b => Store.ParseUtc(Store.Str(b, "endAtUtc")) <= Store.ParseUtc(Store.Str(b, "startAtUtc")) ? "EndAtUtc must be greater than StartAtUtc." : null), "LCUD");
        MapCrud(app, s, "TeamMembers", new Spec("teamMembers", new[] { "teamId!", "userId!" }, Key: new[] { "teamId", "userId" }), "LCQ");
        MapCrud(app, s, "UserFactories", new Spec("userFactories", Array.Empty<string>()), "L");
        MapCrud(app, s, "AppModules", new Spec("appModules", Array.Empty<string>()), "L");
        MapCrud(app, s, "UserAppModules", new Spec("userAppModules", new[] { "userId!", "appModuleId!", "canView=false", "canAdmin=false" },
            "access", Key: new[] { "userId", "appModuleId" }), "LCD");

        var transportUsers = new Spec("transportUsers", new[] { "userId!", "role!" }, "access,transport", Key: new[] { "userId" }, UpdateFields: new[] { "role!" });
        MapCrud(app, s, "TransportUsers", transportUsers, "LCUD");
        app.MapGet("/api/TransportUsers/by-user/{userId}", (HttpContext ctx, string userId) =>
        {
            lock (s.Gate)
                return s.All("transportUsers", Who(ctx).CompanyId).FirstOrDefault(d => Store.Str(d, "userId") == userId && !Store.IsDeleted(d))
                    is { } d ? Results.Json(Store.Out(d)) : Error(404, "No transport user for this user.");
        });
    }

    /// <summary>Ops: L list, G get, C create, U update, D delete by id, Q delete by the key in the query string.</summary>
    public static void MapCrud(WebApplication app, Store s, string route, Spec spec, string ops)
    {
        if (ops.Contains('L'))
            app.MapGet($"/api/{route}", (HttpContext ctx, bool? includeDeleted, string? sinceUtc) =>
            {
                lock (s.Gate) return Results.Json(s.List(spec.Col, Who(ctx).CompanyId, includeDeleted, sinceUtc));
            });
        if (ops.Contains('G'))
            app.MapGet($"/api/{route}/{{id}}", (HttpContext ctx, string id) =>
            {
                lock (s.Gate) return s.Get(spec.Col, Who(ctx).CompanyId, id) is { } d ? Results.Json(Store.Out(d)) : Error(404, "Not found.");
            });
        if (ops.Contains('C'))
            app.MapPost($"/api/{route}", async Task<IResult> (HttpContext ctx) => Create(s, Who(ctx), spec, await Body(ctx)));
        if (ops.Contains('U'))
            app.MapPut($"/api/{route}/{{id}}", async (HttpContext ctx, string id) => Update(s, Who(ctx), spec, id, await Body(ctx)));
        if (ops.Contains('D'))
            app.MapDelete($"/api/{route}/{{id}}", (HttpContext ctx, string id) =>
            {
                lock (s.Gate) return s.Get(spec.Col, Who(ctx).CompanyId, id) is { } d ? Delete(s, Who(ctx), spec, d) : Error(404, "Not found.");
            });
        if (ops.Contains('Q'))
            app.MapDelete($"/api/{route}", (HttpContext ctx) =>
            {
                var c = Who(ctx);
                lock (s.Gate)
                {
                    foreach (var d in s.All(spec.Col, c.CompanyId)
                                 .Where(d => !Store.IsDeleted(d) && spec.Key!.All(k => Store.Str(d, k) == ctx.Request.Query[k].ToString())).ToList())
                        Delete(s, c, spec, d);
                    return Results.NoContent();
                }
            });
    }

    /// <summary>POST: idempotent by clientLocalId (id = clientLocalId when free) or upsert on the natural key.</summary>
    public static IResult Create(Store s, Caller c, Spec spec, JsonObject body)
    {
        if (Store.Missing(body, spec.Fields) is { } missing)
            return Error(400, $"{missing} is required.");
        if (spec.Check?.Invoke(body) is { } invalid)
            return Error(400, invalid);
        lock (s.Gate)
        {
            var clid = Store.Str(body, "clientLocalId");
            if (spec.HasClientLocalId && !string.IsNullOrWhiteSpace(clid) &&
                s.All(spec.Col, c.CompanyId).FirstOrDefault(d => Store.Str(d, "clientLocalId") == clid) is { } existing)
                return Results.Json(Store.Out(existing));

            JsonObject? doc = null;
            if (spec.Key is { } key)
            {
                doc = s.All(spec.Col, c.CompanyId)
                    .Where(d => key.All(k => string.Equals(Store.Str(d, k), Store.Str(body, k), StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(Store.IsDeleted).FirstOrDefault();
                if (doc is not null)
                {
                    var before = doc.ToJsonString();
                    doc["deletedAtUtc"] = null;
                    Store.Apply(doc, body, spec.Fields, spec.MergeNonNull, c, create: false);
                    if (doc.ToJsonString() == before)
                        return Results.Json(Store.Out(doc));
                    s.Touch(doc);
                }
            }

            if (doc is null)
            {
                var fields = new JsonObject();
                Store.Apply(fields, body, spec.Fields, false, c, create: true);
                doc = s.Insert(spec.Col, c.CompanyId, fields, spec.HasClientLocalId ? clid : null);
                if (spec.HasClientLocalId && string.IsNullOrWhiteSpace(clid))
                    doc["clientLocalId"] = Store.Str(doc, "id");
            }

            return Written(s, c, spec, doc);
        }
    }

    public static IResult Update(Store s, Caller c, Spec spec, string id, JsonObject body)
    {
        var fields = spec.UpdateFields ?? spec.Fields.Where(f => !f.StartsWith("clientLocalId") && !f.StartsWith("createdByUserId")).ToArray();
        if (!spec.MergeNonNull && Store.Missing(body, fields) is { } missing)
            return Error(400, $"{missing} is required.");
        if (spec.Check?.Invoke(body) is { } invalid)
            return Error(400, invalid);
        lock (s.Gate)
        {
            if (s.Active(spec.Col, c.CompanyId, id) is not { } doc)
                return Error(404, "Not found.");
            Store.Apply(doc, body, fields, spec.MergeNonNull, c, create: false);
            s.Touch(doc);
            return Written(s, c, spec, doc);
        }
    }

    /// <summary>After a write: bumps the collection's markers, runs its hook and answers with the document.</summary>
    public static IResult Written(Store s, Caller c, Spec spec, JsonObject doc)
    {
        s.Bump(c.CompanyId, spec.Markers);
        spec.OnWrite?.Invoke(s, c, doc);
        return Results.Json(Store.Out(doc));
    }

    public static IResult Delete(Store s, Caller c, Spec spec, JsonObject doc)
    {
        s.SoftDelete(doc);
        s.Bump(c.CompanyId, spec.Markers);
        spec.OnWrite?.Invoke(s, c, doc);
        return Results.NoContent();
    }
}
