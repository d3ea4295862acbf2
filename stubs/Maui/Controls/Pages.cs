// Stand-in for MAUI's pages, navigation, window and application: lifecycle (OnAppearing/OnDisappearing), dialogs through HeadlessHost, page changes printed.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

public class Page : VisualElement
{
    bool _appeared;

    public Page() => ToolbarItems = new ElementCollection<ToolbarItem>(Adopt, Orphan);

    public string? Title { get; set; }
    public ImageSource? IconImageSource { get; set; }
    public ImageSource? BackgroundImageSource { get; set; }
    public Thickness Padding { get; set; }
    public bool IsBusy { get; set; }
    public IList<ToolbarItem> ToolbarItems { get; }

    public event EventHandler? Appearing;
    public event EventHandler? Disappearing;

    protected virtual void OnAppearing() { }
    protected virtual void OnDisappearing() { }
    protected virtual void OnSizeAllocated(double width, double height) { }
    protected virtual bool OnBackButtonPressed() => false;

    internal bool HasAppeared => _appeared;

    internal void SendAppearing()
    {
        if (_appeared) return;
        _appeared = true;
        OnAppearing();
        Appearing?.Invoke(this, EventArgs.Empty);
    }

    internal void SendDisappearing()
    {
        if (!_appeared) return;
        _appeared = false;
        OnDisappearing();
        Disappearing?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Host `back`: true when the page handled it itself.</summary>
    internal bool SendBackButtonPressed() => OnBackButtonPressed();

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
    public bool HideSoftInputOnTapped { get; set; }
    internal override IEnumerable<Element> HostChildren => _content == null ? base.HostChildren : base.HostChildren.Append(_content);
}

public interface INavigation
{
    IReadOnlyList<Page> NavigationStack { get; }
    IReadOnlyList<Page> ModalStack { get; }
    Task PushAsync(Page page);
    Task PushAsync(Page page, bool animated);
    Task<Page?> PopAsync();
    Task<Page?> PopAsync(bool animated);
    Task PopToRootAsync();
    Task PopToRootAsync(bool animated);
    Task PushModalAsync(Page page);
    Task PushModalAsync(Page page, bool animated);
    Task<Page?> PopModalAsync();
    Task<Page?> PopModalAsync(bool animated);
    void InsertPageBefore(Page page, Page before);
    void RemovePage(Page page);
}

/// <summary>A page stack: NavigationPage and Shell.</summary>
interface IPageStackHost
{
    IReadOnlyList<Page> Stack { get; }
    void Push(Page page);
    Page? Pop();
    void PopToRoot();
    void Insert(Page page, Page before);
    void Remove(Page page);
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
    public IReadOnlyList<Page> ModalStack => Win?.ModalStack ?? Array.Empty<Page>();

    public Task PushAsync(Page page) => PushAsync(page, true);
    public Task PushAsync(Page page, bool animated)
    {
        if (Host is { } h) HostPage!.InWindow(() => h.Push(page));
        else return PushModalAsync(page, animated);
        return Task.CompletedTask;
    }

    public Task<Page?> PopAsync() => PopAsync(true);
    public Task<Page?> PopAsync(bool animated)
    {
        Page? popped = null;
        if (Host is { } h) HostPage!.InWindow(() => popped = h.Pop());
        else return PopModalAsync(animated);
        return Task.FromResult(popped);
    }

    public Task PopToRootAsync() => PopToRootAsync(true);
    public Task PopToRootAsync(bool animated)
    {
        if (Host is { } h) HostPage!.InWindow(h.PopToRoot);
        return Task.CompletedTask;
    }

    public Task PushModalAsync(Page page) => PushModalAsync(page, true);
    public Task PushModalAsync(Page page, bool animated)
    {
        (Win ?? throw new InvalidOperationException("No window to show a modal page in.")).PushModal(page);
        return Task.CompletedTask;
    }

    public Task<Page?> PopModalAsync() => PopModalAsync(true);
    /// <summary>With no modal page open, pops the page stack instead (pages pushed normally that close themselves as modals).</summary>
    public Task<Page?> PopModalAsync(bool animated)
    {
        if (Win is { ModalStack.Count: > 0 } w) return Task.FromResult(w.PopModal());
        return Host != null ? PopAsync(animated) : Task.FromResult<Page?>(null);
    }

    public void InsertPageBefore(Page page, Page before) => Host?.Insert(page, before);
    public void RemovePage(Page page)
    {
        if (Host is { } h) HostPage!.InWindow(() => h.Remove(page));
    }
}

public class NavigationPage : Page, IPageStackHost
{
    public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
    public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
    public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty)!;
    public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
    public static bool GetHasBackButton(BindableObject page) => (bool)page.GetValue(HasBackButtonProperty)!;
    public static void SetHasBackButton(BindableObject page, bool value) => page.SetValue(HasBackButtonProperty, value);

    readonly List<Page> _stack = new();

    public NavigationPage() { }
    public NavigationPage(Page root) { _stack.Add(root); Adopt(root); }

    public Page? RootPage => _stack.FirstOrDefault();
    public Page? CurrentPage => _stack.LastOrDefault();
    public Color? BarBackgroundColor { get; set; }
    public Color? BarTextColor { get; set; }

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

    void IPageStackHost.PopToRoot()
    {
        while (_stack.Count > 1) { Orphan(_stack[^1]); _stack.RemoveAt(_stack.Count - 1); }
    }

    void IPageStackHost.Insert(Page page, Page before) { _stack.Insert(Math.Max(0, _stack.IndexOf(before)), page); Adopt(page); }
    void IPageStackHost.Remove(Page page) { if (_stack.Count > 1 && _stack.Remove(page)) Orphan(page); }
}

public class Window : NavigableElement
{
    Page? _page;
    readonly List<Page> _modals = new();
    bool _open;

    public Window() { }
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

    public string? Title { get; set; }
    public double Width { get; set; } = -1;
    public double Height { get; set; } = -1;
    public double X { get; set; }
    public double Y { get; set; }
    public IReadOnlyList<Page> ModalStack => _modals;

    public event EventHandler? Created;
    public event EventHandler? Activated;
    public event EventHandler? Deactivated;
    public event EventHandler? Stopped;
    public event EventHandler? Resumed;
    public event EventHandler? Destroying;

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

    /// <summary>The application opened this window: Created, Activated, the page appears.</summary>
    internal void Open()
    {
        Created?.Invoke(this, EventArgs.Empty);
        Activated?.Invoke(this, EventArgs.Empty);
        _open = true;
        var chain = VisibleChain();
        if (chain.LastOrDefault() is { } leaf) PrintPage(leaf);
        foreach (var p in chain) p.SendAppearing();
    }

    /// <summary>Host `resume`: the app comes back (Application.OnResume, Resumed, Activated).</summary>
    internal void SendResumed()
    {
        (Parent as Application)?.SendResume();
        Resumed?.Invoke(this, EventArgs.Empty);
        Activated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Host: the app goes to the background (Deactivated, Stopped, Application.OnSleep).</summary>
    internal void SendStopped()
    {
        Deactivated?.Invoke(this, EventArgs.Empty);
        Stopped?.Invoke(this, EventArgs.Empty);
        (Parent as Application)?.SendSleep();
    }

    internal void SendDestroying() => Destroying?.Invoke(this, EventArgs.Empty);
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
    Page? _mainPage;
    AppTheme _userTheme;
    readonly List<Window> _windows = new();

    public Application() => Current = this;

    public static Application? Current { get; set; }

    ResourceDictionary? _resources;
    public ResourceDictionary Resources { get => _resources ??= new(); set => _resources = value; }

    public IReadOnlyList<Window> Windows => _windows;

    [Obsolete("Use Window.Page")]
    public Page? MainPage
    {
        get => _windows.FirstOrDefault()?.Page ?? _mainPage;
        set
        {
            _mainPage = value;
            if (_windows.FirstOrDefault() is { } w) w.Page = value;
        }
    }

    public AppTheme UserAppTheme
    {
        get => _userTheme;
        set
        {
            if (_userTheme == value) return;
            var before = RequestedTheme;
            _userTheme = value;
            if (RequestedTheme != before) RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme));
        }
    }

    /// <summary>Headless: the platform theme is Light.</summary>
    public AppTheme RequestedTheme => _userTheme == AppTheme.Unspecified ? AppTheme.Light : _userTheme;
    public AppTheme PlatformAppTheme => AppTheme.Light;
    public event EventHandler<AppThemeChangedEventArgs>? RequestedThemeChanged;

    public IPlatformElementConfiguration<T, Application> On<T>() where T : IConfigPlatform => new PlatformConfiguration<T, Application>(this);

#pragma warning disable CS0618
    protected virtual Window CreateWindow(IActivationState? activationState) =>
        new(_mainPage ?? throw new InvalidOperationException("Set MainPage or override CreateWindow."));
#pragma warning restore CS0618

    protected virtual void OnStart() { }
    protected virtual void OnSleep() { }
    protected virtual void OnResume() { }

    /// <summary>Host start-up, as a platform does it: CreateWindow, the window opens (its page appears), OnStart.</summary>
    internal Window SendStart(IActivationState? activationState = null)
    {
        var window = CreateWindow(activationState);
        _windows.Add(window);
        window.Parent = this;
        window.Open();
        OnStart();
        return window;
    }

    internal void SendSleep() => OnSleep();
    internal void SendResume() => OnResume();
}
