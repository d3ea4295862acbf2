/*
 * End-to-end UI tests for the teams, issue types and statuses screens. Each test starts its own
 * BackendRun, registers a company under its own code, and may seed documents straight into the
 * backend store. It then drives the app with text commands ("tap", "type", "pick", "answer",
 * "back", "show") and waits on page types or shown text. Most tests end by checking the names
 * stored in the backend, so the assertions cover both the screen and the data that reached the
 * server.
 */
using System.Text.Json.Nodes;
using Fennorio.Pages;
using Xunit;

namespace Fennorio.Tests;

public class TeamsTests
{
    [Fact]
    public async Task TeamsCreateInFactoriesFilterEditDelete()
    {
        // The backend is disposed when the method exits because of await using, so no data leaks
        // into the next test.
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMA");
        // Factories are inserted directly rather than through the UI. The create page later lists
        // them as code then name, for example "F2 (South)".
        backend.Insert("TMA", "factories", new JsonObject { ["name"] = "North", ["code"] = "F1" });
        backend.Insert("TMA", "factories", new JsonObject { ["name"] = "South", ["code"] = "F2" });
        using var app = await Setup.OpenNomenclatureAsync(backend, "TMA", "ButtonTeams");
        Assert.True(await app.UntilPage<TeamsPage>());
        // UntilShown waits until every given text appears and returns the screen dump, which later
        // assertions search.
        await app.UntilShown("Showing 0 teams");

        await app.Do("tap ButtonAddTeam");
        Assert.True(await app.UntilPage<CreateTeamPage>());
        // A code without a name is rejected and the page stays on CreateTeamPage. That is why the
        // loop's first pass skips tapping ButtonAddTeam.
        await app.Do("type EntryCode T0", "tap ButtonCreate");
        Assert.Contains("Team name is required", await app.AlertAsync());
        // The second tuple value is a picker index. Index 2 selects the South factory, as the edit
        // check further down confirms through the preselected "*F2 (South)".
        foreach (var (name, factory) in new[] { ("Mechanics", 1), ("Welders", 2), ("Electricians", 2) })
        {
            if (name != "Mechanics") await app.Do("tap ButtonAddTeam");
            Assert.True(await app.UntilPage<CreateTeamPage>());
            // This waits until the factory list is loaded into the picker, so the index picked
            // next refers to a real entry.
            await app.UntilShown("F2 (South)");
            await app.Do("type EntryName " + name, $"pick PickerFactory {factory}", "tap ButtonCreate");
            Assert.Contains("Team created", await app.AlertAsync());
            Assert.True(await app.UntilPage<TeamsPage>());
        }
        await app.UntilShown("Showing 3 teams");
        // Filtering by index 2 keeps only South's teams: Welders and Electricians, but not
        // Mechanics.
        await app.Do("pick PickerFactoryFilter 2");
        var south = await app.UntilShown("Showing 2 teams", "Welders", "Electricians");
        Assert.DoesNotContain("Mechanics", south);

        // Tapping a team row opens an action sheet, and "answer" picks one of its options.
        await app.TapText("\"Welders\"");
        await app.Do("answer Edit team");
        Assert.True(await app.UntilPage<CreateTeamPage>());
        // The edit page must open with the team's factory already selected, shown in the dump with
        // a leading asterisk.
        Assert.Contains("*F2 (South)", await app.UntilShown("\"Welders\"", "Delete"));
        // Moving Welders to factory 1 while the South filter is still active makes it leave the
        // list. The count drops to 1 and "Welders B" must not appear.
        await app.Do("type EntryName Welders B", "pick PickerFactory 1", "tap ButtonCreate");
        Assert.Contains("Team updated", await app.AlertAsync());
        Assert.True(await app.UntilPage<TeamsPage>());
        Assert.DoesNotContain("Welders B", await app.UntilShown("Showing 1 teams", "Electricians"));

        await app.TapText("\"Electricians\"");
        await app.Do("answer Edit team");
        Assert.True(await app.UntilPage<CreateTeamPage>());
        await app.UntilShown("\"Electricians\"");
        await app.Do("tap ButtonDelete");
        // AlertAsync("Yes") answers the confirmation and returns its text. The following
        // AlertAsync reads the separate success alert.
        Assert.Contains("delete team \"Electricians\"", await app.AlertAsync("Yes"));
        Assert.Contains("Team deleted", await app.AlertAsync());
        Assert.True(await app.UntilPage<TeamsPage>());
        // Clearing the filter brings back teams from both factories, so both survivors are
        // visible.
        await app.Do("tap ButtonClearFactoryFilter");
        await app.UntilShown("Showing 2 teams", "Welders B", "Mechanics");
        // This checks that the rename and the delete reached the backend store, not only the
        // screen.
        Assert.Equal(new[] { "Mechanics", "Welders B" }, backend.Names("teams"));
    }

    [Fact]
    public async Task TeamMembersAddThroughPickerAndRemove()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMM");
        backend.Insert("TMM", "teams", new JsonObject { ["name"] = "Night shift" });
        // Insert returns the new document's id, which is compared later with the member's teamId.
        var day = backend.Insert("TMM", "teams", new JsonObject { ["name"] = "Day shift" });
        foreach (var u in new[] { "anna", "bob" })
            backend.Insert("TMM", "users", new JsonObject { ["username"] = u, ["displayName"] = u.ToUpperInvariant(), ["role"] = "User" });
        using var app = await Setup.OpenNomenclatureAsync(backend, "TMM", "ButtonTeams");
        Assert.True(await app.UntilPage<TeamsPage>());
        await app.UntilShown("Showing 2 teams");
        await app.TapText("\"Day shift\"");
        await app.Do("answer Team members");
        Assert.True(await app.UntilPage<TeamMembersPage>());
        await app.UntilShown("Team: Day shift", "Team has 0 members");

        // ANNA is added twice. Every add still reports "Team members added", but the list ends
        // with 2 items, so a repeat does not create a second membership.
        foreach (var user in new[] { "ANNA", "BOB", "ANNA" })
        {
            await app.Do("tap ButtonAddMember");
            Assert.True(await app.UntilDialog("Select user"));
            await app.Do("answer " + user);
            await app.UntilShown("Team members added");
        }
        await app.UntilShown("MembersList items=2", "\"ANNA\"", "\"BOB\"");

        await app.TapText("\"ANNA\"");
        Assert.True(await app.UntilDialog("ANNA"));
        await app.Do("answer Remove from team");
        await app.UntilShown("Team member removed", "MembersList items=1", "\"BOB\"");
        // Names with a field argument returns that field from each document. One remaining member,
        // belonging to Day shift, proves the removal was stored.
        Assert.Equal(new[] { day }, backend.Names("teamMembers", "teamId"));

        // Night shift still shows 0 members, so members added to one team do not show up under
        // another.
        await app.Do("back");
        await app.TapText("\"Night shift\"");
        await app.Do("answer Team members");
        await app.UntilShown("Team: Night shift", "Team has 0 members");
    }

    [Fact]
    public async Task IssueTypesCreateEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMI");
        using var app = await Setup.OpenNomenclatureAsync(backend, "TMI", "ButtonIssueTypes");
        Assert.True(await app.UntilPage<IssueTypesPage>());
        await app.UntilShown("Showing 0 issue types");

        await app.Do("tap ButtonAddIssueType");
        Assert.True(await app.UntilPage<CreateIssueTypePage>());
        // A non-numeric severity is rejected and the page stays open, which is why the first loop
        // pass does not tap ButtonAddIssueType.
        await app.Do("type EntryName Leak", "type EntrySeverity high", "tap ButtonCreate");
        Assert.Contains("Severity must be an integer", await app.AlertAsync());
        foreach (var (name, severity) in new[] { ("Leak", 3), ("Breakdown", 5) })
        {
            if (name != "Leak") await app.Do("tap ButtonAddIssueType");
            Assert.True(await app.UntilPage<CreateIssueTypePage>());
            // The code is the first two letters upper-cased: "Leak" gives "LE" and "Breakdown"
            // gives "BR".
            await app.Do("type EntryName " + name, "type EntryCode " + name[..2].ToUpperInvariant(), $"type EntrySeverity {severity}", "tap ButtonCreate");
            Assert.Contains("Issue type created", await app.AlertAsync());
            Assert.True(await app.UntilPage<IssueTypesPage>());
        }
        await app.UntilShown("Showing 2 issue types", "\"Leak\"", "\"Breakdown\"");

        // Unlike teams, tapping an issue type opens the editor directly, without an action sheet.
        await app.TapText("\"Breakdown\"");
        Assert.True(await app.UntilPage<CreateIssueTypePage>());
        // The editor must be prefilled; the dump shows an element as "#Id" followed by its quoted
        // value.
        await app.UntilShown("#EntrySeverity \"5\"");
        await app.Do("type EntryName Breakdown total", "type EntrySeverity 8", "tap ButtonCreate");
        Assert.Contains("Issue type updated", await app.AlertAsync());
        Assert.True(await app.UntilPage<IssueTypesPage>());
        // The list must show both the new name and the new severity value "8".
        await app.UntilShown("\"Breakdown total\"", "\"8\"");

        await app.TapText("\"Leak\"");
        Assert.True(await app.UntilPage<CreateIssueTypePage>());
        await app.Do("tap ButtonDelete");
        Assert.Contains("delete issue type \"Leak\"", await app.AlertAsync("Yes"));
        Assert.Contains("Issue type deleted", await app.AlertAsync());
        Assert.True(await app.UntilPage<IssueTypesPage>());
        await app.UntilShown("Showing 1 issue types");
        Assert.Equal(new[] { "Breakdown total" }, backend.Names("issueTypes"));
    }

    [Fact]
    public async Task StatusesCreateEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMS");
        using var app = await Setup.OpenNomenclatureAsync(backend, "TMS", "ButtonStatuses");
        Assert.True(await app.UntilPage<StatusesPage>());
        await app.UntilShown("Showing 0 statuses");

        await app.Do("tap ButtonAddStatus");
        Assert.True(await app.UntilPage<CreateStatusPage>());
        // Entity type, scope and name are filled but the code is empty, which triggers the alert.
        // The first loop pass reuses the type and scope already typed; later passes must type them
        // again on the fresh page.
        await app.Do("type EntryEntityType Ticket", "type EntryScope Emergency", "type EntryName Open", "tap ButtonCreate");
        Assert.Contains("Status code is required", await app.AlertAsync());
        foreach (var name in new[] { "Open", "Closed" })
        {
            if (name != "Open") await app.Do("tap ButtonAddStatus", "type EntryEntityType Ticket", "type EntryScope Emergency");
            Assert.True(await app.UntilPage<CreateStatusPage>());
            await app.Do("type EntryName " + name, "type EntryCode " + name.ToUpperInvariant(), "tap ButtonCreate");
            Assert.Contains("Status created", await app.AlertAsync());
            Assert.True(await app.UntilPage<StatusesPage>());
        }
        // The list shows status codes, so the upper-cased names appear here.
        await app.UntilShown("Showing 2 statuses", "\"OPEN\"", "\"CLOSED\"");

        await app.TapText("\"Open\"");
        Assert.True(await app.UntilPage<CreateStatusPage>());
        // The scope typed at creation must survive the round trip into the edit page.
        await app.UntilShown("#EntryScope \"Emergency\"");
        await app.Do("type EntryName Opened", "tap ButtonCreate");
        Assert.Contains("Status updated", await app.AlertAsync());
        Assert.True(await app.UntilPage<StatusesPage>());
        await app.UntilShown("\"Opened\"");

        await app.TapText("\"Closed\"");
        Assert.True(await app.UntilPage<CreateStatusPage>());
        await app.Do("tap ButtonDelete");
        Assert.Contains("delete status \"Closed\"", await app.AlertAsync("Yes"));
        Assert.Contains("Status deleted", await app.AlertAsync());
        Assert.True(await app.UntilPage<StatusesPage>());
        await app.UntilShown("Showing 1 statuses");
        Assert.Equal(new[] { "Opened" }, backend.Names("statuses"));
    }
    [Fact]
    public async Task SupervisorOnMobileSeesDesktopOnlyNotice()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMR");
        var sup = backend.Insert("TMR", "users", new JsonObject { ["username"] = "sup", ["displayName"] = "Sup", ["role"] = "Supervisor" });
        // The store is shared with the running backend, so it is changed only while holding its
        // Gate lock. The password lets the app log in as this supervisor.
        lock (backend.Store.Gate) backend.Store.SetPassword(sup, "Secret123!");
        backend.Insert("TMR", "teams", new JsonObject { ["name"] = "Hidden team" });
        // The extra arguments open the app as an Android device logged in as "sup".
        using var app = await Setup.OpenNomenclatureAsync(backend, "TMR", "ButtonTeams", "Android", "sup");
        foreach (var (button, page) in new[] { ("ButtonTeams", "TeamsPage"), ("ButtonIssueTypes", "IssueTypesPage"), ("ButtonStatuses", "StatusesPage") })
        {
            if (button != "ButtonTeams") await app.Do("back", "tap " + button);
            // The expected page differs on each pass, so the type name is compared as a string.
            Assert.True(await app.Until(() => app.Page?.GetType().Name == page));
            // On a mobile platform the desktop content is hidden and the notice is shown, while
            // the non-desktop part must stay visible.
            var shown = await app.UntilShown("#DesktopContent (hidden)", "On Android and iOS");
            Assert.DoesNotContain("#NonDesktopContent (hidden)", shown);
        }
        // The seeded team's name must be absent from the whole dump, hidden elements included.
        Assert.DoesNotContain("Hidden team", await app.Do("back", "tap ButtonTeams", "show"));
    }
}
