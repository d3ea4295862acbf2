/*
 * End-to-end tests for transport requests, covering the list tabs, creation, details, comments
 * with photos, templates, edits, role rules and offline sync. Most tests begin with
 * OpenTransportAsync, which registers the company, sets every transport user's role, logs in and
 * opens the list. The static helpers then read deep-cloned snapshots of the backend store under
 * its Gate lock, and poll with Until because pushes happen asynchronously. After each test
 * DisposeAsync waits for SyncBootstrapper's static sync gate to be released, and the sync test
 * calls the push and the local database directly instead of going through the UI.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fennorio.Backend;
using Fennorio.Pages.Transport;
using Fennorio.Services.Sync;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class TransportTests : IAsyncLifetime
{
    /// <summary>
    /// No per-test setup is needed; every test builds its own backend.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>A sync still running from this test's app would make the next test's start-up sync skip (one static gate).</summary>
    public Task DisposeAsync() => SyncIdleAsync();

    /// <summary>
    /// Reads the private static _syncGate by reflection and polls every 100 ms while its count is
    /// 0, meaning the gate is held. It stops after 150 rounds, about 15 seconds, and returns
    /// without failing even if the gate is still held.
    /// </summary>
    internal static async Task SyncIdleAsync()
    {
        var gate = (SemaphoreSlim)typeof(SyncBootstrapper).GetField("_syncGate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        for (var i = 0; i < 150 && gate.CurrentCount == 0; i++) await Task.Delay(100);
    }

    /// <summary>Registers a company (its admin: transport role from <paramref name="role"/>), logs in and opens the transport list.</summary>
    internal static async Task<AppRun> OpenTransportAsync(BackendRun backend, string company, string role = "supervisor")
    {
        await Setup.RegisterCompanyAsync(backend.BaseUrl, company);
        // The role is rewritten on every transportUsers document in the store before login. Here
        // that is the admin just registered, so the app runs with the role under test.
        lock (backend.Store.Gate)
            foreach (var tu in backend.Store.Everything("transportUsers")) tu["role"] = role;
        var app = await Setup.StartLoggedInAsync(backend, company);
        // This waits for the home screen's transport entry to render before tapping it.
        await app.UntilShown("Transport –");
        await app.TapText("\"Transport\"");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        return app;
    }

    internal static async Task CreateAsync(AppRun app, BackendRun backend, string client, int count = 1)
    {
        // The count is taken first so the later wait can require exactly count new documents. For
        // example, 3 existing requests plus a batch of 2 means polling until the store holds 5.
        var before = Requests(backend).Count;
        await app.TapText("New transport request");
        Assert.True(await app.UntilPage<CreateTransportRequestPage>());
        await app.Do($"type ClientEntry {client}", "type CarrierNameEntry FastTrucks", "type MaterialEntry Steel coils",
            "type LoadingAddressEntry Sofia", "type UnloadingAddressEntry Ruse", $"type RequestCountEntry {count}", "tap SubmitButton");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        // The requests reach the backend through an asynchronous push, so the count is polled
        // rather than checked once.
        Assert.True(await app.Until(() => Requests(backend).Count == before + count));
    }

    internal static List<JsonObject> Requests(BackendRun backend, bool deleted = false)
    {
        // Documents are deep-cloned so callers can read them after the lock is released. They are
        // sorted by requestNo as an integer, so "10" comes after "9", and int.Parse throws if a
        // requestNo is missing or not numeric.
        lock (backend.Store.Gate)
            return backend.Store.Everything("transportRequests").Where(d => Store.IsDeleted(d) == deleted)
                .Select(d => (JsonObject)d.DeepClone()).OrderBy(d => int.Parse(Store.Str(d, "requestNo")!)).ToList();
    }

    static string Status(BackendRun backend, string requestNo) =>
        Store.Str(Requests(backend).First(r => Store.Str(r, "requestNo") == requestNo), "status")!;

    static async Task OpenDetailsAsync(AppRun app, string requestNo)
    {
        // List rows read "number  •  client" with two spaces on each side. The wait comes before
        // the tap because the row may appear only after a refresh.
        await app.UntilShown($"\"{requestNo}  •");
        await app.TapText($"\"{requestNo}  •");
        Assert.True(await app.UntilPage<TransportRequestDetailsPage>());
    }

    /// <summary>
    /// Parses the item count from a dump line such as "CollectionView items=2", giving 2. Another
    /// list can be named with "of". Without a match the captured group is empty and int.Parse
    /// throws.
    /// </summary>
    internal static int Items(string shown, string of = "CollectionView") => int.Parse(Regex.Match(shown, of + @" items=(\d+)").Groups[1].Value);

    [Fact]
    public async Task CreateBatchChecksFieldsAndPushesConsecutiveNumbers()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await OpenTransportAsync(backend, "TRC");
        await app.TapText("New transport request");
        Assert.True(await app.UntilPage<CreateTransportRequestPage>());

        // An empty form is rejected first for the missing client, then for counts of 21 and 0,
        // before a count of 3 is accepted.
        await app.Do("tap SubmitButton");
        Assert.True(await app.UntilDialog("Client is not loaded"));
        await app.Do("answer OK", "type ClientEntry Acme Steel", "type RequestCountEntry 21", "tap SubmitButton");
        Assert.True(await app.UntilDialog("Invalid unloading count"));
        await app.Do("answer OK", "type RequestCountEntry 0", "tap SubmitButton");
        Assert.True(await app.UntilDialog("Invalid unloading count"));
        await app.Do("answer OK", "type MaterialEntry Coils", "type QuantityEntry 1200", "tap +", "type RequestCountEntry 3", "tap SubmitButton");

        Assert.True(await app.UntilPage<TransportRequestsPage>());
        Assert.True(await app.Until(() => Requests(backend).Count == 3));
        var pushed = Requests(backend);
        // One submit with a count of 3 produces three documents numbered consecutively from 1.
        Assert.Equal(new[] { "1", "2", "3" }, pushed.Select(r => Store.Str(r, "requestNo")));
        // Each pushed document's id equals its clientLocalId, so the server keeps the app's local
        // id as the request id.
        Assert.All(pushed, r => Assert.Equal(Store.Str(r, "id"), Store.Str(r, "clientLocalId")));
        // Every request in the batch carries the same quantity typed once on the form.
        Assert.All(pushed, r => Assert.Equal(1200m, r["quantityKg"]!.GetValue<decimal>()));
        await app.UntilShown("\"3  •  Acme Steel\"", "\"1  •  Acme Steel\"");

        await CreateAsync(app, backend, "Beta Foods");
        // Numbering continues from the previous batch, so the next request is 4.
        Assert.Equal("4", Store.Str(Requests(backend).Last(), "requestNo"));
    }

    [Fact]
    public async Task ListTabsSearchCompletedSearchAndMoreViews()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await OpenTransportAsync(backend, "TRL");
        await CreateAsync(app, backend, "Acme Steel");
        await CreateAsync(app, backend, "Beta Foods");
        Assert.Equal(2, Items(await app.UntilShown("\"2  •  Beta Foods\"", "\"1  •  Acme Steel\"")));

        // Find returns a handle for the first matching element, which the "type" command then
        // targets.
        await app.Do($"type {await app.Find("SearchBar")} beta");
        Assert.Equal(1, Items(await app.UntilShown("\"2  •  Beta Foods\"")));

        await OpenDetailsAsync(app, "2");
        await app.UntilShown("Mark as completed", "Mark as ordered");
        await app.Do("tap MarkOrderedButton");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        // After being marked as ordered, the request moves off the New tab, so it is reopened from
        // the Ordered tab.
        await app.TapText("\"Ordered\"");
        await OpenDetailsAsync(app, "2");
        await app.UntilShown("Mark as completed");
        await app.Do("tap MarkCompletedButton");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        Assert.True(await app.Until(() => Status(backend, "2") == "completed"));

        // completed search by dates: today only, then a wrong period, then text
        await app.TapText("\"Completed\"");
        await app.TapText("\"🔍\"");
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // The magnifier at index 1 is the second match; the first one only opened the search
        // panel.
        await app.Do($"date {await app.Find("DatePicker")} {today}", $"tap {await app.Find("\"🔍\"", 1)}");
        Assert.Equal(1, Items(await app.UntilShown("\"2  •  Beta Foods\"")));
        // Moving the first date picker to tomorrow produces a period the page rejects.
        await app.Do($"date {await app.Find("DatePicker")} {DateTime.Today.AddDays(1):yyyy-MM-dd}", $"tap {await app.Find("\"🔍\"", 1)}");
        Assert.True(await app.UntilDialog("Invalid period"));
        // Request 1 (Acme) is not completed, so a text search for acme within today's completed
        // requests finds nothing.
        await app.Do("answer OK", $"date {await app.Find("DatePicker")} {today}",
            $"type {await app.Find("Search in local")} acme", $"tap {await app.Find("\"🔍\"", 1)}");
        Assert.Equal(0, Items(await app.Do("show")));

        // More → cancelled / deleted views
        lock (backend.Store.Gate)
            backend.Store.SoftDelete(backend.Store.Everything("transportRequests").First(r => Store.Str(r, "requestNo") == "1"));
        await app.TapText("\"Refresh\"");
        await app.TapText("\"More\"");
        // Nothing has been cancelled, so the Cancelled view is empty.
        await app.Do("answer Cancelled");
        Assert.Equal(0, Items(await app.Do("show")));
        await app.TapText("\"More\"");
        // The third option of the More sheet opens the view that shows the soft-deleted request 1.
        await app.Do("answer 3");
        Assert.Equal(1, Items(await app.UntilShown("\"1  •  Acme Steel\"")));

        // the manual refresh keeps its cooldown: a second refresh pulls nothing
        await (await Server.AsAsync(backend, "TRL")).Id("POST", "api/TransportRequests", new { requestNo = "9", client = "Gamma Oil", material = "Oil", loadingAtUtc = DateTime.UtcNow });
        await app.TapText("\"New\"");
        await app.TapText("\"Refresh\"");
        Assert.DoesNotContain("Gamma Oil", await app.Do("show"));
    }

    [Fact]
    public async Task TemplatesSaveLoadRenameAndDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await OpenTransportAsync(backend, "TRT");
        await app.TapText("New transport request");
        Assert.True(await app.UntilPage<CreateTransportRequestPage>());

        foreach (var (name, client) in new[] { ("Beta route", "Beta Foods"), ("Gamma", "Gamma Oil") })
        {
            // The "!" button opens the template sheet, and the following answers name the template
            // in a prompt.
            await app.Do($"type ClientEntry {client}", "type CarrierNameEntry SlowTrucks", "tap !");
            await app.Do("answer Save as template");
            await app.Do($"answer {name}");
            Assert.True(await app.UntilDialog($"\"{name}\" has been saved"));
            await app.Do("answer OK");
        }
        // Typing without text clears the client and carrier, so loading the template must visibly
        // restore both values.
        await app.Do("type ClientEntry", "type CarrierNameEntry", "tap !", "answer Load template");
        Assert.True(await app.UntilDialog("Select template"));
        await app.Do("answer Beta route", "answer OK");
        await app.UntilShown("#ClientEntry \"Beta Foods\"", "#CarrierNameEntry \"SlowTrucks\"");

        await app.Do("back");
        // The "⋮" menu leads to the templates management page.
        await app.Do("tap ⋮", "answer Templates");
        Assert.True(await app.UntilPage<TransportTemplatesPage>());
        await app.UntilShown("\"Beta route\"", "\"Gamma\"");
        await app.TapText("\"Gamma\"");
        // Renaming Gamma to an existing template name is refused with an "already exists" dialog.
        await app.Do("answer Rename", "answer Beta route");
        Assert.True(await app.UntilDialog("already exists"));
        await app.Do("answer OK");
        await app.TapText("\"Gamma\"");
        await app.Do("answer Rename", "answer Gamma oil");
        await app.UntilShown("\"Gamma oil\"");
        await app.TapText("\"Beta route\"");
        // The first answer picks Delete from the sheet and the second one confirms it.
        await app.Do("answer Delete", "answer Delete");
        var shown = await app.UntilShown("items=1", "\"Gamma oil\"");
        Assert.DoesNotContain("Beta route", shown);
    }

    [Fact]
    public async Task DetailsMarksSeenAndStepsStatusToCompleted()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await OpenTransportAsync(backend, "TRD");
        await CreateAsync(app, backend, "Acme Steel");
        await OpenDetailsAsync(app, "1");
        // Opening the details counts as one view: the page shows "Seen: 1" and the store gains
        // exactly one transportSeen document.
        await app.UntilShown("Status: New", "\"Acme Steel\"", "\"FastTrucks\"", "\"Steel coils\"", "Seen: 1");
        Assert.True(await app.Until(() => { lock (backend.Store.Gate) return backend.Store.Everything("transportSeen").Count() == 1; }));

        // Each step moves the request to the next tab, so from the second step on it is reopened
        // from the tab of its current status.
        foreach (var (button, tab, status) in new[] { ("MarkOrderedButton", "New", "ordered"), ("MarkLoadedButton", "Ordered", "loaded"), ("MarkCompletedButton", "Loaded", "completed") })
        {
            if (status != "ordered")
            {
                await app.TapText($"\"{tab}\"");
                await OpenDetailsAsync(app, "1");
            }
            await app.UntilShown($"#{button}");
            await app.Do($"tap {button}");
            Assert.True(await app.UntilPage<TransportRequestsPage>());
            Assert.True(await app.Until(() => Status(backend, "1") == status));
        }
        await app.TapText("\"Completed\"");
        await OpenDetailsAsync(app, "1");
        var shown = await app.UntilShown("Status: Completed");
        // For a completed request the complete button is hidden while Edit stays visible.
        Assert.Contains("#MarkCompletedButton \"Mark as completed\" (hidden)", shown);
        Assert.Contains("#EditButton \"Edit\"", shown);
    }

    [Fact]
    public async Task CommentsWithPhotosAreStoredUploadedAndViewed()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await OpenTransportAsync(backend, "TRP");
        await CreateAsync(app, backend, "Acme Steel");
        var photo = Setup.PhotoFile();

        await OpenDetailsAsync(app, "1");
        await app.UntilShown("No comments yet.");
        // The first tap sends with an empty entry. Only three comments exist at the end, so the
        // empty send stores nothing.
        await app.Do("tap SendCommentButton", "type NewCommentEntry First load is ready", "tap SendCommentButton");
        await app.UntilShown("\"First load is ready\"");
        await app.Do("tap SelectPhotoButton", $"answer {photo}", "type NewCommentEntry Photo of the load", "tap SendCommentButton");
        await app.UntilShown("\"Photo of the load\"", "_thumb.jpg");

        await app.TapText("\"Comments\"");
        Assert.True(await app.UntilPage<TransportRequestCommentsPage>());
        // On the comments page the photo picker first asks for a source, so "Camera" is answered
        // before the file path.
        await app.Do("tap SelectPhotoButton", "answer Camera", $"answer {photo}", "type NewCommentEntry From the comments page", "tap SendCommentButton");
        await app.UntilShown("\"From the comments page\"", "\"First load is ready\"");

        var requestId = Store.Str(Requests(backend)[0], "id");
        // Photo uploads run asynchronously, so this polls until both attachments exist on the
        // server.
        Assert.True(await app.Until(() => { lock (backend.Store.Gate) return backend.Store.Everything("transportAttachments").Count() == 2; }));
        lock (backend.Store.Gate)
        {
            var comments = backend.Store.Everything("transportComments").ToList();
            Assert.Equal(3, comments.Count);
            Assert.All(comments, c => Assert.Equal(requestId, Store.Str(c, "transportRequestId")));
            // A comment has a photo when some attachment's transportCommentId equals the comment's
            // id.
            var withPhotos = comments.Where(c => backend.Store.Everything("transportAttachments").Any(a => Store.Str(a, "transportCommentId") == Store.Str(c, "id")));
            Assert.Equal(new[] { "From the comments page", "Photo of the load" }, withPhotos.Select(c => Store.Str(c, "content")).Order());
        }
        var stored = Directory.GetFiles(Path.Combine(app.DataDir, "Fennorio", "attachments"), "*", SearchOption.AllDirectories);
        // Path.Combine("transport", "") ends in a separator, so this matches a file inside a
        // transport folder. Thumbnails are excluded, so the full-size photo must be kept locally.
        Assert.Contains(stored, f => f.Contains(Path.Combine("transport", "")) && !f.Contains("thumb"));

        // Dump lines are numbered, so the first image whose source ends in _thumb.jpg is tapped by
        // its number.
        var thumb = Regex.Match(await app.Do("show"), @"(\d+) Image src=\S+_thumb\.jpg").Groups[1].Value;
        await app.Do($"tap {thumb}");
        Assert.True(await app.UntilPage<Fennorio.Pages.Transport.TransportPhotoViewerPage>());
        await app.UntilShown("#FullPhotoImage src=");
    }

    [Fact]
    public async Task EditCancelDeleteAndConflictNotice()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await OpenTransportAsync(backend, "TRE");
        await CreateAsync(app, backend, "Acme Steel", 3);

        await OpenDetailsAsync(app, "1");
        await app.Do("tap EditButton");
        Assert.True(await app.UntilPage<EditTransportRequestPage>());
        // Clearing the client and saving is rejected with a dialog that mentions Client.
        await app.Do("type ClientEntry", "tap SaveButton");
        Assert.True(await app.UntilDialog("Client"));
        await app.Do("answer OK", "type ClientEntry Acme Metals", "type DriverNameEntry Ivan Petrov", "type TruckTextEntry CA1234AB",
            "type FreightPriceEntry 350", "tap LoadedStatusRadioButton", "tap SaveButton");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
        Assert.True(await app.Until(() => Status(backend, "1") == "loaded"));
        var first = Requests(backend)[0];
        Assert.Equal(("Acme Metals", "Ivan Petrov", "CA1234AB"), (Store.Str(first, "client"), Store.Str(first, "driverName"), Store.Str(first, "truckText")));

        await OpenDetailsAsync(app, "2");
        await app.Do("tap EditButton", "tap CancelledStatusRadioButton", "tap SaveButton");
        Assert.True(await app.Until(() => Status(backend, "2") == "cancelled"));

        await OpenDetailsAsync(app, "3");
        // Delete on the edit page asks to cancel the request, and answering Delete soft-deletes
        // it, so it shows up with deleted set to true.
        await app.Do("tap EditButton", "tap DeleteButton");
        Assert.True(await app.UntilDialog("Cancel this transport request?"));
        await app.Do("answer Delete");
        Assert.True(await app.Until(() => Requests(backend, deleted: true).Count == 1));

        // a request made elsewhere without a required-by date keeps it empty when edited here
        await (await Server.AsAsync(backend, "TRE")).Id("POST", "api/TransportRequests", new { requestNo = "4", client = "Gamma Oil", material = "Oil", loadingAtUtc = DateTime.UtcNow });
        await app.TapText("\"Refresh\"");
        await app.TapText("\"New\"");
        await OpenDetailsAsync(app, "4");
        await app.Do("tap EditButton", "type DriverNameEntry Ivan", "tap SaveButton");
        Assert.True(await app.Until(() => Store.Str(Requests(backend).Last(), "driverName") == "Ivan"));
        // The pulled request had no requiredByUtc, and saving the edit must not fill one in.
        Assert.Null(Store.Str(Requests(backend).Last(), "requiredByUtc"));

        // someone else changes request 1 on the server: the app's edit gets 409 and the list shows the conflict
        lock (backend.Store.Gate)
        {
            var doc = backend.Store.Everything("transportRequests").First(r => Store.Str(r, "requestNo") == "1");
            // Raising the server's version makes the version held by the app stale.
            doc["carrierName"] = "OtherCarrier";
            doc["version"] = doc["version"]!.GetValue<int>() + 1;
        }
        await app.TapText("\"Loaded\"");
        await OpenDetailsAsync(app, "1");
        await app.Do("tap EditButton", "type CarrierNameEntry MyCarrier", "tap SaveButton");
        Assert.True(await app.UntilDialog("changed by The Boss"));
        // After the conflict dialog the app is back on the list, and the server still holds
        // OtherCarrier, so the local edit was not written.
        Assert.IsType<TransportRequestsPage>(app.Page);
        Assert.Equal("OtherCarrier", Store.Str(Requests(backend)[0], "carrierName"));
    }

    [Fact]
    public async Task StatusStepsFollowTransportRoles()
    {
        await using var backend = await BackendRun.StartAsync();
        using (var app = await OpenTransportAsync(backend, "TRR", role: "requester"))
        {
            await CreateAsync(app, backend, "Acme Steel");
            await OpenDetailsAsync(app, "1");
            var shown = await app.UntilShown("Status: New");
            // A requester sees neither the ordered step nor Edit.
            Assert.Contains("#MarkOrderedButton \"Mark as ordered\" (hidden)", shown);
            Assert.Contains("#EditButton \"Edit\" (hidden)", shown);
            var page = (TransportRequestDetailsPage)app.Page!;
            // The hidden button is enabled on the UI thread and tapped directly. The status must
            // still stay new, so the rule holds beyond the button's visibility.
            await app.Ui.Invoke(() => page.FindByName<Button>("MarkOrderedButton").IsEnabled = true);
            await app.Do("tap MarkOrderedButton");
            await app.Until(() => true);
            Assert.Equal("new", Status(backend, "1"));
        }

        // The role becomes dispatcher and a second app session logs in, picking up the new role.
        lock (backend.Store.Gate)
            foreach (var tu in backend.Store.Everything("transportUsers")) tu["role"] = "dispatcher";
        using var second = await Setup.StartLoggedInAsync(backend, "TRR");
        await second.UntilShown("Transport –");
        await second.TapText("\"Transport\"");
        await OpenDetailsAsync(second, "1");
        await second.Do("tap MarkOrderedButton");
        Assert.True(await second.Until(() => Status(backend, "1") == "ordered"));

        await second.TapText("\"Ordered\"");
        await OpenDetailsAsync(second, "1");
        await second.Do("tap EditButton");
        Assert.True(await second.UntilPage<EditTransportRequestPage>());
        var shownEdit = await second.UntilShown("#NewStatusRadioButton");
        // A dispatcher may edit but the Delete button stays hidden.
        Assert.Contains("#DeleteButton \"Delete\" (hidden)", shownEdit);
        var edit = (EditTransportRequestPage)second.Page!;
        // Forcing the New radio makes the save go from ordered back to new, which is rejected as
        // an invalid status.
        await second.Ui.Invoke(() => edit.FindByName<RadioButton>("NewStatusRadioButton").IsChecked = true);
        await second.Do("tap SaveButton");
        Assert.True(await second.UntilDialog("Invalid transport status"));
        // Choosing Cancelled asks for confirmation before the save is allowed.
        await second.Do("answer OK", "tap CancelledStatusRadioButton");
        Assert.True(await second.UntilDialog("Confirmation"));
        await second.Do("answer Continue", "tap SaveButton");
        Assert.True(await second.Until(() => Status(backend, "1") == "cancelled"));
    }

    [Fact]
    public async Task SyncPushesOfflineWorkInOrderAndPullsPerCompany()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await OpenTransportAsync(backend, "TRS");

        // a request queued until pushed; a status change and comment need its server id
        var localId = await App.Db.CreateTransportRequestLocalAsync("1", "Offline Ltd", null, "Sofia", DateTime.Today, null, "Ruse", "Coils", null, null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => App.Db.ChangeTransportRequestStatusLocalAsync(localId, "ordered"));
        Assert.Empty(Requests(backend));
        // This push sends the request, so the status change, comment and seen made next can be
        // queued against it.
        await SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);

        // made while the push could not run: status change, comment and seen, queued in order
        await App.Db.ChangeTransportRequestStatusLocalAsync(localId, "ordered");
        await App.Db.CreateTransportCommentLocalAsync(localId, "queued comment");
        await App.Db.AcknowledgeTransportRequestSeenAsync(localId);
        // None of the queued work reaches the server until the next push.
        lock (backend.Store.Gate) Assert.Empty(backend.Store.Everything("transportComments"));

        await SyncBootstrapper.RunTransportPushAsync(CancellationToken.None);
        Assert.Equal("ordered", Status(backend, "1"));
        lock (backend.Store.Gate)
        {
            // The comment points at localId, which works because the server kept the local id as
            // the request id.
            Assert.Equal(localId, Store.Str(backend.Store.Everything("transportComments").Single(), "transportRequestId"));
            Assert.Single(backend.Store.Everything("transportSeen"));
        }

        // another device's request, comment and photo arrive with the pull (the file downloaded); cursors are kept per company
        var other = await Server.AsAsync(backend, "TRS");
        var remoteId = await other.Id("POST", "api/TransportRequests", new { requestNo = "2", client = "Remote Co", material = "Oil", loadingAtUtc = DateTime.UtcNow });
        var commentId = await other.Id("POST", "api/TransportComments", new { transportRequestId = remoteId, content = "remote note" });
        await other.UploadAsync($"api/transport-comments/{commentId}/attachments", "remote.png");
        await app.TapText("\"Refresh\"");
        await app.TapText("\"New\"");
        await OpenDetailsAsync(app, "2");
        // The pulled photo gets a local thumbnail, so the file itself was downloaded.
        await app.UntilShown("\"remote note\"", "_thumb.jpg");
        var companyId = await App.Db.GetActiveCompanyIdAsync();
        // The pull cursor is stored under a key that includes the active company id, and it must
        // be non-empty after the refresh.
        Assert.False(string.IsNullOrEmpty(await App.Db.GetSyncMetaValueAsync($"transport_requests_{companyId}")));
    }
}
