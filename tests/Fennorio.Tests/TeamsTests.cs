using System.Text.Json.Nodes;
using Fennorio.Backend;
using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class TeamsTests
{
    /// <summary>Logs in (Admin unless another user is given) and opens ⋮ → Settings → Nomenclatures → the section's button.</summary>
    static async Task<AppRun> OpenAsync(BackendRun backend, string company, string button, string platform = "WinUI", string user = "boss")
    {
        var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl), platform);
        await Setup.LoginAsync(app, company, user);
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        await app.Do("tap ⋮");
        Assert.True(await app.UntilDialog("Menu"));
        await app.Do("answer Settings");
        Assert.True(await app.UntilPage<SettingsPage>());
        await app.TapText("\"Nomenclatures\"");
        if (platform == "Android") await AlertAsync(app, "Continue");
        Assert.True(await app.UntilPage<NomenclaturesPage>());
        await app.Do("tap " + button);
        return app;
    }

    /// <summary>A row written straight into the backend for the company; returns its id.</summary>
    static string Seed(BackendRun backend, string company, string col, JsonObject doc)
    {
        lock (backend.Store.Gate)
        {
            var companyId = Store.Str(backend.Store.Everything("companies").First(c => Store.Str(c, "code") == company), "id")!;
            return Store.Str(backend.Store.Insert(col, companyId, doc), "id")!;
        }
    }

    static List<string> Live(BackendRun backend, string col, string field = "name")
    {
        lock (backend.Store.Gate)
            return backend.Store.Everything(col).Where(d => !Store.IsDeleted(d)).Select(d => Store.Str(d, field)!).Order().ToList();
    }

    /// <summary>Waits for the open dialog, answers it; returns its title and message.</summary>
    static async Task<string> AlertAsync(AppRun app, string answer = "OK")
    {
        Assert.True(await app.Until(() => { lock (HeadlessHost.Dialogs) return HeadlessHost.Dialogs.Count > 0; }));
        string text;
        lock (HeadlessHost.Dialogs) text = $"{HeadlessHost.Dialogs[0].Title} | {HeadlessHost.Dialogs[0].Message}";
        await app.Do("answer " + answer);
        return text;
    }

    [Fact]
    public async Task TeamsCreateInFactoriesFilterEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMA");
        Seed(backend, "TMA", "factories", new JsonObject { ["name"] = "North", ["code"] = "F1" });
        Seed(backend, "TMA", "factories", new JsonObject { ["name"] = "South", ["code"] = "F2" });
        using var app = await OpenAsync(backend, "TMA", "ButtonTeams");
        Assert.True(await app.UntilPage<TeamsPage>());
        await app.UntilShown("Showing 0 teams");

        await app.Do("tap ButtonAddTeam");
        Assert.True(await app.UntilPage<CreateTeamPage>());
        await app.Do("type EntryCode T0", "tap ButtonCreate");
        Assert.Contains("Team name is required", await AlertAsync(app));
        foreach (var (name, factory) in new[] { ("Mechanics", 1), ("Welders", 2), ("Electricians", 2) })
        {
            if (name != "Mechanics") await app.Do("tap ButtonAddTeam");
            Assert.True(await app.UntilPage<CreateTeamPage>());
            await app.UntilShown("F2 (South)");
            await app.Do("type EntryName " + name, $"pick PickerFactory {factory}", "tap ButtonCreate");
            Assert.Contains("Team created", await AlertAsync(app));
            Assert.True(await app.UntilPage<TeamsPage>());
        }
        await app.UntilShown("Showing 3 teams");
        await app.Do("pick PickerFactoryFilter 2");
        var south = await app.UntilShown("Showing 2 teams", "Welders", "Electricians");
        Assert.DoesNotContain("Mechanics", south);

        await app.TapText("\"Welders\"");
        await app.Do("answer Edit team");
        Assert.True(await app.UntilPage<CreateTeamPage>());
        Assert.Contains("*F2 (South)", await app.UntilShown("\"Welders\"", "Delete"));
        await app.Do("type EntryName Welders B", "pick PickerFactory 1", "tap ButtonCreate");
        Assert.Contains("Team updated", await AlertAsync(app));
        Assert.True(await app.UntilPage<TeamsPage>());
        Assert.DoesNotContain("Welders B", await app.UntilShown("Showing 1 teams", "Electricians"));

        await app.TapText("\"Electricians\"");
        await app.Do("answer Edit team");
        Assert.True(await app.UntilPage<CreateTeamPage>());
        await app.UntilShown("\"Electricians\"");
        await app.Do("tap ButtonDelete");
        Assert.Contains("delete team \"Electricians\"", await AlertAsync(app, "Yes"));
        Assert.Contains("Team deleted", await AlertAsync(app));
        Assert.True(await app.UntilPage<TeamsPage>());
        await app.Do("tap ButtonClearFactoryFilter");
        await app.UntilShown("Showing 2 teams", "Welders B", "Mechanics");
        Assert.Equal(new[] { "Mechanics", "Welders B" }, Live(backend, "teams"));
    }

    [Fact]
    public async Task TeamMembersAddThroughPickerAndRemove()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMM");
        Seed(backend, "TMM", "teams", new JsonObject { ["name"] = "Night shift" });
        var day = Seed(backend, "TMM", "teams", new JsonObject { ["name"] = "Day shift" });
        foreach (var u in new[] { "anna", "bob" })
            Seed(backend, "TMM", "users", new JsonObject { ["username"] = u, ["displayName"] = u.ToUpperInvariant(), ["role"] = "User" });
        using var app = await OpenAsync(backend, "TMM", "ButtonTeams");
        Assert.True(await app.UntilPage<TeamsPage>());
        await app.UntilShown("Showing 2 teams");
        await app.TapText("\"Day shift\"");
        await app.Do("answer Team members");
        Assert.True(await app.UntilPage<TeamMembersPage>());
        await app.UntilShown("Team: Day shift", "Team has 0 members");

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
        lock (backend.Store.Gate)
            Assert.Equal(new[] { day }, backend.Store.Everything("teamMembers").Where(d => !Store.IsDeleted(d)).Select(d => Store.Str(d, "teamId")));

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
        using var app = await OpenAsync(backend, "TMI", "ButtonIssueTypes");
        Assert.True(await app.UntilPage<IssueTypesPage>());
        await app.UntilShown("Showing 0 issue types");

        await app.Do("tap ButtonAddIssueType");
        Assert.True(await app.UntilPage<CreateIssueTypePage>());
        await app.Do("type EntryName Leak", "type EntrySeverity high", "tap ButtonCreate");
        Assert.Contains("Severity must be an integer", await AlertAsync(app));
        foreach (var (name, severity) in new[] { ("Leak", 3), ("Breakdown", 5) })
        {
            if (name != "Leak") await app.Do("tap ButtonAddIssueType");
            Assert.True(await app.UntilPage<CreateIssueTypePage>());
            await app.Do("type EntryName " + name, "type EntryCode " + name[..2].ToUpperInvariant(), $"type EntrySeverity {severity}", "tap ButtonCreate");
            Assert.Contains("Issue type created", await AlertAsync(app));
            Assert.True(await app.UntilPage<IssueTypesPage>());
        }
        await app.UntilShown("Showing 2 issue types", "\"Leak\"", "\"Breakdown\"");

        await app.TapText("\"Breakdown\"");
        Assert.True(await app.UntilPage<CreateIssueTypePage>());
        await app.UntilShown("#EntrySeverity \"5\"");
        await app.Do("type EntryName Breakdown total", "type EntrySeverity 8", "tap ButtonCreate");
        Assert.Contains("Issue type updated", await AlertAsync(app));
        Assert.True(await app.UntilPage<IssueTypesPage>());
        await app.UntilShown("\"Breakdown total\"", "\"8\"");

        await app.TapText("\"Leak\"");
        Assert.True(await app.UntilPage<CreateIssueTypePage>());
        await app.Do("tap ButtonDelete");
        Assert.Contains("delete issue type \"Leak\"", await AlertAsync(app, "Yes"));
        Assert.Contains("Issue type deleted", await AlertAsync(app));
        Assert.True(await app.UntilPage<IssueTypesPage>());
        await app.UntilShown("Showing 1 issue types");
        Assert.Equal(new[] { "Breakdown total" }, Live(backend, "issueTypes"));
    }

    [Fact]
    public async Task StatusesCreateEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMS");
        using var app = await OpenAsync(backend, "TMS", "ButtonStatuses");
        Assert.True(await app.UntilPage<StatusesPage>());
        await app.UntilShown("Showing 0 statuses");

        await app.Do("tap ButtonAddStatus");
        Assert.True(await app.UntilPage<CreateStatusPage>());
        await app.Do("type EntryEntityType Ticket", "type EntryScope Emergency", "type EntryName Open", "tap ButtonCreate");
        Assert.Contains("Status code is required", await AlertAsync(app));
        foreach (var name in new[] { "Open", "Closed" })
        {
            if (name != "Open") await app.Do("tap ButtonAddStatus", "type EntryEntityType Ticket", "type EntryScope Emergency");
            Assert.True(await app.UntilPage<CreateStatusPage>());
            await app.Do("type EntryName " + name, "type EntryCode " + name.ToUpperInvariant(), "tap ButtonCreate");
            Assert.Contains("Status created", await AlertAsync(app));
            Assert.True(await app.UntilPage<StatusesPage>());
        }
        await app.UntilShown("Showing 2 statuses", "\"OPEN\"", "\"CLOSED\"");

        await app.TapText("\"Open\"");
        Assert.True(await app.UntilPage<CreateStatusPage>());
        await app.UntilShown("#EntryScope \"Emergency\"");
        await app.Do("type EntryName Opened", "tap ButtonCreate");
        Assert.Contains("Status updated", await AlertAsync(app));
        Assert.True(await app.UntilPage<StatusesPage>());
        await app.UntilShown("\"Opened\"");

        await app.TapText("\"Closed\"");
        Assert.True(await app.UntilPage<CreateStatusPage>());
        await app.Do("tap ButtonDelete");
        Assert.Contains("delete status \"Closed\"", await AlertAsync(app, "Yes"));
        Assert.Contains("Status deleted", await AlertAsync(app));
        Assert.True(await app.UntilPage<StatusesPage>());
        await app.UntilShown("Showing 1 statuses");
        Assert.Equal(new[] { "Opened" }, Live(backend, "statuses"));
    }
    [Fact]
    public async Task SupervisorOnMobileSeesDesktopOnlyNotice()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TMR");
        var sup = Seed(backend, "TMR", "users", new JsonObject { ["username"] = "sup", ["displayName"] = "Sup", ["role"] = "Supervisor" });
        lock (backend.Store.Gate) backend.Store.SetPassword(sup, "Secret123!");
        Seed(backend, "TMR", "teams", new JsonObject { ["name"] = "Hidden team" });
        using var app = await OpenAsync(backend, "TMR", "ButtonTeams", "Android", "sup");
        foreach (var (button, page) in new[] { ("ButtonTeams", "TeamsPage"), ("ButtonIssueTypes", "IssueTypesPage"), ("ButtonStatuses", "StatusesPage") })
        {
            if (button != "ButtonTeams") await app.Do("back", "tap " + button);
            Assert.True(await app.Until(() => app.Page?.GetType().Name == page));
            var shown = await app.UntilShown("#DesktopContent (hidden)", "On Android and iOS");
            Assert.DoesNotContain("#NonDesktopContent (hidden)", shown);
        }
        Assert.DoesNotContain("Hidden team", await app.Do("back", "tap ButtonTeams", "show"));
    }
}
