// Stand-in for Microsoft.Maui.Hosting.MauiApp/MauiAppBuilder: remembers how to make the App; the headless host runs it.
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting;

public sealed class MauiApp
{
    internal Func<Application> CreateApplication { get; }

    internal MauiApp(Func<Application> create) => CreateApplication = create;

    public static MauiAppBuilder CreateBuilder() => new();
}

public sealed class MauiAppBuilder
{
    Func<Application>? _create;

    public MauiAppBuilder UseMauiApp<TApp>() where TApp : Application, new()
    {
        Microsoft.Maui.ApplicationModel.AppInfo.AppAssembly = typeof(TApp).Assembly;
        // TApp is made with new() rather than resolved from MAUI's service container.
        _create = () => new TApp();
        return this;
    }

    public MauiApp Build() => new(_create ?? throw new InvalidOperationException("UseMauiApp<TApp>() was not called"));
}
