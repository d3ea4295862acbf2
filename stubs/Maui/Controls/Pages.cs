// Stand-in for MAUI's pages, navigation, window and application: lifecycle (OnAppearing/OnDisappearing), dialogs through HeadlessHost, page changes printed.
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Controls;

public class Page : VisualElement
{
    bool _appeared;

    public Page() => ToolbarItems = new ElementCollection<ToolbarItem>(Adopt, Orphan);

    public string? Title { get; set; }
    public IList<ToolbarItem> ToolbarItems { get; }

    protected virtual void OnAppearing() { }
    protected virtual void OnDisappearing() { }
    protected virtual void OnSizeAllocated(double width, double height) { }

    internal void SendAppearing()
    {
        if (_appeared) return;
        _appeared = true;
        OnAppearing();
    }

    internal void SendDisappearing()
    {
        if (!_appeared) return;
        _appeared = false;
        OnDisappearing();
    }

    internal override IEnumerable<Element> HostChildren => ToolbarItems;

    public Task DisplayAlertAsync(string? title, string? message, string? cancel) =>
        HeadlessHost.ShowDialog(new PendingDialog { Kind = "alert", Title = title, Message = message, Cancel = cancel });

    public async Task<bool> DisplayAlertAsync(string? title, string? message, string? accept, string? cancel)
    {
        var answer = await HeadlessHost.ShowDialog(new PendingDialog { Kind = "alert", Title = title, Message = message, Accept = accept, Cancel = cancel });
        return answer != null && string.Equals(answer, accept, StringComparison.OrdinalIgnoreCase);
    }

    public Task<string?> DisplayActionSheetAsync(string? title, string? cancel, string? destruction, params string?[] buttons) =>
        HeadlessHost.ShowDialog(new PendingDialog
        {
            Kind = "sheet", Title = title, Cancel = cancel, Destruction = destruction,
            Buttons = buttons.Where(b => b != null).Select(b => b!).ToArray(),
        });

    /// <summary>
    /// Only the texts and initialValue reach the host dialog; placeholder, maxLength and keyboard
    /// are ignored, unlike MAUI, which applies them to the prompt's entry.
    /// </summary>
    public Task<string?> DisplayPromptAsync(string? title, string? message, string? accept = "OK", string? cancel = "Cancel",
        string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string? initialValue = "") =>
        HeadlessHost.ShowDialog(new PendingDialog { Kind = "prompt", Title = title, Message = message, Accept = accept, Cancel = cancel, InitialValue = initialValue });

    [Obsolete("Use DisplayAlertAsync")] public Task DisplayAlert(string? title, string? message, string? cancel) => DisplayAlertAsync(title, message, cancel);
    [Obsolete("Use DisplayAlertAsync")] public Task<bool> DisplayAlert(string? title, string? message, string? accept, string? cancel) => DisplayAlertAsync(title, message, accept, cancel);
    [Obsolete("Use DisplayActionSheetAsync")] public Task<string?> DisplayActionSheet(string? title, string? cancel, string? destruction, params string?[] buttons) => DisplayActionSheetAsync(title, cancel, destruction, buttons);

    /// <summary>Runs a navigation change under this page's window (lifecycle + print), or plainly when not shown.</summary>
    internal void InWindow(Action change)
    {
        if (Window is { } w) w.Transition(change);
        else change();
    }
}

[ContentProperty(nameof(Content))]
public class ContentPage : Page
{
    View? _content;
    public View? Content
    {
        get => _content;
        set { Orphan(_content); _content = value; Adopt(value); }
    }
    public SafeAreaEdges SafeAreaEdges { get; set; }
    internal override IEnumerable<Element> HostChildren => _content == null ? base.HostChildren : base.HostChildren.Append(_content);
}

public interface INavigation
{
    IReadOnlyList<Page> NavigationStack { get; }
    Task PushAsync(Page page);
    Task<Page?> PopAsync();
    Task PushModalAsync(Page page);
    Task<Page?> PopModalAsync();
}

/// <summary>A page stack: NavigationPage and Shell.</summary>
interface IPageStackHost
{
    IReadOnlyList<Page> Stack { get; }
    void Push(Page page);
    Page? Pop();
}

/// <summary>Element.Navigation: the nearest NavigationPage/Shell stack; modal pages go to the window.</summary>
sealed class PageNavigation : INavigation
{
    readonly NavigableElement _owner;
    public PageNavigation(NavigableElement owner) => _owner = owner;

    IPageStackHost? Host
    {
        get
        {
            for (Element? e = _owner; e != null && e is not Window; e = e.Parent) if (e is IPageStackHost h) return h;
            return null;
        }
    }

    Page? HostPage => Host as Page;
    Window? Win => (_owner as VisualElement)?.Window ?? Application.Current?.Windows.FirstOrDefault();

    public IReadOnlyList<Page> NavigationStack => Host?.Stack ?? (_owner is Page p ? new[] { p } : Array.Empty<Page>());

    /// <summary>
    /// When no NavigationPage or Shell encloses the page, this stub shows the page as a modal page
    /// instead, unlike MAUI, which throws an InvalidOperationException asking for a NavigationPage.
    /// </summary>
    public Task PushAsync(Page page)
    {
        if (Host is { } h) HostPage!.InWindow(() => h.Push(page));
        else return PushModalAsync(page);
        return Task.CompletedTask;
    }

    public Task<Page?> PopAsync()
    {
        Page? popped = null;
        if (Host is { } h) HostPage!.InWindow(() => popped = h.Pop());
        else return PopModalAsync();
        return Task.FromResult(popped);
    }

    public Task PushModalAsync(Page page)
    {
        (Win ?? throw new InvalidOperationException("No window to show a modal page in.")).PushModal(page);
        return Task.CompletedTask;
    }

    /// <summary>With no modal page open, pops the page stack instead (pages pushed normally that close themselves as modals).</summary>
    public Task<Page?> PopModalAsync()
    {
        if (Win is { ModalStack.Count: > 0 } w) return Task.FromResult(w.PopModal());
        return Host != null ? PopAsync() : Task.FromResult<Page?>(null);
    }
}

public class NavigationPage : Page, IPageStackHost
{
    readonly List<Page> _stack = new();

    public NavigationPage(Page root) { _stack.Add(root); Adopt(root); }

    public Page? CurrentPage => _stack.LastOrDefault();

    IReadOnlyList<Page> IPageStackHost.Stack => _stack;
    void IPageStackHost.Push(Page page) { _stack.Add(page); Adopt(page); }

    Page? IPageStackHost.Pop()
    {
        if (_stack.Count <= 1) return null;
        var top = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        Orphan(top);
        return top;
    }
}

public class Window : NavigableElement
{
    Page? _page;
    readonly List<Page> _modals = new();
    bool _open;

    public Window(Page page) => Page = page;

    /// <summary>Setting it shows the new page (closing modal pages): lifecycle and print.</summary>
    public Page? Page
    {
        get => _page;
        set => Transition(() =>
        {
            foreach (var m in _modals) Orphan(m);
            _modals.Clear();
            Orphan(_page);
            _page = value;
            Adopt(value);
        }, afterLayout: true);
    }

    public IReadOnlyList<Page> ModalStack => _modals;

    public event EventHandler? Resumed;

    /// <summary>Pages shown, outermost first: top modal (else Page), then NavigationPage/Shell current pages.</summary>
    internal List<Page> VisibleChain()
    {
        var chain = new List<Page>();
        for (var p = _modals.LastOrDefault() ?? _page; p != null && !chain.Contains(p);)
        {
            chain.Add(p);
            p = p switch { NavigationPage n => n.CurrentPage, Shell s => s.CurrentPage, _ => null };
        }
        return chain;
    }

    internal void Transition(Action change, bool afterLayout = false)
    {
        if (!_open) { change(); return; }
        var before = VisibleChain();
        change();
        var after = VisibleChain();
        foreach (var p in Enumerable.Reverse(before)) if (!after.Contains(p)) p.SendDisappearing();
        // Printing the newly shown leaf page is done only by this stub; MAUI writes nothing on a
        // page change.
        if (after.LastOrDefault() is { } leaf && !ReferenceEquals(leaf, before.LastOrDefault())) PrintPage(leaf);
        var appearing = after.Where(p => !before.Contains(p)).ToList();
        if (afterLayout && HeadlessHost.UiContext is { } ui)
            // a new window page appears once laid out, a frame later (MAUI raises Appearing on the platform view's Loaded)
            _ = Task.Delay(16).ContinueWith(_ => ui.Post(_ => appearing.FindAll(VisibleChain().Contains).ForEach(p => p.SendAppearing()), null));
        else appearing.ForEach(p => p.SendAppearing());
    }

    static void PrintPage(Page page) => HeadlessHost.Print($"== page: {page.GetType().Name} {page.Title}".TrimEnd());

    internal void PushModal(Page page) => Transition(() => { _modals.Add(page); Adopt(page); });

    internal Page? PopModal()
    {
        if (_modals.Count == 0) return null;
        var top = _modals[^1];
        Transition(() => { _modals.RemoveAt(_modals.Count - 1); Orphan(top); });
        return top;
    }

    /// <summary>The application opened this window: the page appears.</summary>
    internal void Open()
    {
        _open = true;
        var chain = VisibleChain();
        if (chain.LastOrDefault() is { } leaf) PrintPage(leaf);
        foreach (var p in chain) p.SendAppearing();
    }

    /// <summary>Host `resume`: the app comes back (Resumed).</summary>
    internal void SendResumed() => Resumed?.Invoke(this, EventArgs.Empty);
}

public class AppThemeChangedEventArgs : EventArgs
{
    public AppThemeChangedEventArgs(AppTheme appTheme) => RequestedTheme = appTheme;
    public AppTheme RequestedTheme { get; }
}

public interface IConfigPlatform { }

public interface IPlatformElementConfiguration<out TPlatform, out TElement> where TPlatform : IConfigPlatform where TElement : Element
{
    TElement Element { get; }
}

sealed class PlatformConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
    where TPlatform : IConfigPlatform where TElement : Element
{
    public PlatformConfiguration(TElement element) => Element = element;
    public TElement Element { get; }
}

public class Application : Element
{
    readonly List<Window> _windows = new();

    public Application() => Current = this;

    public static Application? Current { get; set; }

    ResourceDictionary? _resources;
    public ResourceDictionary Resources { get => _resources ??= new(); set => _resources = value; }

    public IReadOnlyList<Window> Windows => _windows;

    /// <summary>Headless: the theme is Light and never changes.</summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    /// <summary>
    /// Handlers added here are dropped and never called, so a theme change is never reported,
    /// unlike MAUI, which raises this event when the system theme changes.
    /// </summary>
    public event EventHandler<AppThemeChangedEventArgs>? RequestedThemeChanged { add { } remove { } }

    public IPlatformElementConfiguration<T, Application> On<T>() where T : IConfigPlatform => new PlatformConfiguration<T, Application>(this);

    /// <summary>
    /// Throws unless overridden, whereas MAUI's base method builds a window from MainPage when one
    /// is set.
    /// </summary>
    protected virtual Window CreateWindow(IActivationState? activationState) =>
        throw new InvalidOperationException("Override CreateWindow.");

    /// <summary>Host start-up, as a platform does it: CreateWindow, the window opens (its page appears).</summary>
    internal Window SendStart(IActivationState? activationState = null)
    {
        var window = CreateWindow(activationState);
        _windows.Add(window);
        window.Parent = this;
        window.Open();
        return window;
    }
}
