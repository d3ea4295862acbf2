/*
 * Tests the nomenclature pages for factories, plants, lines and modules, each opened as the
 * company admin through ⋮ → Settings → Nomenclatures. Rows are made and changed through the pages'
 * forms, or written straight into the backend store by Seed as another user's change, which the
 * list shows only after a refresh. The helpers read the `show` tree: PickAsync turns a picker's
 * item text into its index, SaveAsync fills and saves a form and answers the alert, and Rows
 * reports the order in which names appear. Tests end by checking the names stored in the backend.
 */
using System.Text.Json.Nodes;
using Fennorio.Backend;
using Fennorio.Pages;
using Xunit;

namespace Fennorio.Tests;

public class MasterDataTests
{
    /// <summary>A row written straight into the backend (another user's change).</summary>
    private static string Seed(BackendRun backend, string company, string col, string name, params (string, string)[] fields)
    {
        // The code is the first two letters upper-cased, so "North" gives "NO"; a name shorter
        // than two characters makes the range throw.
        var doc = new JsonObject { ["name"] = name, ["code"] = name[..2].ToUpperInvariant() };
        // Extra fields are set afterwards, so they can overwrite name or code.
        foreach (var (k, v) in fields) doc[k] = v;
        return backend.Insert(company, col, doc);
    }

    /// <summary>Picks the picker item whose shown text starts with <paramref name="text"/>.</summary>
    private static async Task PickAsync(AppRun app, string picker, string text)
    {
        // The space after the picker name keeps PickerPlant from matching PickerPlantFilter.
        var line = (await app.Do("show")).Split('\n').First(l => l.Contains("#" + picker + " "));
        // Items are the text between the first [ and the last ], split on " | ", with the * that
        // marks the selected item removed: "[North | *South]" gives North, South.
        var items = line[(line.IndexOf('[') + 1)..line.LastIndexOf(']')].Split(" | ").Select(s => s.TrimStart('*')).ToList();
        await app.Do($"pick {picker} {items.FindIndex(i => i.StartsWith(text))}");
    }

    /// <summary>Fills the create/edit form (parent picked when given) and saves; returns the alert it answers.</summary>
    private static async Task<string> SaveAsync(AppRun app, string name, string? picker = null, string? parent = null)
    {
        // The parent is picked before the name is typed.
        if (picker != null) await PickAsync(app, picker, parent!);
        await app.Do("type EntryName " + name, "type EditorDescription about " + name, "tap ButtonCreate");
        // AlertAsync answers OK and returns "title | message".
        return await app.AlertAsync();
    }

    /// <summary>The given names that are shown, in the order shown.</summary>
    private static string Rows(string shown, params string[] names) =>
        string.Join(",", names.Where(shown.Contains).OrderBy(n => shown.IndexOf("\"" + n + "\"")));

    [Fact]
    public async Task FactoriesCreateSortRefreshEditDelete()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDF");
        using var app = await Setup.OpenNomenclatureAsync(backend, "MDF", "ButtonFactories");
        Assert.True(await app.UntilPage<FactoriesPage>());
        await app.UntilShown("Showing 0 factories");

        // Zeta is created before Alpha, so it is the list's name order, not the creation order,
        // that puts Alpha first.
        foreach (var name in new[] { "Zeta Works", "Alpha Works" })
        {
            await app.Do("tap ButtonAddFactory");
            Assert.True(await app.UntilPage<CreateFactoryPage>());
            Assert.Contains("Factory created", await SaveAsync(app, name));
            Assert.True(await app.UntilPage<FactoriesPage>());
        }
        Assert.Equal("Alpha Works,Zeta Works", Rows(await app.UntilShown("Showing 2 factories"), "Zeta Works", "Alpha Works"));
        // ButtonSortName turns the ascending list descending.
        await app.Do("tap ButtonSortName");
        Assert.Equal("Zeta Works,Alpha Works", Rows(await app.Do("show"), "Zeta Works", "Alpha Works"));

        // Mid Works is written into the store behind the app and appears only after ButtonRefresh.
        Seed(backend, "MDF", "factories", "Mid Works");
        await app.Do("tap ButtonRefresh");
        await app.UntilShown("Showing 3 factories", "Mid Works");

        // Tapping a row opens the same form in edit mode; saving then reports an update instead of
        // a creation.
        await app.TapText("Alpha Works");
        Assert.True(await app.UntilPage<CreateFactoryPage>());
        Assert.Contains("Factory updated", await SaveAsync(app, "Alpha Hall"));
        await app.UntilShown("Alpha Hall");
        await app.TapText("Zeta Works");
        // Delete asks for confirmation, answered Yes, and then reports the deletion.
        await app.Do("tap ButtonDelete");
        Assert.Contains("delete factory \"Zeta Works\"", await app.AlertAsync("Yes"));
        Assert.Contains("Factory deleted", await app.AlertAsync());
        Assert.True(await app.UntilPage<FactoriesPage>());
        await app.UntilShown("Showing 2 factories");
        // Names leaves out deleted rows and sorts alphabetically, so the renamed factory and the
        // seeded one remain.
        Assert.Equal(new[] { "Alpha Hall", "Mid Works" }, backend.Names("factories"));
    }

    /// <summary>Plants, lines and modules: each page lists items under a parent (picked in the form, filtered in the list).</summary>
    [Theory]
    [InlineData("ButtonPlants", "plants", "factories", "factoryId", "Plant", "Factory")]
    [InlineData("ButtonLines", "lines", "plants", "plantId", "Line", "Plant")]
    [InlineData("ButtonModules", "modules", "lines", "lineId", "Module", "Line")]
    public async Task CreateUnderParentFilterSortEditDelete(string section, string col, string parentCol, string parentField, string item, string parent)
    {
        await using var backend = await BackendRun.StartAsync();
        // A company per case, such as MDPlant, keeps the three cases apart.
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MD" + item);
        Seed(backend, "MD" + item, parentCol, "North");
        // South's id is kept to check the parent of every remaining row at the end.
        var south = Seed(backend, "MD" + item, parentCol, "South");
        using var app = await Setup.OpenNomenclatureAsync(backend, "MD" + item, section);
        // Doubled braces keep {0} for string.Format, giving "Showing {0} plants" for plants.
        var count = $"Showing {{0}} {col}";
        await app.UntilShown(string.Format(count, 0));

        // Alpha goes under North, and Beta and Gamma under South.
        foreach (var (name, at) in new[] { ("Alpha", "North"), ("Beta", "South"), ("Gamma", "South") })
        {
            await app.Do($"tap ButtonAdd{item}");
            await app.UntilShown("#ButtonCreate", "North");
            Assert.Contains($"{item} created", await SaveAsync(app, name, "Picker" + parent, at));
            // The list page's type name is the item name plus sPage, such as PlantsPage.
            Assert.True(await app.Until(() => app.Page?.GetType().Name == item + "sPage"));
        }
        await app.UntilShown(string.Format(count, 3));
        // Filtering by South leaves Beta and Gamma, in ascending name order.
        await PickAsync(app, $"Picker{parent}Filter", "South");
        Assert.Equal("Beta,Gamma", Rows(await app.UntilShown(string.Format(count, 2)), "Alpha", "Beta", "Gamma"));
        await app.Do("tap ButtonSortName");
        Assert.Equal("Gamma,Beta", Rows(await app.Do("show"), "Alpha", "Beta", "Gamma"));
        await app.Do($"tap ButtonClear{parent}Filter");
        await app.UntilShown(string.Format(count, 3));

        // The edit form shows Alpha's parent preselected as *North; saving renames it and moves it
        // to South.
        await app.TapText("\"Alpha\"");
        await app.UntilShown("*North");
        Assert.Contains($"{item} updated", await SaveAsync(app, "Alpha 2", "Picker" + parent, "South"));
        await app.UntilShown("Alpha 2");
        await app.TapText("\"Gamma\"");
        await app.UntilShown("#ButtonDelete \"Delete\"");
        await app.Do("tap ButtonDelete");
        Assert.Contains("\"Gamma\"", await app.AlertAsync("Yes"));
        Assert.Contains($"{item} deleted", await app.AlertAsync());
        await app.UntilShown(string.Format(count, 2));
        Assert.Equal(new[] { "Alpha 2", "Beta" }, backend.Names(col));
        // After the move, both remaining rows, Alpha 2 and Beta, point at South.
        lock (backend.Store.Gate)
            Assert.All(backend.Store.Everything(col).Where(d => !Store.IsDeleted(d)), d => Assert.Equal(south, Store.Str(d, parentField)));
    }

    [Fact]
    public async Task CreateFormsRefuseMissingNameAndMissingParent()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDR");
        using var app = await Setup.OpenNomenclatureAsync(backend, "MDR", "ButtonFactories");
        // Lines and modules also need a parent; for factories and plants only the blank name is
        // tried.
        foreach (var (button, add, parentRefused) in new[] { ("ButtonFactories", "ButtonAddFactory", false), ("ButtonPlants", "ButtonAddPlant", false),
                     ("ButtonLines", "ButtonAddLine", true), ("ButtonModules", "ButtonAddModule", true) })
        {
            // The first pass is already on the factories page, so the section button is tapped
            // only from NomenclaturesPage.
            if (app.Page is NomenclaturesPage) await app.Do("tap " + button);
            await app.UntilShown("Showing 0");
            await app.Do("tap " + add);
            await app.UntilShown("#ButtonCreate");
            // A blank name is refused in the form.
            await app.Do("type EntryName  ", "tap ButtonCreate");
            Assert.Contains("name is required", await app.AlertAsync());
            if (parentRefused)
            {
                await app.Do("type EntryName Orphan", "tap ButtonCreate");   // "no plant"/"no line" picked: the backend refuses
                // The alert carries the error text for a 400 response from the backend, and the
                // form stays open.
                Assert.StartsWith("Error | Response status code does not indicate success: 400", await app.AlertAsync());
                Assert.True(await app.Until(() => app.Page is CreateLinePage or CreateModulePage));
            }
            // Two backs leave the form and then the list.
            await app.Do("back", "back");
            Assert.True(await app.UntilPage<NomenclaturesPage>());
        }
        // Nothing was stored in any of the four collections.
        foreach (var col in new[] { "factories", "plants", "lines", "modules" }) Assert.Empty(backend.Names(col));
    }

    [Fact]
    public async Task PhoneShowsNoticeToSupervisorAndListToAdmin()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "MDS");
        // A seeded users row for Sam with username sam and role Supervisor; SetPassword under the
        // store's lock gives it the password used to log in.
        var sup = Seed(backend, "MDS", "users", "Sam", ("username", "sam"), ("role", "Supervisor"));
        lock (backend.Store.Gate) backend.Store.SetPassword(sup, "Secret123!");
        Seed(backend, "MDS", "factories", "North");
        // On Android the supervisor gets, in each section, the mobile notice with the desktop
        // content hidden; the empty entry ends the loop after modules, and the app is disposed
        // before the admin's starts.
        using (var app = await Setup.OpenNomenclatureAsync(backend, "MDS", "ButtonFactories", "Android", "sam"))
            foreach (var next in new[] { "ButtonPlants", "ButtonLines", "ButtonModules", "" })
            {
                Assert.Contains("#DesktopContent (hidden)", await app.UntilShown("#NonDesktopContent", "mobile"));
                await app.Do("back");
                Assert.True(await app.UntilPage<NomenclaturesPage>());
                if (next != "") await app.Do("tap " + next);
            }
        // On Android the admin gets the list itself, with the seeded North factory and the notice
        // hidden.
        using var admin = await Setup.OpenNomenclatureAsync(backend, "MDS", "ButtonFactories", "Android");
        await admin.UntilShown("\"North\"", "#NonDesktopContent (hidden)");
    }
}
