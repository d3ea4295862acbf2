using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Fennorio.Pages.Transport;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Xunit;
using static Fennorio.Services.ApiClient;

namespace Fennorio.Tests;

public class HomeSettingsTests
{
    [Fact]
    public async Task HomeShowsModuleTilesCountersAndOpensModules()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "HOME1");
        using var app = await Setup.StartLoggedInAsync(backend, "HOME1");
        // A new company has no transport requests, so the launcher shows its three module tiles
        // with a zero New counter.
        await app.UntilShown("ModulesCollection items=3", "\"Emergencies\"", "\"Transport\"", "\"Administration\"", "New: 0");

        // Requests are made through App.Api, the logged-in app's own API client, with statuses
        // new, new and ordered. After the refresh the counters read New: 2, Ordered: 1 and Loaded:
        // 0, one count per status.
        foreach (var status in new[] { "new", "new", "ordered" })
            await App.Api.CreateTransportRequestAsync(new CreateTransportRequest { ClientLocalId = Guid.NewGuid().ToString(), Client = "C", Material = "M", Status = status }, CancellationToken.None);
        // The counters are checked only after a refresh is started on the RefreshView.
        await app.Do("tap HomeRefreshView");
        await app.UntilShown("New: 2", "Ordered: 1", "Loaded: 0");
        // Waits for IsRefreshing to turn false, so the refresh has ended before the tiles are
        // tapped.
        Assert.True(await app.Until(() => !app.Page!.FindByName<RefreshView>("HomeRefreshView")!.IsRefreshing));

        // The Administration tile opens no page; it raises a dialog with "not ready", which is
        // answered before the next tap.
        await app.TapText("Label \"Administration\"");
        Assert.True(await app.UntilDialog("not ready"));
        await app.Do("answer OK");
        // The Transport tile navigates to the transport request list.
        await app.TapText("Label \"Transport\"");
        Assert.True(await app.UntilPage<TransportRequestsPage>());
    }

    [Fact]
    public async Task SettingsShowsAccountInfoAndNomenclaturesOnlyToSupervisorOrAdmin()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "SET1");
        // ann gets no modules and the User role; AddUserAsync makes her display name ANN, the text
        // looked for below.
        await (await Server.AsAsync(backend, "SET1")).AddUserAsync("ann", [], "User");
        // Each app gets its own data folder, and the first is disposed before the second logs in
        // as ann.
        using (var app = await Setup.StartLoggedInAsync(backend, "SET1"))
        {
            await Setup.OpenSettingsAsync(app);
            // The admin sees a button with the admin's display name, the platform name and the
            // Nomenclatures button.
            await app.UntilShown("Button \"The Boss\"", "\"WinUI\"", "Button \"Nomenclatures\"");
        }

        using (var app = await Setup.StartLoggedInAsync(backend, "SET1", "ann"))
        {
            await Setup.OpenSettingsAsync(app);
            // The assertion runs on the same tree UntilShown returned once ann's button and the
            // platform were shown.
            Assert.DoesNotContain("Nomenclatures", await app.UntilShown("Button \"ANN\"", "\"WinUI\""));
        }
    }

    [Fact]
    public async Task LanguageChangeRebuildsShellInChosenLanguage()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "LANG1");
        using var app = await Setup.StartLoggedInAsync(backend, "LANG1");
        try
        {
            await Setup.OpenSettingsAsync(app);
            // Index 2 of the language picker is stored as "de"; choosing it rebuilds the shell,
            // which lands back on the home page.
            await app.Do("pick pickerLanguage 2");
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            Assert.Equal("de", Preferences.Default.Get("app_language", ""));
            // The German caption shows that the page was rebuilt in the new culture.
            await app.UntilShown("Firma");

            // The menu and settings captions are now German, so they are passed in to match the
            // dialog and its button.
            await Setup.OpenSettingsAsync(app, "Menü", "Einstellungen");
            // Index 0 switches to the language whose caption is Фирма.
            await app.Do("pick pickerLanguage 0");
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            await app.UntilShown("Фирма");
        }
        finally
        {
            // Preferences and the app culture belong to the process, so English is restored even
            // when an assertion fails; later tests look for English captions.
            Preferences.Default.Set("app_language", "en");
            App.ApplyCulture("en");
        }
    }

    [Fact]
    public async Task AccountErasureConfirmedByEmailedCodeAfterWrongCodes()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "ERA1");
        await (await Server.AsAsync(backend, "ERA1")).AddUserAsync("eve", [], "User", "eve@era.test");
        using var app = await Setup.StartLoggedInAsync(backend, "ERA1", "eve");
        await Setup.OpenSettingsAsync(app);

        // EVE is the display-name button that opens the account section.
        await app.Do("tap EVE", "tap buttonRequestAccountDeletion");
        Assert.True(await app.UntilDialog("account deletion"));
        await app.Do("answer Continue");
        Assert.True(await app.UntilDialog("code"));
        // "answer 12" fills the code prompt with a short code, which is refused as invalid.
        await app.Do("answer OK", "answer 12");
        Assert.True(await app.UntilDialog("Invalid verification code"));
        // A wrong six-digit code ends with a dialog containing "cancelled"; once that is
        // dismissed, the next prompt takes the real code.
        await app.Do("answer OK", "answer 000000");
        Assert.True(await app.UntilDialog("cancelled"));
        await app.Do("answer OK", "answer " + backend.Store.SentCodes["eve@era.test"]);
        // With no dialog left, the erasure has finished without a further message.
        Assert.True(await app.Until(() => HeadlessHost.Dialogs.Count == 0));

        // The backend no longer accepts eve's credentials.
        Assert.False(await Setup.CanLoginAsync(backend, "ERA1", "eve", "Secret123!"));
    }

    [Fact]
    public async Task AccountErasureByPasswordLocksAfterFiveWrongPasswords()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "ERA2");
        // pat has no email address, so confirmation asks for the password instead of a code.
        await (await Server.AsAsync(backend, "ERA2")).AddUserAsync("pat", [], "User");
        using var app = await Setup.StartLoggedInAsync(backend, "ERA2", "pat");
        await Setup.OpenSettingsAsync(app);

        await app.Do("tap PAT", "tap buttonRequestAccountDeletion");
        Assert.True(await app.UntilDialog("account deletion"));
        await app.Do("answer Continue");
        Assert.True(await app.UntilDialog("password"));
        // Confirming with an empty password field raises another dialog about the password.
        await app.Do("answer OK", "tap buttonConfirmAccountDeletionPassword");
        Assert.True(await app.UntilDialog("password"));
        await app.Do("answer OK");
        // Five wrong passwords: the first four give Invalid password and the fifth gives Too many,
        // after which the password panel is hidden.
        for (var i = 1; i <= 5; i++)
        {
            await app.Do("type entryAccountDeletionPassword wrong" + i, "tap buttonConfirmAccountDeletionPassword");
            Assert.True(await app.UntilDialog(i < 5 ? "Invalid password" : "Too many"));
            await app.Do("answer OK");
        }
        Assert.False(app.Page!.FindByName<VisualElement>("accountDeletionPasswordPanel")!.IsVisible);

        // locked for an hour: even the right password is not sent
        await app.Do("tap buttonRequestAccountDeletion", "answer Continue", "answer OK",
            "type entryAccountDeletionPassword Secret123!", "tap buttonConfirmAccountDeletionPassword");
        Assert.True(await app.UntilDialog("Too many"));
        await app.Do("answer OK");
        // The right password was never sent, so pat can still log in.
        Assert.True(await Setup.CanLoginAsync(backend, "ERA2", "pat", "Secret123!"));
    }

    [Fact]
    public async Task AdminDeletesLocalDataAndSwitchesEnvironmentOthersAreDenied()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "LOC1");
        // sue is a Supervisor, not an admin.
        await (await Server.AsAsync(backend, "LOC1")).AddUserAsync("sue", [], "Supervisor");
        using (var app = await Setup.StartLoggedInAsync(backend, "LOC1", "sue"))
        {
            await Setup.OpenSettingsAsync(app);
            await app.Do("tap buttonDeleteLocalData 2");
            // The supervisor is refused with a dialog that mentions administrators.
            Assert.True(await app.UntilDialog("administrators"));
            await app.Do("answer OK");
        }

        using (var app = await Setup.StartLoggedInAsync(backend, "LOC1"))
        {
            await Setup.OpenSettingsAsync(app);
            await app.Do("tap buttonDeleteLocalData 2");
            // For the admin, the local data dialog offers deleting local data or switching to
            // production; a second dialog confirms the deletion.
            Assert.True(await app.UntilDialog("Локални данни"));
            await app.Do("answer Delete local data");
            Assert.True(await app.UntilDialog("Delete"));
            await app.Do("answer Delete");
            Assert.True(await app.UntilPage<LoginPage>());
            // Deleting local data returns to login and leaves the app's database without users.
            Assert.False(await App.Db.HasAnyUsersAsync());

            // The account still exists in the backend, so logging in again works.
            await Setup.LoginAsync(app, "LOC1");
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            await Setup.OpenSettingsAsync(app);
            await app.Do("tap buttonDeleteLocalData 2");
            Assert.True(await app.UntilDialog("Локални данни"));
            // The same dialog switches to production after a confirmation.
            await app.Do("answer Премини към Production");
            await app.Do("answer Продължи");
            Assert.True(await app.UntilDialog("production"));
            await app.Do("answer OK");
            Assert.True(await app.UntilPage<LoginPage>());
            var environment = File.ReadAllText(Path.Combine(app.DataDir, "Fennorio", "environment.json"));
            // The app rewrote the file: its spacing differs from the compact text NewDataDir
            // wrote, and apiBaseUrl is still present.
            Assert.Contains("\"environment\": \"production\"", environment);
            Assert.Contains("\"apiBaseUrl\"", environment);
        }
    }

    [Fact]
    public async Task UpdateCheckOffersAndDownloadsNewerVersion()
    {
        await using var backend = await BackendRun.StartAsync("--UpdateVersion", "9.9.9");
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "UPD1");
        using var app = await Setup.StartLoggedInAsync(backend, "UPD1");
        await Setup.OpenSettingsAsync(app);

        await app.TapText("Check for update");
        Assert.True(await app.UntilDialog("download it now"));
        await app.Do("answer Download");
        Assert.True(await app.UntilDialog(".zip"));
        // The message is read before it is answered because it holds the path of the downloaded
        // file.
        var message = HeadlessHost.Dialogs[0].Message!;
        await app.Do("answer OK");
        // The path is the message line that ends in .zip; FileInfo.Length throws for a missing
        // file, so the check also needs the file to exist.
        var path = message.Split('\n').First(l => l.EndsWith(".zip")).Trim();
        Assert.True(new FileInfo(path).Length > 0);
    }
}
