// Stands in for the Fennorio REST backend: transport requests (versioned updates, status), comments, attachments, seen.
using System.Text.Json.Nodes;
using static Fennorio.Backend.BackendHost;

namespace Fennorio.Backend;

public static class TransportEndpoints
{
    static readonly string[] Editable =
    {
        "requestNo", "client=\"\"", "carrierName", "loadingAddress", "loadingAtUtc", "requiredByUtc", "unloadingAddress", "material=\"\"",
        "quantityKg", "driverName", "truckText", "freightPrice", "note", "deferredUntilUtc",
    };

    public static void Map(WebApplication app, Store s)
    {
        var requests = new Spec("transportRequests",
            Editable.Concat(new[] { "clientLocalId", "status=\"new\"", "requestedByUserId=@caller", "acceptedByUserId" }).ToArray(), "transport",
            OnWrite: (st, c, r) =>
            {
                if (string.IsNullOrWhiteSpace(Store.Str(r, "requestNo")))
                    r["requestNo"] = $"TR-{st.All("transportRequests", c.CompanyId).Count():000000}";
                r["requestedAtUtc"] ??= r["createdAtUtc"]!.DeepClone();
                r["updatedByUserId"] = c.UserId;
                if (r["acceptedByUserId"] is not null) r["acceptedAtUtc"] ??= r["updatedAtUtc"]!.DeepClone();
            });
        DataEndpoints.MapCrud(app, s, "TransportRequests", requests, "LGCD");

        // PUT with optimistic concurrency: expectedVersion must equal the server's version, else 409 with the conflict body
        app.MapPut("/api/TransportRequests/{id}", async (HttpContext ctx, string id) =>
        {
            var c = Who(ctx);
            var b = await Body(ctx);
            lock (s.Gate)
            {
                if (s.Active("transportRequests", c.CompanyId, id) is not { } r) return Error(404, "Transport request not found.");
                var expected = b["expectedVersion"] is JsonValue ev && ev.TryGetValue<int>(out var v) ? v : 0;
                var current = r["version"]!.GetValue<int>();
                if (expected != current)
                {
                    var by = Store.Str(r, "updatedByUserId");
                    return Results.Json(new
                    {
                        code = "transport_request_conflict",
                        message = "The transport request was changed by someone else.",
                        transportRequestId = id, expectedVersion = expected, currentVersion = current,
                        updatedByUserId = by,
                        updatedByDisplayName = by is null ? null : Store.Str(s.Get("users", c.CompanyId, by) ?? new JsonObject(), "displayName"),
                        updatedAtUtc = Store.Str(r, "updatedAtUtc"),
                    }, statusCode: 409);
                }
                if (string.IsNullOrWhiteSpace(Store.Str(b, "requestNo"))) b.Remove("requestNo");
                Store.Apply(r, b, Editable, mergeNonNull: false, c, create: false);
                s.Touch(r);
                return DataEndpoints.Written(s, c, requests, r);
            }
        });

        app.MapPut("/api/TransportRequests/{id}/status", async (HttpContext ctx, string id) =>
        {
            var c = Who(ctx);
            var b = await Body(ctx);
            var status = Store.Str(b, "status")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(status)) return Error(400, "status is required.");
            lock (s.Gate)
            {
                if (s.Active("transportRequests", c.CompanyId, id) is not { } r) return Error(404, "Transport request not found.");
                Store.Apply(r, b, new[] { "acceptedByUserId", "deferredUntilUtc" }, mergeNonNull: false, c, create: false);
                r["status"] = status;
                var now = Store.Iso(DateTime.UtcNow);
                var stamp = status switch
                {
                    "accepted" => "acceptedAtUtc", "ordered" => "orderedAtUtc", "loaded" => "loadedAtUtc",
                    "completed" => "completedAtUtc", "cancelled" => "cancelledAtUtc", _ => null,
                };
                if (stamp is not null) r[stamp] = now;
                if (status == "accepted") r["acceptedByUserId"] ??= c.UserId;
                s.Touch(r);
                return DataEndpoints.Written(s, c, requests, r);
            }
        });

        // comments
        var comments = new Spec("transportComments", new[] { "transportRequestId!", "clientLocalId", "authorUserId=@caller", "content=\"\"" }, "transport");
        DataEndpoints.MapCrud(app, s, "TransportComments", comments, "L");
        app.MapPost("/api/TransportComments", async Task<IResult> (HttpContext ctx) =>
        {
            var c = Who(ctx);
            var b = await Body(ctx);
            lock (s.Gate)
                return s.Get("transportRequests", c.CompanyId, Store.Str(b, "transportRequestId") ?? "") is null
                    ? Error(404, "Transport request not found.") : DataEndpoints.Create(s, c, comments, b);
        });

        // attachments on comments: multipart up, raw bytes down
        app.MapPost("/api/transport-comments/{commentId}/attachments", async (HttpContext ctx, string commentId) =>
        {
            var c = Who(ctx);
            var files = await TicketEndpoints.ReadFiles(ctx);
            if (files.Count == 0) return Error(400, "No files.");
            lock (s.Gate)
            {
                if (s.Active("transportComments", c.CompanyId, commentId) is null) return Error(404, "Transport comment not found.");
                var result = files.Select(f => TicketEndpoints.SaveAttachment(s, c, "transportAttachments", f, id => new JsonObject
                {
                    ["transportCommentId"] = commentId, ["originalFileName"] = f.FileName,
                    ["storedFileName"] = id + Path.GetExtension(f.FileName), ["contentType"] = f.ContentType,
                    ["sizeBytes"] = f.Bytes.LongLength, ["sha256"] = f.Sha256, ["storagePath"] = $"blobs/{id}{Path.GetExtension(f.FileName)}",
                })).ToList();
                s.Bump(c.CompanyId, "transport");
                return Results.Json(result);
            }
        });
        DataEndpoints.MapCrud(app, s, "transport-attachments", new Spec("transportAttachments", Array.Empty<string>()), "L");
        app.MapGet("/api/transport-attachments/{id}/download", (HttpContext ctx, string id) => TicketEndpoints.Download(s, Who(ctx), "transportAttachments", id));

        // seen: one row per (request, user), upserted
        app.MapPost("/api/TransportSeen", async Task<IResult> (HttpContext ctx) =>
        {
            var c = Who(ctx);
            var requestId = Store.Str(await Body(ctx), "transportRequestId") ?? "";
            lock (s.Gate)
            {
                if (s.Get("transportRequests", c.CompanyId, requestId) is null) return Error(404, "Transport request not found.");
                var now = Store.Iso(DateTime.UtcNow);
                var seen = s.All("transportSeen", c.CompanyId).FirstOrDefault(x => Store.Str(x, "transportRequestId") == requestId && Store.Str(x, "userId") == c.UserId);
                if (seen is null)
                    seen = s.Insert("transportSeen", c.CompanyId, new JsonObject { ["transportRequestId"] = requestId, ["userId"] = c.UserId, ["seenAtUtc"] = now });
                else
                {
                    seen["seenAtUtc"] = now;
                    s.Touch(seen);
                }
                s.Bump(c.CompanyId, "transport");
                return Results.Json(Store.Out(seen));
            }
        });
        DataEndpoints.MapCrud(app, s, "TransportSeen", new Spec("transportSeen", Array.Empty<string>()), "L");
        app.MapGet("/api/TransportSeen/by-request/{requestId}", (HttpContext ctx, string requestId) =>
        {
            lock (s.Gate)
                return Results.Json(s.List("transportSeen", Who(ctx).CompanyId, false, null, x => Store.Str(x, "transportRequestId") == requestId));
        });
    }
}
