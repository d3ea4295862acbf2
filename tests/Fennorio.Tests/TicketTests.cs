using System.Text.Json.Nodes;
using Fennorio.Backend;
using Fennorio.Pages;
using Fennorio.Pages.EmTicketPages;
using static Fennorio.Services.ApiClient;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class TicketTests
{
    /// <summary>Logs in and opens the emergencies tile (past its warning) to the ticket list.</summary>
    internal static async Task<AppRun> OpenTicketsAsync(BackendRun backend, string company)
    {
        var app = await Setup.StartLoggedInAsync(backend, company);
        await app.UntilShown("\"Emergencies\"");
        await app.TapText("Label \"Emergencies\"");
        await app.AlertAsync("Continue");
        Assert.True(await app.UntilPage<EmTicketPage>());
        return app;
    }

    [Fact]
    public async Task SubmitTicketThroughTheLocationWizardWithPhotoReachesTheBackend()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TCK1");
        var company = backend.CompanyId("TCK1");
        lock (backend.Store.Gate)
        {
            // A second factory makes the first step a real choice. Its button text is "code -
            // name".
            var factory = Store.Str(backend.Store.Insert("factories", company, new JsonObject { ["name"] = "North", ["code"] = "N" }), "id");
            backend.Store.Insert("factories", company, new JsonObject { ["name"] = "South", ["code"] = "S" });
            var plant = Store.Str(backend.Store.Insert("plants", company, new JsonObject { ["name"] = "Press", ["factoryId"] = factory }), "id");
            var line = Store.Str(backend.Store.Insert("lines", company, new JsonObject { ["name"] = "L1", ["plantId"] = plant }), "id");
            backend.Store.Insert("modules", company, new JsonObject { ["name"] = "Robot", ["lineId"] = line });
            // The first user gets a phone and an electrician on-call slot that started an hour
            // ago. This makes the electrician choice below dial that number.
            var boss = backend.Store.All("users", company).First();
            boss["phone"] = "+359888000111";
            backend.Store.Insert("onCallAssignments", company, new JsonObject { ["factoryId"] = factory, ["userId"] = Store.Str(boss, "id"),
                ["role"] = "electrician", ["startAtUtc"] = Store.Iso(DateTime.UtcNow.AddHours(-1)) });
        }
        using var app = await OpenTicketsAsync(backend, "TCK1");
        await app.TapText("\"Подай Авария\"");
        Assert.True(await app.UntilPage<SubmitTicketPage>());

        // The steps come in order: factory, plant, line, module. Each button exists only after the
        // previous tap.
        foreach (var choice in new[] { "N - North", "Press", "L1", "Robot" })
        {
            await app.UntilShown("Button \"" + choice);
            await app.TapText("Button \"" + choice);
        }
        await app.UntilShown("#AfterModuleCard", "Robot");
        await app.Do("tap BtnPhoto");
        Assert.True(await app.UntilDialog("Pick photos"));
        await app.Do("answer " + Setup.PhotoFile());
        Assert.True(await app.UntilDialog("Избрана е снимка"));
        await app.Do("answer OK", "type DescriptionEditor Oil leak", "tap BtnSubmit 2");   // a quick double press submits once
        Assert.True(await app.UntilDialog("Обаждане към дежурен"));
        Assert.Contains("dial: +359888000111", await app.Do("answer Електротехник"));
        // The ticket is saved locally first; the push to the backend happens afterwards.
        Assert.True(await app.UntilDialog("записан локално"));
        await app.Do("answer OK");

        Assert.True(await app.UntilPage<EmTicketPage>());
        await app.UntilShown("TicketsCollection items=1", "\"АВАРИЯ\"");
        // The push is asynchronous, so this waits for both the ticket and its photo.
        Assert.True(await app.Until(() => backend.Docs("tickets").Count == 1 && backend.Docs("attachments").Count == 1));
        var ticket = backend.Docs("tickets")[0];
        Assert.Equal("Oil leak", Store.Str(ticket, "description"));
        Assert.Equal(Store.Str(ticket, "id"), Store.Str(backend.Docs("attachments")[0], "ticketId"));
    }

    private static async Task OpenTicketAsync(AppRun app, string title)
    {
        var shown = await app.UntilShown("\"" + title + "\"");
        // The index counts only title labels starting "Ticket " or "АВАРИЯ", so other titles give
        // index -1.
        var titles = shown.Split('\n').Where(l => l.Contains("Label \"Ticket ") || l.Contains("Label \"АВАРИЯ")).ToList();
        await app.Do($"pick TicketsCollection {titles.FindIndex(l => l.Contains(title))}");
        Assert.True(await app.UntilPage<TicketDetailsPage>());
        await app.UntilShown("#HeaderTitleLabel \"" + title);
    }

    [Fact]
    public async Task TicketListShowsNewTicketsWithTheUnreadDotAfterPullToRefresh()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TCK2");
        using var app = await OpenTicketsAsync(backend, "TCK2");
        await app.UntilShown("TicketsCollection items=0");

        // Made through the API rather than the UI, so the list only shows them after a pull. The
        // note on A is read when A is opened.
        var first = await App.Api.CreateTicketAsync(new CreateTicketRequest { ClientLocalId = Guid.NewGuid().ToString(), Title = "Ticket A", Description = "a" }, CancellationToken.None);
        await App.Api.CreateTicketAsync(new CreateTicketRequest { ClientLocalId = Guid.NewGuid().ToString(), Title = "Ticket B", Description = "b" }, CancellationToken.None);
        await App.Api.CreateNoteAsync(new CreateNoteRequest { ClientLocalId = Guid.NewGuid().ToString(), EntityType = "ticket", EntityId = first.Id, Content = "from the night shift" }, CancellationToken.None);
        await app.Do("tap ActiveRefreshView");
        var shown = await app.UntilShown("TicketsCollection items=2", "\"Ticket A\"", "\"Ticket B\"");
        // The row is the text before A's title, and the last BoxView in it is A's unread dot.
        var rowA = shown[..shown.IndexOf("\"Ticket A\"")];
        Assert.DoesNotContain("(hidden)", rowA[rowA.LastIndexOf("BoxView")..]);

        await OpenTicketAsync(app, "Ticket A");
        await app.UntilShown("\"from the night shift\"");
        await app.Do("back");
        Assert.True(await app.UntilPage<EmTicketPage>());
        await app.Do("tap ActiveRefreshView");
        // Waiting for the refresh to finish keeps the dump from showing the rows before reload.
        await app.Until(() => !app.Page!.FindByName<RefreshView>("ActiveRefreshView")!.IsRefreshing);
        shown = await app.UntilShown("\"Ticket A\"");
        rowA = shown[..shown.IndexOf("\"Ticket A\"")];
        // Opening the ticket marked it read, so its dot is now hidden.
        Assert.Contains("(hidden)", rowA[rowA.LastIndexOf("BoxView")..]);
    }

    [Fact]
    public async Task DetailsAddNoteAndPhotoTakeChangeStatusAndCloseArePushed()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TCK3");
        using var app = await OpenTicketsAsync(backend, "TCK3");
        await App.Api.CreateTicketAsync(new CreateTicketRequest { ClientLocalId = Guid.NewGuid().ToString(), Title = "Ticket A", Description = "a" }, CancellationToken.None);
        await App.Api.CreateTicketAsync(new CreateTicketRequest { ClientLocalId = Guid.NewGuid().ToString(), Title = "Ticket B", Description = "b" }, CancellationToken.None);
        await app.Do("tap ActiveRefreshView");
        await OpenTicketAsync(app, "Ticket B");
        var ticketId = Store.Str(backend.Docs("tickets").First(t => Store.Str(t, "title") == "Ticket B"), "id");

        // Sending with an empty editor adds no note; only one note exists at the end.
        await app.Do("tap " + await app.Find("Button \">>\""));
        await app.Do("type CommentEditor Motor replaced", "tap " + await app.Find("Button \">>\""));
        await app.UntilShown("\"Motor replaced\"");
        await app.Do("tap " + await app.Find("Label \"+\""));
        Assert.True(await app.UntilDialog("Добавяне на снимка"));
        await app.Do("answer Избери снимка");
        Assert.True(await app.UntilDialog("Pick photos"));
        await app.Do("answer " + Setup.PhotoFile());
        // Two items: the note and the photo.
        await app.UntilShown("#TimelineCollection items=2", "Image src=/");

        await app.TapText("Button \"Поеми\"");
        await app.UntilShown("#HeaderAssignedLabel \"The Boss\"");
        await app.TapText("Button \"Статус\"");
        Assert.True(await app.UntilDialog("Избери нов статус"));
        await app.Do("answer Waiting");
        await app.UntilShown("Waiting");
        await app.TapText("Button \"Затвори\"");
        Assert.True(await app.UntilDialog("затворите"));
        await app.Do("answer Да");

        Assert.True(await app.Until(() =>
        {
            var t = backend.Docs("tickets").First(x => Store.Str(x, "id") == ticketId);
            // Waits for the close to reach the server (status 4) and for all three activity
            // entries.
            return t["status"]?.ToString() == "4" && backend.Docs("ticketActivity").Count == 3;
        }));
        var ticket = backend.Docs("tickets").First(x => Store.Str(x, "id") == ticketId);
        // Taking the ticket assigns it to the logged-in first user.
        Assert.Equal(Store.Str(backend.Docs("users").First(), "id"), Store.Str(ticket, "assignedToUserId"));
        var note = Assert.Single(backend.Docs("notes"));
        Assert.Equal(("Motor replaced", ticketId), (Store.Str(note, "content"), Store.Str(note, "entityId")));
        Assert.Equal(ticketId, Store.Str(Assert.Single(backend.Docs("attachments")), "ticketId"));
        Assert.Contains(backend.Docs("ticketActivity"), a => Store.Str(a, "message") == "Поето от The Boss");
    }

    [Fact]
    public async Task TicketSyncDownloadsAnotherDevicesPhotoOnDemandAndDropsStaleSendingJobs()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TCK4");
        using var app = await OpenTicketsAsync(backend, "TCK4");
        // This photo is uploaded through the API, so the app has no copy until the ticket is
        // opened.
        var other = await App.Api.CreateTicketAsync(new CreateTicketRequest { ClientLocalId = Guid.NewGuid().ToString(), Title = "Ticket A", Description = "a" }, CancellationToken.None);
        await App.Api.UploadAttachmentAsync(other.Id, Setup.PhotoFile(), Guid.NewGuid().ToString(), "pump.png", "image/png", null, CancellationToken.None);
        await App.Api.CreateTicketAsync(new CreateTicketRequest { ClientLocalId = Guid.NewGuid().ToString(), Title = "Ticket B", Description = "b" }, CancellationToken.None);

        await using (var conn = App.Db.OpenConnection())
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // The queued job's timestamps are ten minutes old. company_id is copied from the
            // session row so the job belongs to the logged-in company.
            cmd.CommandText = @"INSERT INTO sync_queue (id, company_id, entity_type, entity_id, operation, payload_json, attempt_count, created_at_utc, updated_at_utc, sync_state, version)
                SELECT 'stale-1', company_id, 'notes', 'x', 'create', '{}', 1, @at, @at, 1, 1 FROM session LIMIT 1;";
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.AddMinutes(-10).ToString("o"));
            await cmd.ExecuteNonQueryAsync();
        }
        await app.Do("tap ActiveRefreshView");
        Assert.True(await app.UntilDialog("Прекъсната синхронизация"));
        await app.Do("answer OK");
        await using (var conn = App.Db.OpenConnection())
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT deleted_at_utc IS NOT NULL FROM sync_queue WHERE id = 'stale-1';";
            // The job is soft-deleted, not removed. The boolean expression comes back as a 64-bit
            // integer, hence 1L.
            Assert.Equal(1L, await cmd.ExecuteScalarAsync());
        }

        await OpenTicketAsync(app, "Ticket A");
        Assert.True(await app.Until(() => app.Page!.FindByName<CollectionView>("TimelineCollection")!.ItemsSource!
            .Cast<Fennorio.Models.TicketTimelineItem>().Any(i => i.ImagePath != null), 30000));
        var shown = await app.UntilShown("#TimelineCollection items=1", "Image src=/");
        var path = shown.Split('\n').First(l => l.Contains("Image src=/")).Split("src=")[1].Trim();
        Assert.True(File.Exists(path));
        await app.TapText("Image src=/");
        // The viewer shows the same downloaded file.
        await app.UntilShown("ContentPage \"Снимка\"", "Image src=" + path);
    }
}
