/*
 * Covers the sign-in life cycle through the headless app and a started backend: registration
 * confirmed by an emailed code, login after a wrong password, logout, and start-up with a stored
 * session. The backend's Store exposes the codes it sent and lets a test shorten access-token
 * lifetime. App.Db reads the session the app persisted. The last test reuses one data folder
 * across several app runs, so each run starts from the session the previous one left.
 */
using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Xunit;

namespace Fennorio.Tests;

public class SessionTests
{
    [Fact]
    public async Task RegisterCompanyWithEmailedCodeLandsInApp()
    {
        await using var backend = await BackendRun.StartAsync();
        // A fresh data folder pointing at the backend holds no session, so the app opens on
        // LoginPage.
        using var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl));
        Assert.True(await app.UntilPage<LoginPage>());
        await app.TapText("no company created");
        Assert.True(await app.UntilPage<CreateCompanyPage>());
        await app.Do("type EntryCompanyCode ACME", "type EntryCompanyName Acme Ltd", "type EntryAdminUsername boss",
            "type EntryAdminDisplayName Boss", "type EntryAdminEmail boss@acme.test", "type EntryAdminPassword Secret123!",
            "tap CheckEmergencies", "tap CheckTransport", "tap BtnRegister");
        // Registration answers with a dialog naming the admin email the code went to.
        Assert.True(await app.UntilDialog("boss@acme.test"));
        await app.Do("answer OK");

        // A code other than the one sent is refused with a dialog containing wrong. The real code
        // is then read from the backend's sent-code store.
        await app.Do("type EntryVerificationCode 000000", "tap BtnConfirmCode");
        Assert.True(await app.UntilDialog("wrong"));
        await app.Do("answer OK");
        await app.Do($"type EntryVerificationCode {backend.Store.SentCodes["boss@acme.test"]}", "tap BtnConfirmCode");

        Assert.True(await app.UntilPage<HomeLauncherPage>());
        var home = await app.UntilShown("ModulesCollection", "Emergencies", "Transport");
        // The new company's home lists the checked modules but no Administration tile.
        Assert.DoesNotContain("Administration", home);
    }

    [Fact]
    public async Task LoginRefusesWrongPasswordThenOpensHome()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "BETA");
        using var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl));
        Assert.True(await app.UntilPage<LoginPage>());

        await Setup.LoginAsync(app, "BETA", password: "wrong");
        // Any dialog counts as the refusal, and the app must still be on LoginPage afterwards.
        Assert.True(await app.Until(() => HeadlessHost.Dialogs.Count > 0));
        Assert.IsType<LoginPage>(app.Page);
        await app.Do("answer OK", "type EntryPassword Secret123!");
        await app.TapText("\"Login\"");

        Assert.True(await app.UntilPage<HomeLauncherPage>());
        await app.UntilShown("ModulesCollection", "Emergencies", "Transport", "Administration");
    }

    [Fact]
    public async Task LogoutRevokesBackendSessionAndShowsLogin()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "GAMMA");
        using var app = await Setup.StartLoggedInAsync(backend, "GAMMA");
        // Read before logout, so the test can later prove the server no longer accepts this token.
        var refreshToken = await App.Db.GetActiveRefreshTokenAsync();

        await app.Do("tap ⋮");
        Assert.True(await app.UntilDialog("Menu"));
        await app.Do("answer Log out");

        Assert.True(await app.UntilPage<LoginPage>());
        Assert.False(await App.Db.HasActiveSessionAsync());
        using var http = new HttpClient { BaseAddress = new Uri(backend.BaseUrl) };
        // Refreshing with the old token now gets 401, so logout revoked the session on the backend
        // and not only locally.
        var refresh = await http.PostAsync("api/auth/refresh", new StringContent(
            $"{{\"companyId\":\"GAMMA\",\"refreshToken\":\"{refreshToken}\"}}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refresh.StatusCode);
    }

    [Fact]
    public async Task StoredSessionRefreshesStartsOfflineAndFallsBackToLoginWhenRefused()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "DELTA");
        var dataDir = AppRun.NewDataDir(backend.BaseUrl);
        string? firstToken;
        // Access tokens issued from here live two seconds, and each 2.5-second wait below makes
        // sure the stored one has expired by the next start.
        backend.Store.AccessTokenLifetime = TimeSpan.FromSeconds(2);
        using (var app = await AppRun.StartAsync(dataDir))
        {
            await Setup.LoginAsync(app, "DELTA");
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            firstToken = await App.Db.GetActiveRefreshTokenAsync();
        }
        await Task.Delay(2500);

        // expired access token: refreshed (rotated) at start, straight into the app
        using (var app = await AppRun.StartAsync(dataDir))
        {
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            // The refresh at start-up rotates the refresh token, so the stored value must differ
            // from the first run's.
            Assert.True(await app.Until(() => App.Db.GetActiveRefreshTokenAsync().Result != firstToken));
        }

        // backend down: offline start in the app, red status dot
        var offlineDir = AppRun.NewDataDir("http://127.0.0.1:9/");
        File.Copy(Path.Combine(dataDir, "Fennorio", "maintenance.db"), Path.Combine(offlineDir, "Fennorio", "maintenance.db"));
        using (var app = await AppRun.StartAsync(offlineDir))
        {
            Assert.True(await app.UntilPage<HomeLauncherPage>());
            Assert.True(await app.Until(() => Shell.Current.FindByName<BoxView>("BackendStatusDot").Color == Colors.Red));
        }

        // refresh refused (session revoked on the server): local logout and LoginPage
        await Task.Delay(2500);
        using (var http = new HttpClient { BaseAddress = new Uri(backend.BaseUrl) })
        {
            using var app0 = await AppRun.StartAsync(dataDir);
            Assert.True(await app0.UntilPage<HomeLauncherPage>());
            // This is the token after this run's rotation. Logging it out on the server revokes
            // the session the next start will try to refresh.
            var token = await App.Db.GetActiveRefreshTokenAsync();
            app0.Dispose();
            await http.PostAsync("api/auth/logout", new StringContent(
                $"{{\"companyId\":\"DELTA\",\"refreshToken\":\"{token}\"}}", System.Text.Encoding.UTF8, "application/json"));
        }
        // Lets the access token expire, so the next start must refresh; the refusal clears the
        // local session.
        await Task.Delay(2500);
        using (var app = await AppRun.StartAsync(dataDir))
        {
            Assert.True(await app.UntilPage<LoginPage>());
            Assert.False(await App.Db.HasActiveSessionAsync());
        }
    }
}
