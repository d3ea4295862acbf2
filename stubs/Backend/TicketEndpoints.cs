// Stands in for the Fennorio REST backend: tickets, notes, ticket activity, conversation versions, attachments.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static Fennorio.Backend.BackendHost;

namespace Fennorio.Backend;

public static class TicketEndpoints
{
    public static void Map(WebApplication app, Store s)
    {
        var tickets = new Spec("tickets", new[]
        {
            "clientLocalId", "factoryId", "teamId", "plantId", "lineId", "moduleId", "issueTypeId", "title", "description",
            "status=0", "priority=0", "createdByUserId=@caller", "assignedToUserId",
        }, MergeNonNull: true);
        DataEndpoints.MapCrud(app, s, "Tickets", tickets, "LGCU");

        app.MapGet("/api/Tickets/conversation-versions", (HttpContext ctx) =>
        {
            var c = Who(ctx);
            lock (s.Gate)
                return Results.Json(s.All("tickets", c.CompanyId).Where(t => !Store.IsDeleted(t))
                    .Select(t => new { ticketId = Store.Str(t, "id"), conversationVersion = s.Conversation(c.CompanyId, Store.Str(t, "id")!) }).ToList());
        });

        app.MapGet("/api/Tickets/{id}/conversation-version", (HttpContext ctx, string id) =>
        {
            var c = Who(ctx);
            lock (s.Gate)
                return s.Get("tickets", c.CompanyId, id) is null ? Error(404, "Ticket not found.")
                    : Results.Json(new { ticketId = id, conversationVersion = s.Conversation(c.CompanyId, id) });
        });

        // notes: a note on a ticket moves its conversation version
        var notes = new Spec("notes", new[] { "clientLocalId", "entityType!", "entityId!", "userId=@caller", "content=\"\"" },
            OnWrite: (st, c, n) =>
            {
                if (string.Equals(Store.Str(n, "entityType"), "ticket", StringComparison.OrdinalIgnoreCase))
                    st.BumpConversation(c.CompanyId, Store.Str(n, "entityId"));
            });
        DataEndpoints.MapCrud(app, s, "Notes", notes, "LC");
        app.MapGet("/api/Notes/by-entity", (HttpContext ctx, string? entityType, string? entityId, bool? includeDeleted, string? sinceUtc) =>
        {
            lock (s.Gate)
                return Results.Json(s.List("notes", Who(ctx).CompanyId, includeDeleted, sinceUtc, n =>
                    string.Equals(Store.Str(n, "entityType"), entityType, StringComparison.OrdinalIgnoreCase) && Store.Str(n, "entityId") == entityId));
        });

        var activity = new Spec("ticketActivity", new[] { "ticketId!", "clientLocalId", "userId=@caller", "activityType=0", "message=\"\"" },
            OnWrite: (st, c, a) => st.BumpConversation(c.CompanyId, Store.Str(a, "ticketId")));
        DataEndpoints.MapCrud(app, s, "TicketActivity", activity, "LC");
        app.MapGet("/api/TicketActivity/by-ticket/{ticketId}", (HttpContext ctx, string ticketId, bool? includeDeleted, string? sinceUtc) =>
        {
            lock (s.Gate)
                return Results.Json(s.List("ticketActivity", Who(ctx).CompanyId, includeDeleted, sinceUtc, a => Store.Str(a, "ticketId") == ticketId));
        });

        // ticket attachments: multipart up (files + clientLocalIds [+ createdByUserId]), raw bytes down
        app.MapPost("/api/tickets/{ticketId}/attachments", async (HttpContext ctx, string ticketId) =>
        {
            var c = Who(ctx);
            var files = await ReadFiles(ctx);
            var form = await ctx.Request.ReadFormAsync();
            var createdBy = string.IsNullOrWhiteSpace(form["createdByUserId"]) ? c.UserId : form["createdByUserId"].ToString();
            lock (s.Gate)
            {
                if (s.Active("tickets", c.CompanyId, ticketId) is null) return Error(404, "Ticket not found.");
                var result = files.Select(f => SaveAttachment(s, c, "attachments", f, id => new JsonObject
                {
                    ["ticketId"] = ticketId, ["createdByUserId"] = createdBy, ["fileName"] = f.FileName,
                    ["contentType"] = f.ContentType, ["storagePath"] = $"blobs/{id}", ["sha256"] = f.Sha256, ["sizeBytes"] = f.Bytes.LongLength,
                })).ToList();
                s.BumpConversation(c.CompanyId, ticketId);
                return Results.Json(result);
            }
        });

        DataEndpoints.MapCrud(app, s, "attachments", new Spec("attachments", Array.Empty<string>()), "L");
        app.MapGet("/api/attachments/{id}/download", (HttpContext ctx, string id) => Download(s, Who(ctx), "attachments", id));
    }

    public sealed record UploadedFile(string ClientLocalId, string FileName, string ContentType, byte[] Bytes, string Sha256);

    /// <summary>Reads the multipart parts "files" with the parallel text parts "clientLocalIds".</summary>
    public static async Task<List<UploadedFile>> ReadFiles(HttpContext ctx)
    {
        var form = await ctx.Request.ReadFormAsync();
        var ids = form["clientLocalIds"];
        var list = new List<UploadedFile>();
        var i = 0;
        foreach (var f in form.Files.Where(f => f.Name == "files"))
        {
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            var bytes = ms.ToArray();
            var clid = i < ids.Count && !string.IsNullOrWhiteSpace(ids[i]) ? ids[i]! : Guid.NewGuid().ToString();
            list.Add(new UploadedFile(clid, f.FileName, string.IsNullOrWhiteSpace(f.ContentType) ? "application/octet-stream" : f.ContentType,
                bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()));
            i++;
        }
        return list;
    }

    /// <summary>Stores one uploaded file (idempotent by clientLocalId; id = clientLocalId when free) and its bytes.</summary>
    public static JsonObject SaveAttachment(Store s, Caller c, string col, UploadedFile f, Func<string, JsonObject> fields)
    {
        if (s.All(col, c.CompanyId).FirstOrDefault(a => Store.Str(a, "clientLocalId") == f.ClientLocalId) is { } existing)
            return Store.Out(existing);
        var doc = s.Insert(col, c.CompanyId, new JsonObject { ["clientLocalId"] = f.ClientLocalId }, f.ClientLocalId);
        var id = Store.Str(doc, "id")!;
        foreach (var (k, v) in fields(id)) doc[k] = v?.DeepClone();
        s.Blobs[col + "/" + id] = (f.Bytes, f.ContentType);
        return Store.Out(doc);
    }

    public static IResult Download(Store s, Caller c, string col, string id)
    {
        lock (s.Gate)
            return s.Get(col, c.CompanyId, id) is not null && s.Blobs.TryGetValue(col + "/" + id, out var blob)
                ? Results.File(blob.Bytes, blob.ContentType) : Error(404, "Attachment not found.");
    }
}
