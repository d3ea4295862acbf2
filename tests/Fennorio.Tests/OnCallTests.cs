/*
 * Tests on-call assignments across the backend, the app's local database and its pages. SeedAsync
 * registers a company and writes two users with phones and two factories straight into the backend
 * store. Company.Assign then adds assignments whose start and end are hours relative to now, so a
 * test can set up current, future and ended duties. Most tests open the assignments page as admin
 * and add, edit or delete through its form, checking both the list and the backend rows. Others
 * check the duty summary, the call offered when a ticket is submitted, and App.Db's overlap check
 * and OnCallResolver directly.
 */
using System.Text.Json.Nodes;
using Fennorio.Backend;
using Fennorio.Pages;
using Fennorio.Pages.EmTicketPages;
using Fennorio.Services;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class OnCallTests
{
    /// <summary>A company with users Anna (+111) and Bob (+222) and factories North and South, in the backend.</summary>
    sealed class Company
    {
        public BackendRun Backend = null!;
        public string Id = "", Anna = "", Bob = "", North = "", South = "";

        public string Insert(string col, JsonObject doc)
        {
            // The store is used under Store.Gate, as in the other helpers.
            lock (Backend.Store.Gate) return Store.Str(Backend.Store.Insert(col, Id, doc), "id")!;
        }

        /// <summary>An assignment starting/ending so many hours from now (no end when null).</summary>
        public string Assign(string role, string user, string? factory, double fromHours, double? toHours) => Insert("onCallAssignments", new JsonObject
        {
            ["clientLocalId"] = Guid.NewGuid().ToString(), ["factoryId"] = factory, ["userId"] = user, ["role"] = role,
            ["startAtUtc"] = Store.Iso(DateTime.UtcNow.AddHours(fromHours)),
            ["endAtUtc"] = toHours is { } h ? Store.Iso(DateTime.UtcNow.AddHours(h)) : null,
        });

        public List<JsonObject> Assignments()
        {
            // Deep copies, so later store changes do not alter what a test holds; deleted rows are
            // included, since the edit test checks one.
            lock (Backend.Store.Gate) return Backend.Store.All("onCallAssignments", Id).Select(d => (JsonObject)d.DeepClone()).ToList();
        }
    }

    static async Task<Company> SeedAsync(BackendRun backend, string code)
    {
        await Setup.RegisterCompanyAsync(backend.BaseUrl, code);
        var c = new Company { Backend = backend };
        // The company id is read back from the store after registration, and every insert uses it.
        c.Id = backend.CompanyId(code);
        // The phones +111 and +222 are what the dial and resolver checks look for.
        c.Anna = c.Insert("users", new JsonObject { ["username"] = "anna", ["displayName"] = "Anna Volt", ["role"] = "User", ["phone"] = "+111" });
        c.Bob = c.Insert("users", new JsonObject { ["username"] = "bob", ["displayName"] = "Bob Wrench", ["role"] = "User", ["phone"] = "+222" });
        c.North = c.Insert("factories", new JsonObject { ["name"] = "North", ["code"] = "N1" });
        c.South = c.Insert("factories", new JsonObject { ["name"] = "South", ["code"] = "S1" });
        return c;
    }

    /// <summary>Logs in as the admin and opens ⋮ → Settings → Nomenclatures → On-call assignments.</summary>
    static async Task<AppRun> OpenAsync(BackendRun backend, string code)
    {
        // The nomenclature button opens the assignment list page.
        var app = await Setup.OpenNomenclatureAsync(backend, code, "ButtonOnCallAssignments");
        Assert.True(await app.UntilPage<OnCallAssignmentsPage>());
        return app;
    }

    [Fact]
    public async Task ListShowsCurrentThenFutureAssignmentsFromBackend()
    {
        await using var backend = await BackendRun.StartAsync();
        var c = await SeedAsync(backend, "OCL");
        // Bob's Mechanic duty at South starts in a day, so it is a future duty.
        c.Assign("Mechanic", c.Bob, c.South, 24, 48);
        // Anna's Global duty started two hours ago and has no end, so it is current.
        c.Assign("Global", c.Anna, null, -2, null);
        c.Assign("Electrician", c.Bob, c.North, -48, -24);   // over: not listed
        using var app = await OpenAsync(backend, "OCL");

        var shown = await app.UntilShown("AssignmentsList items=2", "Global", "Anna Volt", "Mechanic", "South");
        // The current assignment is listed before the future one.
        Assert.True(shown.IndexOf("Global") < shown.IndexOf("Mechanic"));
        Assert.DoesNotContain("Electrician", shown);
    }

    [Fact]
    public async Task AddAssignmentsRefusesMissingRoleAndOverlapGlobalTakesNoFactory()
    {
        await using var backend = await BackendRun.StartAsync();
        var c = await SeedAsync(backend, "OCA");
        using var app = await OpenAsync(backend, "OCA");

        await app.Do("tap ButtonAddRow");
        Assert.True(await app.UntilPage<AddOnCallAssignmentPage>());
        await app.UntilShown("Bob Wrench");
        // Only a user is picked, so saving is refused for the missing role.
        await app.Do("pick PickerUser 0", "tap ButtonSave");
        Assert.Contains("User and role are required", await app.AlertAsync());

        // a factory picked first is dropped when the role is Global
        await app.Do("pick PickerFactory 0", "pick PickerRole 0", "tap CheckBoxNoEndDate");
        // Role index 0 saves as Global, as the checks below show; once it is picked, the factory
        // picker is disabled.
        Assert.Contains("PickerFactory [North (N1) | South (S1)] (disabled)", await app.Do("show"));
        await app.Do("tap ButtonSave");
        Assert.Contains("created", await app.AlertAsync());
        Assert.True(await app.UntilPage<OnCallAssignmentsPage>());

        await app.Do("tap ButtonAddRow");
        Assert.True(await app.UntilPage<AddOnCallAssignmentPage>());
        await app.UntilShown("Bob Wrench");
        // Role 2 saves as Electrician and user 1 as Bob, for North with an end tomorrow.
        await app.Do("pick PickerRole 2", "pick PickerUser 1", "pick PickerFactory 0",
            $"date DatePickerEnd {DateTime.Now.AddDays(1):yyyy-MM-dd}", "tap ButtonSave");
        Assert.Contains("created", await app.AlertAsync());
        Assert.True(await app.UntilPage<OnCallAssignmentsPage>());
        await app.UntilShown("AssignmentsList items=2", "Electrician", "North", "Global");

        // same role and factory, open-ended from now: overlaps Bob's
        await app.Do("tap ButtonAddRow");
        Assert.True(await app.UntilPage<AddOnCallAssignmentPage>());
        await app.UntilShown("Bob Wrench");
        // Anna as Electrician at North with no end overlaps Bob's duty, which runs until tomorrow,
        // so the save is refused.
        await app.Do("pick PickerRole 2", "pick PickerUser 0", "pick PickerFactory 0", "tap CheckBoxNoEndDate", "tap ButtonSave");
        Assert.Contains("Assignment already exists", await app.AlertAsync());

        // an end before the start: the backend refuses it, nothing is stored
        await app.Do("pick PickerRole 3", "pick PickerFactory 1", "tap CheckBoxNoEndDate",
            $"date DatePickerEnd {DateTime.Now.AddDays(-1):yyyy-MM-dd}", "tap ButtonSave");
        Assert.Contains("End date must be the same as or later", await app.AlertAsync());
        // The refused row never reached App.Db, which still holds the two saved assignments.
        Assert.Equal(2, (await App.Db.GetOnCallAssignmentsAsync(null, null, false)).Count);

        var saved = c.Assignments();
        Assert.Equal(2, saved.Count);
        var global = saved.Single(a => Store.Str(a, "role") == "Global");
        // Global is saved for Anna with no factory and no end, even though a factory was picked
        // first.
        Assert.Equal((c.Anna, null, null), (Store.Str(global, "userId"), Store.Str(global, "factoryId"), Store.Str(global, "endAtUtc")));
        var electrician = saved.Single(a => Store.Str(a, "role") == "Electrician");
        Assert.Equal((c.Bob, c.North), (Store.Str(electrician, "userId"), Store.Str(electrician, "factoryId")));
    }

    [Fact]
    public async Task TapRowEditsThenDeletesThroughBackend()
    {
        await using var backend = await BackendRun.StartAsync();
        var c = await SeedAsync(backend, "OCE");
        // Bob's Electrician duty at North is current; Anna's Mechanic duty at South is in the
        // future.
        var bobs = c.Assign("Electrician", c.Bob, c.North, -1, 24);
        var annas = c.Assign("Mechanic", c.Anna, c.South, 24, 48);
        using var app = await OpenAsync(backend, "OCE");
        await app.UntilShown("AssignmentsList items=2");

        await app.TapText("Bob Wrench");
        Assert.True(await app.UntilPage<AddOnCallAssignmentPage>());
        // The edit form shows Delete and marks the row's factory and role as selected with *.
        await app.UntilShown("Delete", "*North (N1)", "*Electrician");
        await app.Do($"date DatePickerEnd {DateTime.Now.AddDays(-1):yyyy-MM-dd}", "tap ButtonSave");
        Assert.Contains("End date must be the same as or later", await app.AlertAsync());
        // The refused save left Bob's factory unchanged in the backend.
        Assert.Equal(c.North, Store.Str(c.Assignments().Single(a => Store.Str(a, "id") == bobs), "factoryId"));
        // Factory index 1 is South, the factory checked at the end.
        await app.Do($"date DatePickerEnd {DateTime.Now.AddDays(2):yyyy-MM-dd}", "pick PickerFactory 1", "tap ButtonSave");
        Assert.Contains("updated", await app.AlertAsync());
        Assert.True(await app.UntilPage<OnCallAssignmentsPage>());

        await app.TapText("Anna Volt");
        Assert.True(await app.UntilPage<AddOnCallAssignmentPage>());
        await app.UntilShown("*Mechanic");
        await app.Do("tap ButtonDelete");
        Assert.Contains("Are you sure", await app.AlertAsync("Yes"));
        Assert.Contains("deleted", await app.AlertAsync());
        Assert.True(await app.UntilPage<OnCallAssignmentsPage>());

        // Only Bob's row remains in the list, now at South.
        var shown = await app.UntilShown("AssignmentsList items=1", "South");
        Assert.DoesNotContain("Anna Volt", shown);
        var saved = c.Assignments();
        Assert.Equal(c.South, Store.Str(saved.Single(a => Store.Str(a, "id") == bobs), "factoryId"));
        // The deleted row stays in the store, marked as deleted.
        Assert.True(Store.IsDeleted(saved.Single(a => Store.Str(a, "id") == annas)));
    }

    [Fact]
    public async Task WhoIsOnDutyNowListsOnlyActiveAssignments()
    {
        await using var backend = await BackendRun.StartAsync();
        var c = await SeedAsync(backend, "OCW");
        // Anna's duty starts in two hours and Bob's ended an hour ago, so none is active; the list
        // shows only Anna's.
        c.Assign("Mechanic", c.Anna, c.South, 2, 24);
        c.Assign("Global", c.Bob, null, -48, -1);
        using var app = await OpenAsync(backend, "OCW");
        await app.UntilShown("AssignmentsList items=1");

        await app.Do("tap ButtonWhoIsOnDutyNow");
        Assert.Contains("No on-call assignment is currently active", await app.AlertAsync());

        // Two active duties are written to the backend and pulled into the app by the sync call
        // before the question is asked again.
        c.Assign("Global", c.Anna, null, -1, null);
        c.Assign("Electrician", c.Bob, c.North, -1, 1);
        await App.Sync.SyncOnCallAssignmentsAsync();
        await app.Do("tap ButtonWhoIsOnDutyNow");
        var onDuty = await app.AlertAsync();
        // Each line reads role - name, followed by the factory or Global in brackets.
        Assert.Contains("Global - Anna Volt (Global)", onDuty);
        Assert.Contains("Electrician - Bob Wrench (North)", onDuty);
        // Anna's future Mechanic duty is still left out.
        Assert.DoesNotContain("Mechanic", onDuty);
    }

    [Fact]
    public async Task SubmitTicketCallsFactoryOnDutyElseGlobal()
    {
        await using var backend = await BackendRun.StartAsync();
        var c = await SeedAsync(backend, "OCS");
        // Bob is the electrician at South, and Anna is global for all factories.
        c.Assign("Electrician", c.Bob, c.South, -1, 24);
        c.Assign("Global", c.Anna, null, -1, null);
        using var app = await TicketTests.OpenTicketsAsync(backend, "OCS");

        // South has its own electrician on duty; North has none of its roles, so the global one is offered
        foreach (var (factory, choice, phone) in new[] { ("S1 - South", "Електротехник", "+222"), ("N1 - North", "Глобален отговорник", "+111") })
        {
            await app.TapText("Подай Авария");
            Assert.True(await app.UntilPage<SubmitTicketPage>());
            await app.UntilShown(factory);
            await app.TapText(factory);
            await app.Do("tap BtnTopSubmit");
            // The first alert after submitting is dismissed with the button given.
            await app.AlertAsync("Пропусни");
            Assert.True(await app.UntilDialog("Обаждане към дежурен"));
            // Exactly one choice is offered.
            lock (HeadlessHost.Dialogs) Assert.Equal(new[] { choice }, HeadlessHost.Dialogs[0].Buttons);
            await app.Do("answer " + choice);
            // The headless host writes the dialed number to Ui.Output.
            Assert.True(await app.Until(() => app.Ui.Output.Contains("dial: " + phone)));
            // After the call, the ticket is confirmed and its page opens.
            Assert.Contains("записан", await app.AlertAsync());
            Assert.True(await app.UntilPage<EmTicketPage>());
        }
    }

    [Fact]
    public async Task OverlapCheckAndResolverRules()
    {
        await using var backend = await BackendRun.StartAsync();
        var c = await SeedAsync(backend, "OCR");
        var elN = c.Assign("Electrician", c.Bob, c.North, -1, 24);
        c.Assign("Electrician", c.Anna, null, -1, null);           // for all factories
        c.Assign("Mechanic", c.Anna, c.North, -48, -24);            // over
        c.Assign("Global", c.Bob, null, -1, null);
        var mute = c.Insert("users", new JsonObject { ["username"] = "nophone", ["displayName"] = "No Phone", ["role"] = "User" });
        // A Combinate duty at South for a user without a phone.
        c.Assign("Combinate", mute, c.South, -1, null);
        using var app = await Setup.StartLoggedInAsync(backend, "OCR");
        // Waits until all five assignments, the ended one included, are in App.Db.
        Assert.True(await app.Until(() => App.Db.GetOnCallAssignmentsAsync(null, null, false).Result.Count == 5));

        // Conflict takes its hours from this one instant; a null end means open-ended.
        var now = DateTime.UtcNow;
        async Task<bool> Conflict(string role, string? factory, double from, double? to, string? except = null) =>
            await App.Db.OnCallRangeConflictExistsAsync(role, factory, now.AddHours(from), to is { } t ? now.AddHours(t) : null, except);
        // A range from 23 to 30 hours overlaps Bob's North duty, which ends at about 24.
        Assert.True(await Conflict("Electrician", c.North, 23, 30));
        Assert.True(await Conflict("Global", null, 100, 101));                   // the open-ended global one
        // Starting at 25, after Bob's end, conflicts with nothing: Anna's Electrician row with no
        // factory does not count as a North conflict.
        Assert.False(await Conflict("Electrician", c.North, 25, 30));
        var elEnd = Store.ParseUtc(Store.Str(c.Assignments().Single(a => Store.Str(a, "id") == elN), "endAtUtc"))!.Value;
        Assert.False(await App.Db.OnCallRangeConflictExistsAsync("Electrician", c.North, elEnd, null, null));   // starts as the other ends: a handover
        // South has no Electrician row of its own, and Anna's all-factories row is again not
        // counted.
        Assert.False(await Conflict("Electrician", c.South, 0, 5));
        Assert.False(await Conflict("Electrician", c.North, 0, 5, except: elN)); // its own row when edited

        var resolver = new OnCallResolver(App.Db);
        // The roles are given in lower case and still match the stored Electrician rows.
        Assert.Equal("+222", (await resolver.ResolvePhoneAsync(c.North, "electrician")).PhoneNumber);   // the factory's own first
        Assert.Equal("+111", (await resolver.ResolvePhoneAsync(c.South, "electrician")).PhoneNumber);   // else the all-factories one
        Assert.Null((await resolver.ResolvePhoneAsync(c.North, "mechanic")).PhoneNumber);               // over
        Assert.Null((await resolver.ResolvePhoneAsync(c.South, "combinate")).PhoneNumber);              // on duty without a phone
    }
}
