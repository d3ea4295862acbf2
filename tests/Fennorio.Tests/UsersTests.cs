/*
 * End-to-end tests for user administration. Each test starts its own backend, registers a company,
 * opens the users list and drives the app through scripted commands such as tap, type, pick,
 * answer and show. Each step is checked against the expected page, dialog or shown text. Outcomes
 * are also checked outside the UI, through direct login attempts against the backend and through
 * the app's local database. Helpers reach the users page, open a row by username, and read element
 * numbers out of the show output so tests can address controls that have no fixed name.
 */
using Fennorio.Pages;
using Microsoft.Maui.Controls;
using Xunit;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Tests;

public class UsersTests
{
    /// <summary>
    /// The company is registered before the nomenclature is opened. The wait for exactly one item,
    /// "boss", sets the baseline that the later item counts build on.
    /// </summary>
    static async Task<AppRun> StartAtUsersAsync(BackendRun backend, string company)
    {
        await Setup.RegisterCompanyAsync(backend.BaseUrl, company);
        var app = await Setup.OpenNomenclatureAsync(backend, company, "ButtonUsers");
        Assert.True(await app.UntilPage<UsersPage>());
        await app.UntilShown("UsersCollection items=1", "\"boss\"");
        return app;
    }

    static async Task OpenRowAsync(AppRun app, string username)
    {
        // Waiting for the name first means the item is loaded before the index lookup runs.
        await app.UntilShown("\"" + username + "\"");
        // The collection's bound items are read on the UI thread, and the username is turned into
        // a position because the pick command takes an index. A name that is not in the list
        // yields -1.
        var index = await app.Ui.Invoke(() => ((IEnumerable<Fennorio.Models.UserListItem>)app.Page!.FindByName<CollectionView>("UsersCollection")!.ItemsSource)
            .ToList().FindIndex(u => u.Username == username));
        await app.Do($"pick UsersCollection {index}");
        Assert.True(await app.UntilPage<CreateUserPage>());
    }

    /// <summary>The `show` number of the nearest line holding <paramref name="marker"/> before (or after) the line holding <paramref name="text"/>.</summary>
    static string NumberBefore(string shown, string text, string marker, bool after = false)
    {
        var lines = shown.Split('\n');
        var i = Array.FindIndex(lines, l => l.Contains(text));
        // With after false, the search runs backward from the text's line; with after true, it
        // runs forward. If the text is not found, i is -1 and both Array searches throw
        // ArgumentOutOfRangeException.
        var j = after ? Array.FindIndex(lines, i, l => l.Contains(marker)) : Array.FindLastIndex(lines, i, l => l.Contains(marker));
        // The number is the first space-separated token. For example, a line "  12
        // #AccessCheckBox" gives "12".
        return lines[j].Trim().Split(' ')[0];
    }

    [Fact]
    public async Task CreateUserSetsPasswordAndSharesLoginData()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await StartAtUsersAsync(backend, "USR1");

        await app.Do("tap ButtonAdd");
        Assert.True(await app.UntilPage<CreateUserPage>());
        // Tapping Create on the empty form checks the required-username dialog before any field is
        // filled.
        await app.Do("tap ButtonCreate");
        Assert.True(await app.UntilDialog("Username is required"));
        // Role picker index 1 is the entry that later shows as "Supervisor" in the list.
        await app.Do("answer OK", "type EntryUsername ann", "type EntryDisplayName Ann Smith", "pick PickerRole 1", "tap ButtonCreate");
        Assert.True(await app.UntilDialog("User created"));
        await app.Do("answer OK");

        Assert.True(await app.UntilPage<SetPasswordPage>());
        // A deliberately mismatched confirmation checks the mismatch dialog before the matching
        // value is typed.
        await app.Do("type EntryPassword Ann12345", "type EntryConfirm Ann54321", "tap ButtonSave");
        Assert.True(await app.UntilDialog("do not match"));
        await app.Do("answer OK", "type EntryConfirm Ann12345", "tap ButtonSave");
        Assert.True(await app.UntilDialog("Password set"));
        await app.Do("answer OK");

        Assert.True(await app.UntilPage<ShareLoginDataPage>());
        var loginData = app.Page!.FindByName<Editor>("EditorLoginData")!.Text;
        // The shared text must carry the active company id from the local database, the username
        // and the plain password.
        Assert.Contains((await App.Db.GetActiveCompanyIdAsync())!, loginData);
        Assert.Contains("ann", loginData);
        Assert.Contains("Ann12345", loginData);
        await app.Do("tap ButtonClose");
        Assert.True(await app.UntilPage<UsersPage>());
        await app.UntilShown("UsersCollection items=2", "\"Ann Smith\"", "\"Supervisor\"");
        // The password is confirmed against the backend directly, not only through the UI.
        Assert.True(await Setup.CanLoginAsync(backend, "USR1", "ann", "Ann12345"));
    }

    [Fact]
    public async Task EditSetPasswordDeleteAndRestoreUser()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await StartAtUsersAsync(backend, "USR2");
        // Bob is created through the API rather than the UI, so the list needs a refresh before it
        // can show him.
        var bob = await App.Api.CreateUserAsync(new CreateUserRequest { Username = "bob", DisplayName = "Bob", Role = "User" }, CancellationToken.None);
        await App.Api.SetUserPasswordAsync(bob.Id, "Bob12345", CancellationToken.None);
        await app.Do("tap ButtonRefresh");

        await OpenRowAsync(app, "bob");
        // On an existing user's page, ButtonCreate saves an update, and the result is the "User
        // updated" dialog.
        await app.Do("type EntryDisplayName Bob Builder", "tap ButtonCreate");
        Assert.True(await app.UntilDialog("User updated"));
        await app.Do("answer OK");
        Assert.True(await app.UntilPage<UsersPage>());
        await app.UntilShown("\"Bob Builder\"");

        await OpenRowAsync(app, "bob");
        // Logging in before the delete gives the later failed login its meaning.
        Assert.True(await Setup.CanLoginAsync(backend, "USR2", "bob", "Bob12345"));
        await app.Do("tap ButtonDelete");
        Assert.True(await app.UntilDialog("delete user \"bob\""));
        await app.Do("answer Yes");
        Assert.True(await app.UntilDialog("User deleted"));
        await app.Do("answer OK");
        Assert.True(await app.UntilPage<UsersPage>());
        Assert.DoesNotContain("\"bob\"", await app.UntilShown("UsersCollection items=1"));
        Assert.False(await Setup.CanLoginAsync(backend, "USR2", "bob", "Bob12345"));

        // the taken user name offers the restore path
        await app.Do("tap ButtonAdd");
        Assert.True(await app.UntilPage<CreateUserPage>());
        await app.Do("type EntryUsername bob", "type EntryDisplayName Bob Again", "tap ButtonCreate");
        Assert.True(await app.UntilDialog("already exists"));
        // Answering Yes goes on through the normal created-user flow, and the list returns to two
        // items with the new display name.
        await app.Do("answer Yes");
        Assert.True(await app.UntilDialog("User created"));
        await app.Do("answer OK");
        Assert.True(await app.UntilPage<SetPasswordPage>());
        // Cancelling the password step still returns to the users list.
        await app.Do("tap ButtonCancel");
        Assert.True(await app.UntilPage<UsersPage>());
        await app.UntilShown("UsersCollection items=2", "\"Bob Again\"");
    }

    [Fact]
    public async Task ModuleAccessAndTransportRoleDecideTheUsersTiles()
    {
        await using var backend = await BackendRun.StartAsync();
        // This first session is disposed before a second run logs in as bob.
        using (var app = await StartAtUsersAsync(backend, "USR3"))
        {
            var bob = await App.Api.CreateUserAsync(new CreateUserRequest { Username = "bob", DisplayName = "Bob", Role = "User" }, CancellationToken.None);
            await App.Api.SetUserPasswordAsync(bob.Id, "Bob12345", CancellationToken.None);
            await app.Do("tap ButtonRefresh");
            await OpenRowAsync(app, "bob");
            await app.Do("tap ButtonApps");
            Assert.True(await app.UntilPage<UserAppModulesPage>());
            var shown = await app.UntilShown("AppModulesCollection items=3", "\"Transport\"");
            // The checkbox has no fixed name, so its number is read from the show output above the
            // Transport label.
            var transportBox = NumberBefore(shown, "Label \"Transport\"", "#AccessCheckBox");
            await app.Do($"pick {transportBox} 1", "tap ButtonSave");
            Assert.True(await app.UntilDialog("Transport modules"));
            await app.Do("answer OK");
            // Saving Transport access adds a role picker, so the show output is read again before
            // the picker's number is taken from below the label.
            shown = await app.Do("show");
            var rolePicker = NumberBefore(shown, "Label \"Transport\"", "Picker \"Role\"", after: true);
            await app.Do($"pick {rolePicker} 1", "tap ButtonSave");
            Assert.True(await app.UntilDialog("saved"));
            await app.Do("answer OK");
        }

        using (var app = await Setup.StartLoggedInAsync(backend, "USR3", "bob", "Bob12345"))
        {
            // With only Transport granted, bob's home shows a single tile.
            var home = await app.UntilShown("ModulesCollection items=1", "\"Transport\"");
            Assert.DoesNotContain("\"Emergencies\"", home);
            // Role picker index 1 is stored locally as "dispatcher".
            Assert.Equal("dispatcher", await App.Db.GetTransportRoleForUserAsync((await App.Db.GetActiveUserIdAsync())!));
        }
    }
}
