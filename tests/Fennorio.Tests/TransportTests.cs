using ClosedXML.Excel;
using Fennorio.Backend;
using Fennorio.Pages.HomePages;
using Fennorio.Pages.Transport;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class TransportTests
{
    /// <summary>Logs in and opens the transport tile; with <paramref name="create"/> creates that many requests through the form.</summary>
    private static async Task<AppRun> OpenTransportAsync(BackendRun backend, string company, int create = 0)
    {
        var app = await TicketTests.StartAppAsync(backend);
        await Setup.LoginAsync(app, company);
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        await app.UntilShown("\"Transport\"");
        await app.TapText("Label \"Transport\"");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        if (create == 0) return app;

        await app.TapText("Button \"New transport request\"");
        Assert.True(await app.UntilPage<CreateTransportRequestPage>());
        await app.UntilShown("#RequestNoEntry \"1\"");
        await app.Do("type CarrierNameEntry Speedy", "type LoadingAddressEntry Sofia", "type UnloadingAddressEntry Varna",
            "type MaterialEntry Steel", "type QuantityEntry 1200");
        for (var i = 1; i < create; i++) await app.Do("tap " + await app.Find("Button \"+\""));
        await app.Do("type ClientEntry Acme", "tap SubmitButton");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        Assert.True(await app.Until(() => TicketTests.Docs(backend, "transportRequests").Count == create));
        return app;
    }

    private static async Task OpenRowAsync(AppRun app, string tab, string text)
    {
        await app.TapText($"Button \"{tab}\"");
        await app.UntilShown(text);
        var shown = await app.Do("show");
        await app.Do($"pick {await app.Find("CollectionView items=")} {shown.Split('\n').Where(l => l.Contains("  •  ")).ToList().FindIndex(l => l.Contains(text))}");
        Assert.True(await app.UntilPage<TransportRequestDetailsPage>());
    }

    [Fact]
    public async Task CreateABatchAfterTheMissingClientNoticeGivesConsecutiveRequests()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TRN1");
        using var app = await OpenTransportAsync(backend, "TRN1");
        await app.TapText("Button \"New transport request\"");
        Assert.True(await app.UntilPage<CreateTransportRequestPage>());
        await app.Do("tap SubmitButton");
        Assert.True(await app.UntilDialog("Client"));
        await app.Do("answer OK", "type ClientEntry Acme", "tap " + await app.Find("Button \"+\""), "tap SubmitButton");

        Assert.True(await app.UntilPage<TransportRequestsPage>());
        await app.UntilShown("\"1  •  Acme\"", "\"2  •  Acme\"");
        Assert.True(await app.Until(() => TicketTests.Docs(backend, "transportRequests").Count == 2));
        Assert.Equal(new[] { "1", "2" }, TicketTests.Docs(backend, "transportRequests").Select(r => Store.Str(r, "requestNo")).Order());
    }

    [Fact]
    public async Task DetailsStepsTheStatusAndCommentsWithAPhotoReachTheBackend()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TRN2");
        using var app = await OpenTransportAsync(backend, "TRN2", create: 2);

        foreach (var (tab, button, status) in new[] { ("New", "MarkOrderedButton", "ordered"), ("Ordered", "MarkLoadedButton", "loaded"), ("Loaded", "MarkCompletedButton", "completed") })
        {
            await OpenRowAsync(app, tab, "\"1  •  Acme\"");
            await app.Do("tap " + button);
            Assert.True(await app.UntilPage<TransportRequestsPage>());
            Assert.True(await app.Until(() => TicketTests.Docs(backend, "transportRequests").Any(r => Store.Str(r, "requestNo") == "1" && Store.Str(r, "status") == status)));
        }
        Assert.True(await app.Until(() => TicketTests.Docs(backend, "transportSeen").Count >= 1));

        await OpenRowAsync(app, "New", "\"2  •  Acme\"");
        await app.Do("tap SendCommentButton");
        await app.Do("tap SelectPhotoButton");
        Assert.True(await app.UntilDialog("Pick photos"));
        await app.Do("answer " + TicketTests.PhotoFile(), "type NewCommentEntry Truck is late", "tap SendCommentButton");
        await app.UntilShown("\"Truck is late\"", "Image src=");
        Assert.True(await app.Until(() => TicketTests.Docs(backend, "transportComments").Count == 1 && TicketTests.Docs(backend, "transportAttachments").Count == 1));
        Assert.Equal("Truck is late", Store.Str(TicketTests.Docs(backend, "transportComments")[0], "content"));

        await app.TapText("Button \"Comments\"");
        Assert.True(await app.UntilPage<TransportRequestCommentsPage>());
        await app.UntilShown("\"Truck is late\"");
        await app.TapText("_thumb.jpg");
        await app.UntilShown("TransportPhotoViewerPage", "#FullPhotoImage src=");
    }

    [Fact]
    public async Task ReportListsTheCompanysRequestsFindsCommentsAndExportsThemToExcel()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TRN3");
        using var app = await OpenTransportAsync(backend, "TRN3", create: 2);
        await OpenRowAsync(app, "New", "\"2  •  Acme\"");
        await app.Do("type NewCommentEntry crane needed", "tap SendCommentButton");
        await app.UntilShown("\"crane needed\"");
        await app.Do("back");
        Assert.True(await app.UntilPage<TransportRequestsPage>());

        await app.TapText("Button \"More\"");
        Assert.True(await app.UntilDialog("More"));
        await app.Do("answer Transport reports");
        Assert.True(await app.UntilPage<TransportReportsPage>());
        await app.UntilShown("#ReportResultsCollection items=2", "\"Speedy\"", "\"The Boss\"");
        await app.Do("type SearchEntry crane", "tap SearchButton");
        await app.UntilShown("#ReportResultsCollection items=1");

        var printed = await app.Do("tap " + await app.Find("Button \"Export\""));
        Assert.True(await app.Until(() => app.Ui.Output.Contains("launch: ")));
        var path = app.Ui.Output.Split('\n').Last(l => l.StartsWith("launch: "))["launch: ".Length..].Trim();
        using var book = new XLWorkbook(path);
        Assert.Equal(new[] { "1", "2" }, book.Worksheet(1).Column(1).CellsUsed().Skip(3).Select(c => c.GetString()));
    }
}
