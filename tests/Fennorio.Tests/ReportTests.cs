/*
 * Checks the transport reports page end to end through the headless app and a started backend. The
 * first test creates two requests, comments on and orders one, and plants another company's row
 * straight into the local database. It then walks the filter, text search and period check.
 * Finally it reads the exported workbook with ClosedXML to confirm it holds the same two rows. The
 * second test shows that on Android the menu entry only raises a dialog.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Fennorio.Pages.Transport;
using Xunit;

namespace Fennorio.Tests;

public class ReportTests : IAsyncLifetime
{
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// xUnit calls this after each test, which then waits on TransportTests.SyncIdleAsync.
    /// </summary>
    public Task DisposeAsync() => TransportTests.SyncIdleAsync();

    [Fact]
    public async Task ReportFiltersSearchesCommentsAndExportsTheSameRowsToExcel()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await TransportTests.OpenTransportAsync(backend, "RPT");
        await TransportTests.CreateAsync(app, backend, "Acme Steel");
        await TransportTests.CreateAsync(app, backend, "Beta Foods");
        // Beta Foods is request 2, so tapping the text that starts with its number opens its
        // details.
        await app.UntilShown("\"2  •  Beta Foods\"");
        await app.TapText("\"2  •");
        Assert.True(await app.UntilPage<TransportRequestDetailsPage>());
        // The comment mixes Latin and Cyrillic words for the searches below; marking the request
        // ordered returns to the list.
        await app.Do("type NewCommentEntry fragile cargo, Стъкло", "tap SendCommentButton", "tap MarkOrderedButton");
        Assert.True(await app.UntilPage<TransportRequestsPage>());

        // a row of another company in the same local database stays out of the report
        await using (var conn = App.Db.OpenConnection())
        {
            conn.Open();
            var cmd = conn.CreateCommand();
            // company_id 'other' is not the signed-in company, so the report must filter by
            // company and leave Foreign Co out.
            cmd.CommandText = "INSERT INTO transport_requests (id, company_id, client_local_id, request_no, client, status, loading_at_utc, requested_at_utc, created_at_utc, updated_at_utc, sync_state, version) " +
                              $"VALUES ('x1', 'other', 'x1', '77', 'Foreign Co', 'new', '{DateTime.UtcNow:o}', '{DateTime.UtcNow:o}', '{DateTime.UtcNow:o}', '{DateTime.UtcNow:o}', 0, 1)";
            cmd.ExecuteNonQuery();
        }

        await app.TapText("\"More\"");
        await app.Do("answer Transport reports");
        Assert.True(await app.UntilPage<TransportReportsPage>());
        var shown = await app.UntilShown("\"Acme Steel\"", "\"Beta Foods\"", "\"FastTrucks\"", "\"The Boss\"");
        Assert.Equal(2, TransportTests.Items(shown, "#ReportResultsCollection"));
        Assert.DoesNotContain("Foreign Co", shown);

        // Filter value 2 leaves only Beta Foods. Searching a word of its comment then finds it
        // through the comment text.
        await app.Do("pick FilterValuePicker 2", "tap Generate");
        Assert.Equal(1, TransportTests.Items(await app.UntilShown("\"Beta Foods\""), "#ReportResultsCollection"));
        await app.Do("pick FilterValuePicker 0", "type SearchEntry fragile", "tap SearchButton");
        Assert.Equal(1, TransportTests.Items(await app.UntilShown("\"Beta Foods\""), "#ReportResultsCollection"));
        await app.Do("type SearchEntry стъкло", "tap SearchButton");   // Cyrillic in another case
        Assert.Equal(1, TransportTests.Items(await app.UntilShown("\"Beta Foods\""), "#ReportResultsCollection"));

        // An end date ten days back makes the period invalid and the search is refused. Restoring
        // today and clearing the search then brings back both rows.
        await app.Do($"date EndDatePicker {DateTime.Today.AddDays(-10):yyyy-MM-dd}", "tap SearchButton");
        Assert.True(await app.UntilDialog("Invalid period"));
        await app.Do("answer OK", $"date EndDatePicker {DateTime.Today:yyyy-MM-dd}", "type SearchEntry", "tap Generate");
        await app.UntilShown("#ReportResultsCollection items=2");

        await app.Do("tap Export");
        Assert.True(await app.Until(() => app.Ui.Output.Contains("launch: ")));
        // The export hands the file to the launcher, and its output line gives the workbook path.
        var path = Regex.Match(app.Ui.Output, @"launch: (.+\.xlsx)").Groups[1].Value;
        using var book = new XLWorkbook(path);
        var sheet = book.Worksheets.First();
        // Data starts on row 5 in request-number order. Row 5 holds Acme Steel's values in columns
        // 4, 5, 6 and 14, row 6 shows the ordered status, and an empty row 7 proves exactly two
        // rows were exported.
        Assert.Equal(new[] { "1", "2" }, new[] { sheet.Cell(5, 1).GetString(), sheet.Cell(6, 1).GetString() });
        Assert.Equal(("Acme Steel", "FastTrucks", "Sofia", "The Boss"), (sheet.Cell(5, 4).GetString(), sheet.Cell(5, 5).GetString(), sheet.Cell(5, 6).GetString(), sheet.Cell(5, 14).GetString()));
        Assert.Equal("Ordered", sheet.Cell(6, 13).GetString());
        Assert.True(sheet.Cell(7, 1).IsEmpty());
    }

    [Fact]
    public async Task ReportsAreDesktopOnly()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "RPM");
        using var app = await Setup.StartLoggedInAsync(backend, "RPM", platform: "Android");
        await app.UntilShown("Transport –");
        await app.TapText("\"Transport\"");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        await app.TapText("\"More\"");
        await app.Do("answer Transport reports");
        // On Android the reports entry only shows a desktop-only dialog, and the list page stays
        // current.
        Assert.True(await app.UntilDialog("available only on desktop"));
        Assert.IsType<TransportRequestsPage>(app.Page);
    }
}
