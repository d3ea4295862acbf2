using Fennorio.Pages;
using Fennorio.Pages.HomePages;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class SessionTests
{
    [Fact]
    public async Task StartsOnLoginPageWithoutSession()
    {
        using var app = await AppRun.StartAsync(AppRun.NewDataDir("http://127.0.0.1:9/"));
        Assert.True(await app.UntilPage<LoginPage>());
        Assert.Contains("LoginPage", await app.Do("show"));
    }

    [Fact]
    public async Task RegisterCompanyWithEmailedCodeLandsInApp()
    {
        await using var backend = await BackendRun.StartAsync();
        using var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl));
        Assert.True(await app.UntilPage<LoginPage>());
        await app.TapText("no company created");
        Assert.True(await app.UntilPage<CreateCompanyPage>());
        await app.Do("type EntryCompanyCode ACME", "type EntryCompanyName Acme Ltd", "type EntryAdminUsername boss",
            "type EntryAdminDisplayName Boss", "type EntryAdminEmail boss@acme.test", "type EntryAdminPassword Secret123!",
            "tap CheckEmergencies", "tap CheckTransport", "tap BtnRegister");
        Assert.True(await app.UntilDialog("boss@acme.test"));
        await app.Do("answer OK");

        await app.Do("type EntryVerificationCode 000000", "tap BtnConfirmCode");
        Assert.True(await app.UntilDialog("wrong"));
        await app.Do("answer OK");
        await app.Do($"type EntryVerificationCode {backend.Store.SentCodes["boss@acme.test"]}", "tap BtnConfirmCode");

        Assert.True(await app.UntilPage<HomeLauncherPage>());
        var home = await app.UntilShown("ModulesCollection", "Emergencies", "Transport");
        Assert.DoesNotContain("Administration", home);
    }
}
