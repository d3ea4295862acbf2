// Stand-in for Microsoft.Maui.Hosting.MauiApp/MauiAppBuilder: remembers how to make the App; the headless host runs it.
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting;

public sealed class MauiApp
{
    internal Func<Application> CreateApplication { get; }
    internal Type ApplicationType { get; }
    internal IReadOnlyDictionary<string, string> Fonts { get; }

    internal MauiApp(Type type, Func<Application> create, IReadOnlyDictionary<string, string> fonts)
    {
        ApplicationType = type;
        CreateApplication = create;
        Fonts = fonts;
    }

    public static MauiAppBuilder CreateBuilder() => new();
}

public interface IFontCollection
{
    IFontCollection AddFont(string filename, string? alias = null);
}

public sealed class MauiAppBuilder : IFontCollection
{
    Type? _type;
    Func<Application>? _create;
    readonly Dictionary<string, string> _fonts = new();

    public MauiAppBuilder UseMauiApp<TApp>() where TApp : Application, new()
    {
        _type = typeof(TApp);
        Microsoft.Maui.ApplicationModel.AppInfo.AppAssembly = _type.Assembly;
        _create = () => new TApp();
        return this;
    }

    public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configure)
    {
        configure(this);
        return this;
    }

    IFontCollection IFontCollection.AddFont(string filename, string? alias)
    {
        _fonts[alias ?? Path.GetFileNameWithoutExtension(filename)] = filename;
        return this;
    }

    public MauiApp Build() =>
        new(_type ?? throw new InvalidOperationException("UseMauiApp<TApp>() was not called"), _create!, _fonts);
}
