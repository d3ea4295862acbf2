using System.Text.Json.Nodes;
using Fennorio.Backend;
using Fennorio.Pages;
using Fennorio.Pages.EmTicketPages;
using Fennorio.Pages.HomePages;
using Microsoft.Maui.Controls;
using Xunit;

namespace Fennorio.Tests;

public class TicketTests
{
    /// <summary>A small PNG on disk: what the user types when the host's photo picker asks for a file.</summary>
    internal static string PhotoFile()
    {
        var path = Path.Combine(Path.GetTempPath(), "fennorio-tests", Guid.NewGuid().ToString("N") + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bmp = new SkiaSharp.SKBitmap(64, 48);
        bmp.Erase(SkiaSharp.SKColors.CornflowerBlue);
        using var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    internal static string CompanyId(BackendRun backend, string code)
    {
        lock (backend.Store.Gate)
            return Store.Str(backend.Store.Everything("companies").First(c => Store.Str(c, "code") == code), "id")!;
    }

    internal static List<JsonObject> Docs(BackendRun backend, string col)
    {
        lock (backend.Store.Gate) return backend.Store.Everything(col).Where(d => !Store.IsDeleted(d)).Select(d => (JsonObject)d.DeepClone()).ToList();
    }

    /// <summary>Logs in and opens the emergencies tile (past its warning) to the ticket list.</summary>
    private static async Task<AppRun> OpenTicketsAsync(BackendRun backend, string company)
    {
        var app = await AppRun.StartAsync(AppRun.NewDataDir(backend.BaseUrl));
        await Setup.LoginAsync(app, company);
        Assert.True(await app.UntilPage<HomeLauncherPage>());
        await app.UntilShown("\"Emergencies\"");
        await app.TapText("Label \"Emergencies\"");
        Assert.True(await app.Until(() => { lock (HeadlessHost.Dialogs) return HeadlessHost.Dialogs.Count > 0; }));
        await app.Do("answer " + HeadlessHost.Dialogs[0].Buttons.First());
        Assert.True(await app.UntilPage<EmTicketPage>());
        return app;
    }

    [Fact]
    public async Task SubmitTicketThroughTheLocationWizardWithPhotoReachesTheBackend()
    {
        await using var backend = await BackendRun.StartAsync();
        await Setup.RegisterCompanyAsync(backend.BaseUrl, "TCK1");
        var company = CompanyId(backend, "TCK1");
        lock (backend.Store.Gate)
        {
            var factory = Store.Str(backend.Store.Insert("factories", company, new JsonObject { ["name"] = "North", ["code"] = "N" }), "id");
            backend.Store.Insert("factories", company, new JsonObject { ["name"] = "South", ["code"] = "S" });
            var plant = Store.Str(backend.Store.Insert("plants", company, new JsonObject { ["name"] = "Press", ["factoryId"] = factory }), "id");
            var line = Store.Str(backend.Store.Insert("lines", company, new JsonObject { ["name"] = "L1", ["plantId"] = plant }), "id");
            backend.Store.Insert("modules", company, new JsonObject { ["name"] = "Robot", ["lineId"] = line });
        }
        using var app = await OpenTicketsAsync(backend, "TCK1");
        await app.TapText("\"Подай Авария\"");
        Assert.True(await app.UntilPage<SubmitTicketPage>());

        foreach (var choice in new[] { "North", "Press", "L1", "Robot" })
        {
            await app.UntilShown("Button \"" + choice);
            await app.TapText("Button \"" + choice);
        }
        await app.UntilShown("#AfterModuleCard", "Robot");
        await app.Do("tap BtnPhoto");
        Assert.True(await app.UntilDialog("Pick photos"));
        await app.Do("answer " + PhotoFile());
        Assert.True(await app.UntilDialog("Избрана е снимка"));
        await app.Do("answer OK", "type DescriptionEditor Oil leak", "tap BtnSubmit");
        Assert.True(await app.UntilDialog("записан локално"));
        await app.Do("answer OK");

        Assert.True(await app.UntilPage<EmTicketPage>());
        await app.UntilShown("TicketsCollection items=1", "\"АВАРИЯ\"");
        Assert.True(await app.Until(() => Docs(backend, "tickets").Count == 1 && Docs(backend, "attachments").Count == 1));
        var ticket = Docs(backend, "tickets")[0];
        Assert.Equal("Oil leak", Store.Str(ticket, "description"));
        Assert.Equal(Store.Str(ticket, "id"), Store.Str(Docs(backend, "attachments")[0], "ticketId"));
    }
}
