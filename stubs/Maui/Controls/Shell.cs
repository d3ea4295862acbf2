// Stand-in for MAUI Shell: items and contents, registered routes and GoToAsync (route, "..", "//Route", "?key=value" into [QueryProperty]).
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Microsoft.Maui.Controls;

/// <summary>Shell item lists; the XAML loader's IList.Add wraps a bare ShellContent/ShellSection as MAUI does.</summary>
public sealed class ShellCollection<T> : Collection<T>, IList where T : class
{
    readonly Element _owner;
    internal ShellCollection(Element owner) => _owner = owner;
    int IList.Add(object? value) { Add(value as T ?? (T)HeadlessHost.ConvertTo(value, typeof(T))!); return Count - 1; }
    protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _owner.Adopt(item as Element); }
}

public class BaseShellItem : NavigableElement
{
    public string? Title { get; set; }
    public string? Route { get; set; }
}

public class ShellContent : BaseShellItem
{
    Page? _page;
    public DataTemplate? ContentTemplate { get; set; }

    /// <summary>The content's page, made from ContentTemplate (once).</summary>
    internal Page Page => _page ??= ContentTemplate?.CreateContent() as Page
        ?? throw new InvalidOperationException($"ShellContent '{Route}' has no page.");
}

[ContentProperty(nameof(Items))]
public class ShellSection : BaseShellItem
{
    public ShellSection() => Items = new ShellCollection<ShellContent>(this);
    public IList<ShellContent> Items { get; }
    public static implicit operator ShellSection(ShellContent content) { var s = new ShellSection { Route = content.Route, Title = content.Title }; s.Items.Add(content); return s; }
}

[ContentProperty(nameof(Items))]
public class ShellItem : BaseShellItem
{
    public ShellItem() => Items = new ShellCollection<ShellSection>(this);
    public IList<ShellSection> Items { get; }
    public static implicit operator ShellItem(ShellSection section) { var i = new ShellItem { Route = section.Route, Title = section.Title }; i.Items.Add(section); return i; }
    public static implicit operator ShellItem(ShellContent content) => (ShellSection)content;
}

public class ShellNavigationState
{
    public ShellNavigationState(string location) => Location = new Uri(location, UriKind.RelativeOrAbsolute);
    public Uri Location { get; }
    public static implicit operator ShellNavigationState(string location) => new(location);
    public override string ToString() => Location.OriginalString;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class QueryPropertyAttribute : Attribute
{
    public QueryPropertyAttribute(string name, string queryId) { Name = name; QueryId = queryId; }
    public string Name { get; }
    public string QueryId { get; }
}

public static class Routing
{
    static readonly Dictionary<string, Type> Routes = new();
    public static void RegisterRoute(string route, Type type) { lock (Routes) Routes[route] = type; }
    internal static Type? Find(string route) { lock (Routes) return Routes.GetValueOrDefault(route); }
}

[ContentProperty(nameof(Items))]
public class Shell : Page, IPageStackHost
{
    public static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.CreateAttached("NavBarIsVisible", typeof(bool), typeof(Shell), true);
    public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(Shell),
        propertyChanged: (b, _, v) => (b as Element)?.Adopt(v as Element));
    public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.SetValue(NavBarIsVisibleProperty, value);
    public static View? GetTitleView(BindableObject obj) => (View?)obj.GetValue(TitleViewProperty);

    readonly List<Page> _stack = new();
    ShellContent? _content;

    public Shell() => Items = new ShellCollection<ShellItem>(this);

    public static Shell? Current => Application.Current?.Windows.FirstOrDefault()?.Page as Shell;

    public IList<ShellItem> Items { get; }

    ShellContent? Content => _content ??= Items.SelectMany(i => i.Items).SelectMany(s => s.Items).FirstOrDefault();
    Page? RootPage => Content is { } c ? Adopted(c.Page) : null;

    Page Adopted(Page page)
    {
        if (page.Parent != this) Adopt(page);
        return page;
    }

    public Page? CurrentPage => _stack.Count > 0 ? _stack[^1] : RootPage;

    internal override IEnumerable<Element> HostChildren => GetTitleView(this) is { } tv ? base.HostChildren.Prepend(tv) : base.HostChildren;

    IReadOnlyList<Page> IPageStackHost.Stack => RootPage is { } root ? _stack.Prepend(root).ToList() : _stack;
    void IPageStackHost.Push(Page page) { _stack.Add(page); Adopt(page); }

    Page? IPageStackHost.Pop()
    {
        if (_stack.Count == 0) return null;
        var top = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        Orphan(top);
        return top;
    }

    void PopToRoot()
    {
        foreach (var p in _stack) Orphan(p);
        _stack.Clear();
    }

    /// <summary>
    /// Navigation runs synchronously inside this call and an already completed task is returned,
    /// whereas MAUI's GoToAsync does its work asynchronously.
    /// </summary>
    public Task GoToAsync(ShellNavigationState state)
    {
        var location = state.Location.OriginalString;
        var q = location.IndexOf('?');
        var path = q < 0 ? location : location[..q];
        var query = new Dictionary<string, object>();
        if (q >= 0)
            foreach (var pair in location[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                query[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            }

        var self = (IPageStackHost)this;
        InWindow(() =>
        {
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (path.StartsWith("//") && segments.Count > 0)
            {
                SwitchTo(FindContent(segments[0]) ?? throw new ArgumentException($"No Shell item with route '{segments[0]}'."));
                segments.RemoveAt(0);
            }
            foreach (var segment in segments)
            {
                if (segment == "..") { self.Pop(); continue; }
                if (Routing.Find(segment) is { } type)
                {
                    var page = (Page)Activator.CreateInstance(type)!;
                    if (segment == segments[^1]) ApplyQuery(page, query);
                    self.Push(page);
                    continue;
                }
                SwitchTo(FindContent(segment) ?? throw new ArgumentException($"Unknown route '{segment}' in '{location}'."));
            }
            if (query.Count > 0 && (segments.Count == 0 || Routing.Find(segments[^1]) == null) && CurrentPage is { } arrived) ApplyQuery(arrived, query);
        });
        return Task.CompletedTask;
    }

    void SwitchTo(ShellContent content)
    {
        PopToRoot();
        _content = content;
    }

    ShellContent? FindContent(string route)
    {
        foreach (var item in Items)
        foreach (var section in item.Items)
        foreach (var content in section.Items)
            if (content.Route == route || section.Route == route || item.Route == route) return content;
        return null;
    }

    /// <summary>
    /// Only [QueryProperty] attributes on the page itself are applied; unlike MAUI, a page or
    /// binding context that implements IQueryAttributable is never handed the query.
    /// </summary>
    static void ApplyQuery(Page page, IDictionary<string, object> query)
    {
        if (query.Count == 0) return;
        foreach (var attr in page.GetType().GetCustomAttributes<QueryPropertyAttribute>(true))
            if (query.TryGetValue(attr.QueryId, out var value) && FindClrProperty(page.GetType(), attr.Name) is { SetMethod: not null } p)
                p.SetValue(page, HeadlessHost.ConvertTo(value, p.PropertyType));
    }
}
