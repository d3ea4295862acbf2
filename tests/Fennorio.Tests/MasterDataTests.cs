using System.Text.Json.Nodes;
using Fennorio.Backend;
using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class MasterDataTests
{
    /// <summary>Logs in as the company's Admin and opens ⋮ → Settings → Nomenclatures → the section's button.</summary>
    private static async Task<AppRun> OpenSectionAsync(BackendRun backend, string company, string button, string platform = "WinUI")
    {
        var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl), platform);
        await Setup.LoginAsync(app, company);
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

    /// <summary>A row written straight into the backend (another user's change).</summary>
    private static string Seed(BackendRun backend, string company, string col, string name, params (string, string)[] fields)
    {
        lock (backend.Store.Gate)
        {
            var companyId = Store.Str(backend.Store.Everything("companies").First(c => Store.Str(c, "code") == company), "id")!;
            var doc = new JsonObject { ["name"] = name, ["code"] = name[..2].ToUpperInvariant() };
            foreach (var (k, v) in fields) doc[k] = v;
            return Store.Str(backend.Store.Insert(col, companyId, doc), "id")!;
        }
    }

    private static List<string> Names(BackendRun backend, string col)
    {
        lock (backend.Store.Gate)
            return backend.Store.Everything(col).Where(d => !Store.IsDeleted(d)).Select(d => Store.Str(d, "name")!).Order().ToList();
    }

    /// <summary>Waits for the open alert, answers it; returns its title and message.</summary>
    private static async Task<string> AlertAsync(AppRun app, string answer = "OK")
    {
        Assert.True(await app.Until(() => { lock (HeadlessHost.Dialogs) return HeadlessHost.Dialogs.Count > 0; }));
        string text;
        lock (HeadlessHost.Dialogs) text = $"{HeadlessHost.Dialogs[0].Title} | {HeadlessHost.Dialogs[0].Message}";
        await app.Do("answer " + answer);
        return text;
    }

    /// <summary>Picks the picker item whose shown text starts with <paramref name="text"/>.</summary>
    private static async Task PickAsync(AppRun app, string picker, string text)
    {
        var line = (await app.Do("show")).Split('\n').First(l => l.Contains("#" + picker + " "));
        var items = line[(line.IndexOf('[') + 1)..line.LastIndexOf(']')].Split(" | ").Select(s => s.TrimStart('*')).ToList();
        await app.Do($"pick {picker} {items.FindIndex(i => i.StartsWith(text))}");
    }

    /// <summary>Fills the create/edit form (parent picked when given) and saves; returns the alert it answers.</summary>
    private static async Task<string> SaveAsync(AppRun app, string name, string? picker = null, string? parent = null)
    {
        if (picker != null) await PickAsync(app, picker, parent!);
        await app.Do("type EntryName " + name, "type EditorDescription about " + name, "tap ButtonCreate");
        return await AlertAsync(app);
    }

    /// <summary>The list's rows as shown, in order (first label of each row).</summary>
    private static string Rows(string shown, params string[] names) =>
        string.Join(",", names.Where(shown.Contains).OrderBy(n => shown.IndexOf("\"" + n + "\"")));

    [Fact]
    public async Task FactoriesCreateSortRefreshEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDF");
        using var app = await OpenSectionAsync(backend, "MDF", "ButtonFactories");
        Assert.True(await app.UntilPage<FactoriesPage>());
        await app.UntilShown("Showing 0 factories");

        foreach (var name in new[] { "Zeta Works", "Alpha Works" })
        {
            await app.Do("tap ButtonAddFactory");
            Assert.True(await app.UntilPage<CreateFactoryPage>());
            Assert.Contains("Factory created", await SaveAsync(app, name));
            Assert.True(await app.UntilPage<FactoriesPage>());
        }
        Assert.Equal("Alpha Works,Zeta Works", Rows(await app.UntilShown("Showing 2 factories"), "Zeta Works", "Alpha Works"));
        await app.Do("tap ButtonSortName");
        Assert.Equal("Zeta Works,Alpha Works", Rows(await app.Do("show"), "Zeta Works", "Alpha Works"));

        Seed(backend, "MDF", "factories", "Mid Works");
        await app.Do("tap ButtonRefresh");
        await app.UntilShown("Showing 3 factories", "Mid Works");

        await app.TapText("Alpha Works");
        Assert.True(await app.UntilPage<CreateFactoryPage>());
        Assert.Contains("Factory updated", await SaveAsync(app, "Alpha Hall"));
        await app.UntilShown("Alpha Hall");
        await app.TapText("Zeta Works");
        await app.Do("tap ButtonDelete");
        Assert.Contains("delete factory \"Zeta Works\"", await AlertAsync(app, "Yes"));
        Assert.Contains("Factory deleted", await AlertAsync(app));
        Assert.True(await app.UntilPage<FactoriesPage>());
        await app.UntilShown("Showing 2 factories");
        Assert.Equal(new[] { "Alpha Hall", "Mid Works" }, Names(backend, "factories"));
    }

    [Fact]
    public async Task PlantsCreateInFactoriesFilterEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDP");
        Seed(backend, "MDP", "factories", "North");
        var south = Seed(backend, "MDP", "factories", "South");
        using var app = await OpenSectionAsync(backend, "MDP", "ButtonPlants");
        Assert.True(await app.UntilPage<PlantsPage>());
        await app.UntilShown("Showing 0 plants");

        foreach (var (name, factory) in new[] { ("Press Hall", "North"), ("Paint Shop", "South"), ("Weld Bay", "South") })
        {
            await app.Do("tap ButtonAddPlant");
            Assert.True(await app.UntilPage<CreatePlantPage>());
            await app.UntilShown("North");
            Assert.Contains("created", await SaveAsync(app, name, "PickerFactory", factory));
            Assert.True(await app.UntilPage<PlantsPage>());
        }
        await app.UntilShown("Showing 3 plants");
        await PickAsync(app, "PickerFactoryFilter", "South");
        var shown = await app.UntilShown("Showing 2 plants");
        Assert.Equal("Paint Shop,Weld Bay", Rows(shown, "Weld Bay", "Paint Shop", "Press Hall"));
        await app.Do("tap ButtonSortName");
        Assert.Equal("Weld Bay,Paint Shop", Rows(await app.Do("show"), "Weld Bay", "Paint Shop", "Press Hall"));
        await app.Do("tap ButtonClearFactoryFilter");
        await app.UntilShown("Showing 3 plants");

        await app.TapText("Press Hall");
        Assert.True(await app.UntilPage<CreatePlantPage>());
        await app.UntilShown("*North");
        Assert.Contains("updated", await SaveAsync(app, "Press Hall 2", "PickerFactory", "South"));
        await app.UntilShown("Press Hall 2");
        await app.TapText("Paint Shop");
        await app.Do("tap ButtonDelete");
        await AlertAsync(app, "Yes");
        Assert.Contains("deleted", await AlertAsync(app));
        await app.UntilShown("Showing 2 plants");
        lock (backend.Store.Gate)
            Assert.All(backend.Store.Everything("plants").Where(d => !Store.IsDeleted(d)), d => Assert.Equal(south, Store.Str(d, "factoryId")));
        Assert.Equal(new[] { "Press Hall 2", "Weld Bay" }, Names(backend, "plants"));
    }

    [Fact]
    public async Task LinesCreateInPlantsFilterEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDL");
        var factory = Seed(backend, "MDL", "factories", "North");
        Seed(backend, "MDL", "plants", "Press Hall", ("factoryId", factory));
        var paint = Seed(backend, "MDL", "plants", "Paint Shop", ("factoryId", factory));
        using var app = await OpenSectionAsync(backend, "MDL", "ButtonLines");
        Assert.True(await app.UntilPage<LinesPage>());
        await app.UntilShown("Showing 0 lines");

        foreach (var (name, plant) in new[] { ("Line 1", "Press Hall"), ("Line 2", "Paint Shop"), ("Line 3", "Paint Shop") })
        {
            await app.Do("tap ButtonAddLine");
            Assert.True(await app.UntilPage<CreateLinePage>());
            await app.UntilShown("Press Hall");
            Assert.Contains("created", await SaveAsync(app, name, "PickerPlant", plant));
            Assert.True(await app.UntilPage<LinesPage>());
        }
        await app.UntilShown("Showing 3 lines");
        await PickAsync(app, "PickerPlantFilter", "Paint Shop");
        Assert.Equal("Line 2,Line 3", Rows(await app.UntilShown("Showing 2 lines"), "Line 1", "Line 2", "Line 3"));
        await app.Do("tap ButtonClearPlantFilter");
        await app.UntilShown("Showing 3 lines");

        await app.TapText("Line 1");
        Assert.True(await app.UntilPage<CreateLinePage>());
        await app.UntilShown("*Press Hall");
        Assert.Contains("updated", await SaveAsync(app, "Line 1b", "PickerPlant", "Paint Shop"));
        await app.UntilShown("Line 1b");
        await app.TapText("Line 3");
        await app.Do("tap ButtonDelete");
        await AlertAsync(app, "Yes");
        Assert.Contains("deleted", await AlertAsync(app));
        await app.UntilShown("Showing 2 lines");
        lock (backend.Store.Gate)
            Assert.All(backend.Store.Everything("lines").Where(d => !Store.IsDeleted(d)), d => Assert.Equal(paint, Store.Str(d, "plantId")));
        Assert.Equal(new[] { "Line 1b", "Line 2" }, Names(backend, "lines"));
    }

    [Fact]
    public async Task ModulesCreateInLinesFilterEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDM");
        var plant = Seed(backend, "MDM", "plants", "Press Hall");
        Seed(backend, "MDM", "lines", "Line 1", ("plantId", plant));
        var line2 = Seed(backend, "MDM", "lines", "Line 2", ("plantId", plant));
        using var app = await OpenSectionAsync(backend, "MDM", "ButtonModules");
        Assert.True(await app.UntilPage<ModulesPage>());
        await app.UntilShown("Showing 0 modules");

        foreach (var (name, line) in new[] { ("Robot A", "Line 1"), ("Robot B", "Line 2"), ("Robot C", "Line 2") })
        {
            await app.Do("tap ButtonAddModule");
            Assert.True(await app.UntilPage<CreateModulePage>());
            await app.UntilShown("Line 1");
            Assert.Contains("created", await SaveAsync(app, name, "PickerLine", line));
            Assert.True(await app.UntilPage<ModulesPage>());
        }
        await app.UntilShown("Showing 3 modules");
        await PickAsync(app, "PickerLineFilter", "Line 2");
        Assert.Equal("Robot B,Robot C", Rows(await app.UntilShown("Showing 2 modules"), "Robot A", "Robot B", "Robot C"));
        await app.Do("tap ButtonClearLineFilter");
        await app.UntilShown("Showing 3 modules");

        await app.TapText("Robot A");
        Assert.True(await app.UntilPage<CreateModulePage>());
        await app.UntilShown("*Line 1");
        Assert.Contains("updated", await SaveAsync(app, "Robot A2", "PickerLine", "Line 2"));
        await app.UntilShown("Robot A2");
        await app.TapText("Robot C");
        await app.Do("tap ButtonDelete");
        await AlertAsync(app, "Yes");
        Assert.Contains("deleted", await AlertAsync(app));
        await app.UntilShown("Showing 2 modules");
        lock (backend.Store.Gate)
            Assert.All(backend.Store.Everything("modules").Where(d => !Store.IsDeleted(d)), d => Assert.Equal(line2, Store.Str(d, "lineId")));
        Assert.Equal(new[] { "Robot A2", "Robot B" }, Names(backend, "modules"));
    }

    [Fact]
    public async Task CreateFormsRefuseMissingNameAndMissingParent()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDR");
        using var app = await OpenSectionAsync(backend, "MDR", "ButtonFactories");
        foreach (var (button, add, parentRefused) in new[] { ("ButtonFactories", "ButtonAddFactory", false), ("ButtonPlants", "ButtonAddPlant", false),
                     ("ButtonLines", "ButtonAddLine", true), ("ButtonModules", "ButtonAddModule", true) })
        {
            if (app.Page is NomenclaturesPage) await app.Do("tap " + button);
            await app.UntilShown("Showing 0");
            await app.Do("tap " + add);
            await app.UntilShown("#ButtonCreate");
            await app.Do("type EntryName  ", "tap ButtonCreate");
            Assert.Contains("name is required", await AlertAsync(app));
            if (parentRefused)
            {
                await app.Do("type EntryName Orphan", "tap ButtonCreate");   // "no plant"/"no line" picked: the backend refuses
                Assert.StartsWith("Error | Response status code does not indicate success: 400", await AlertAsync(app));
                Assert.True(await app.Until(() => app.Page is CreateLinePage or CreateModulePage));
            }
            await app.Do("back", "back");
            Assert.True(await app.UntilPage<NomenclaturesPage>());
        }
        foreach (var col in new[] { "factories", "plants", "lines", "modules" }) Assert.Empty(Names(backend, col));
    }

    [Fact]
    public async Task PhoneShowsNoticeToSupervisorAndListToAdmin()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDS");
        var sup = Seed(backend, "MDS", "users", "Sam", ("username", "sam"), ("role", "Supervisor"));
        lock (backend.Store.Gate) backend.Store.SetPassword(sup, "Secret123!");
        Seed(backend, "MDS", "factories", "North");
        var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl), "Android");
        using (app)
        {
            await Setup.LoginAsync(app, "MDS", "sam");
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            await app.Do("tap ⋮");
            Assert.True(await app.UntilDialog("Menu"));
            await app.Do("answer Settings");
            Assert.True(await app.UntilPage<SettingsPage>());
            await app.TapText("\"Nomenclatures\"");
            Assert.Contains("Mobile nomenclature editing", await AlertAsync(app, "Cancel"));
            Assert.IsType<SettingsPage>(app.Page);
            await app.TapText("\"Nomenclatures\"");
            await AlertAsync(app, "Continue");
            Assert.True(await app.UntilPage<NomenclaturesPage>());
            foreach (var button in new[] { "ButtonFactories", "ButtonPlants", "ButtonLines", "ButtonModules" })
            {
                await app.Do("tap " + button);
                Assert.Contains("#DesktopContent (hidden)", await app.UntilShown("#NonDesktopContent", "mobile"));
                await app.Do("back");
                Assert.True(await app.UntilPage<NomenclaturesPage>());
            }
        }
        using var admin = await OpenSectionAsync(backend, "MDS", "ButtonFactories", "Android");
        await admin.UntilShown("\"North\"", "#NonDesktopContent (hidden)");
    }
}
