// Stand-in for a MAUI platform head: one UI thread, the app started as a platform does, and a console of commands (stdin or in process).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls;

public static partial class HeadlessHost
{
    /// <summary>Program.Main: starts the app and runs stdin commands until `quit` or end of input.</summary>
    public static int Run(MauiApp app, string[] args)
    {
        using var session = Start(app, args, Console.WriteLine);
        session.Idle(200).Wait();
        string? line;
        while (!session.Quit && (line = Console.ReadLine()) != null)
            session.Send(line).Wait();
        return 0;
    }

    /// <summary>In process (tests): starts the app on its own UI thread; Print output is collected in the session.</summary>
    public static HeadlessSession Start(MauiApp app, string[] args) => Start(app, args, null);

    static HeadlessSession Start(MauiApp app, string[] args, Action<string>? print)
    {
        var i = Array.FindIndex(args, a => a.Equals("--platform", StringComparison.OrdinalIgnoreCase));
        var name = i >= 0 && i + 1 < args.Length ? args[i + 1] : "WinUI";
        DeviceInfo.CurrentPlatform = new[] { DevicePlatform.WinUI, DevicePlatform.Android, DevicePlatform.iOS, DevicePlatform.MacCatalyst }
            .FirstOrDefault(p => p.ToString().Equals(name, StringComparison.OrdinalIgnoreCase), DevicePlatform.Create(name));
        var session = new HeadlessSession(print);
        session.Invoke(() => session.App = app.CreateApplication()).Wait();
        session.Invoke(() => session.App!.SendStart()).Wait();
        return session;
    }
}

/// <summary>The single UI thread: a queue of posted work; counts running async-void operations so Idle can tell when work settles.</summary>
sealed class UiLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();
    readonly Thread _thread;
    int _operations;
    volatile bool _running;
    long _last = Environment.TickCount64;

    public UiLoop()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool OnThread => Thread.CurrentThread == _thread;

    void Touch() => Interlocked.Exchange(ref _last, Environment.TickCount64);

    /// <summary>
    /// Posted work runs in order on the one UI thread, not on the thread pool as with the base
    /// SynchronizationContext, and once Stop has been called, new posts are dropped.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state)
    {
        Touch();
        try { _queue.Add((d, state)); }
        catch (InvalidOperationException) { } // stopped
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        // The base class runs the delegate on the caller's thread. Here, a Send from another
        // thread queues the delegate on the UI thread, blocks until it has run and rethrows its
        // exception to the caller. On the UI thread itself it runs at once, so the thread never
        // waits on itself.
        if (OnThread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ => { try { d(state); } catch (Exception ex) { error = ex; } finally { done.Set(); } }, null);
        done.Wait();
        if (error != null) throw error;
    }

    /// <summary>
    /// Returns this instance instead of the base class's new context, so code that copies the
    /// context still posts to this queue and updates this operation count.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;
    /// <summary>
    /// The base class does nothing here. An async void method started under this context calls
    /// these two methods, so the count is the number of such methods not yet finished, which
    /// Settled checks.
    /// </summary>
    public override void OperationStarted() { Interlocked.Increment(ref _operations); Touch(); }
    public override void OperationCompleted() { Interlocked.Decrement(ref _operations); Touch(); }

    /// <summary>Nothing queued or running, quiet for <paramref name="quietMs"/>, and no async handler pending
    /// (unless it waits for a dialog or modal page, or nothing has moved for 3 s: a handler awaiting something endless).</summary>
    public bool Settled(int quietMs)
    {
        bool dialogOpen;
        lock (HeadlessHost.Dialogs) dialogOpen = HeadlessHost.Dialogs.Count > 0;
        dialogOpen |= Application.Current?.Windows.Any(w => w.ModalStack.Count > 0) == true;
        var quiet = Environment.TickCount64 - Interlocked.Read(ref _last);
        return _queue.Count == 0 && !_running && quiet >= quietMs && (Volatile.Read(ref _operations) <= 0 || dialogOpen || quiet >= 3000);
    }

    public void Stop() => _queue.CompleteAdding();

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var (d, state) in _queue.GetConsumingEnumerable())
        {
            _running = true;
            // An exception from posted work is printed and the loop goes on to the next item,
            // whereas on a device an unhandled exception on the UI thread usually ends the app.
            try { d(state); }
            catch (Exception ex) { HeadlessSession.Report(ex); }
            finally { _running = false; Touch(); }
        }
    }
}

public sealed class HeadlessSession : IDisposable
{
    readonly UiLoop _loop = new();
    readonly StringBuilder _output = new();
    readonly Action<string> _previousPrint;
    readonly SynchronizationContext? _previousContext;
    List<Element> _numbered = new();

    internal HeadlessSession(Action<string>? print)
    {
        _previousPrint = HeadlessHost.Print;
        _previousContext = HeadlessHost.UiContext;
        HeadlessHost.Print = line =>
        {
            lock (_output) _output.AppendLine(line);
            print?.Invoke(line);
        };
        HeadlessHost.UiContext = _loop;
    }

    public Application? App { get; internal set; }
    /// <summary>True after `quit`.</summary>
    public bool Quit { get; private set; }
    /// <summary>Everything printed so far (page changes, dialogs, command output).</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    internal static void Report(Exception ex)
    {
        ex = ex is AggregateException { InnerExceptions.Count: 1 } a ? a.InnerException! : ex;
        HeadlessHost.Print($"!! {ex.GetType().Name}: {ex.Message}");
        Console.Error.WriteLine(ex);
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread.</summary>
    public Task Invoke(Action action) => Invoke<object?>(() => { action(); return null; });

    public Task<T> Invoke<T>(Func<T> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _loop.Post(_ =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { Report(ex); tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    /// <summary>Waits until the UI thread has had no work for <paramref name="quietMs"/> (false on timeout).</summary>
    public async Task<bool> Idle(int quietMs = 200, int timeoutMs = 15000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (!_loop.Settled(quietMs))
        {
            if (Environment.TickCount64 > until) return false;
            await Task.Delay(Math.Clamp(quietMs / 4, 5, 50)).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>Runs one command line on the UI thread, waits for its work to settle, and returns what was printed meanwhile.</summary>
    public async Task<string> Send(string commandLine)
    {
        int start;
        lock (_output) start = _output.Length;
        var line = commandLine.Trim();
        var verb = line.Split(' ', 2)[0].ToLowerInvariant();
        var rest = line.Length > verb.Length ? line[verb.Length..].Trim() : "";
        if (verb == "wait")
            await Task.Delay(int.TryParse(rest, out var ms) ? ms : 500).ConfigureAwait(false);
        else if (verb == "quit") Quit = true;
        else if (verb.Length > 0 && !verb.StartsWith('#'))
        {
            try { await Invoke(() => Execute(verb, rest)).ConfigureAwait(false); }
            catch (Exception) { } // reported on the UI thread
        }
        await Idle(100).ConfigureAwait(false);
        lock (_output) return _output.ToString(start, _output.Length - start);
    }

    public void Dispose()
    {
        // the app ends as when its window is destroyed: the shown pages disappear (stopping what they started)
        try
        {
            Invoke(() =>
            {
                foreach (var w in App?.Windows.ToList() ?? new())
                    foreach (var p in Enumerable.Reverse(w.VisibleChain())) p.SendDisappearing();
            }).Wait(5000);
        }
        catch (AggregateException) { } // reported on the UI thread
        _loop.Stop();
        HeadlessHost.UiContext = _previousContext;
        HeadlessHost.Print = _previousPrint;
        lock (HeadlessHost.Dialogs) HeadlessHost.Dialogs.Clear();
    }

    // ---- commands (UI thread) ----

    static void Print(string s) => HeadlessHost.Print(s);

    void Execute(string verb, string rest)
    {
        var args = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < args.Length ? args[i] : "";
        switch (verb)
        {
            case "show": Show(); break;
            case "type":
                if (Find(Arg(0)) is InputView input) input.Text = Arg(1);
                else Print($"?? {Arg(0)} is not a text field");
                break;
            case "tap": for (var k = int.TryParse(Arg(1), out var times) ? times : 1; k > 0; k--) Tap(Arg(0)); break; // `tap N 2`: a double press
            case "pick": Pick(Arg(0), Arg(1)); break;
            case "date":
                var target = Find(Arg(0));
                if (target is DatePicker dp && DateTime.TryParseExact(Arg(1), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) dp.Date = date;
                else if (target is TimePicker tp && TimeSpan.TryParse(Arg(1), CultureInfo.InvariantCulture, out var time)) tp.Time = time;
                else Print($"?? date {rest}");
                break;
            case "answer": Answer(rest); break;
            case "back": Back(); break;
            // Raises only Resumed on the first window. On a device a resume follows a Stopped sent
            // when the app went to the background, and no command here sends that.
            case "resume": App?.Windows.FirstOrDefault()?.SendResumed(); break;
            case "push": Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Deliver(rest); break;
            default: Print($"?? unknown command '{verb}' (show, type, tap, pick, date, answer, back, resume, push, wait, quit)"); break;
        }
    }

    static List<Page> Chain() => Application.Current?.Windows.FirstOrDefault()?.VisibleChain() ?? new List<Page>();

    /// <summary>Element N of the last `show`, else an x:Name (or a button/menu text) on the shown pages.</summary>
    Element? Find(string key)
    {
        if (int.TryParse(key, out var n))
        {
            if (_numbered.Count == 0) Render(new StringBuilder());
            if (n >= 1 && n <= _numbered.Count) return _numbered[n - 1];
            Print($"?? no element {n}");
            return null;
        }
        var all = Chain().SelectMany(p => Walk(p)).ToList();
        var found = all.Select(e => e.NameScope?.GetValueOrDefault(key)).OfType<Element>().FirstOrDefault()
            ?? all.FirstOrDefault(e => e is Button b && b.Text == key || e is MenuItem m && m.Text == key);
        if (found == null) Print($"?? no element '{key}'");
        return found;
    }

    static IEnumerable<Element> Walk(Element e)
    {
        yield return e;
        if (e is VisualElement { IsVisible: false }) yield break;
        foreach (var c in e.HostChildren)
            foreach (var d in Walk(c)) yield return d;
    }

    void Tap(string key)
    {
        var e = Find(key);
        if (e == null) return;
        if (e is VisualElement { IsEnabled: false }) { Print($"?? {key} is disabled"); return; }
        switch (e)
        {
            case Button b: b.SendClicked(); return;
            case ImageButton ib: ib.SendClicked(); return;
            case MenuItem m: if (!m.SendClicked()) Print($"?? {key} is disabled"); return;
            case CheckBox cb: cb.IsChecked = !cb.IsChecked; return;
            case RadioButton rb: rb.IsChecked = true; return;
            case RefreshView rv: rv.IsRefreshing = true; return;
            case SelectableItemsView: Print($"?? tap an item of the list, or `pick {key} i`"); return;
        }
        // the element or the nearest ancestor with a tap gesture, else the list item it belongs to
        for (var cur = e; cur != null; cur = cur.Parent)
        {
            if (cur is View v && v.SendTapped()) return;
            if (cur.Parent is SelectableItemsView list && cur is View item)
            {
                var index = list.ItemViews.ToList().IndexOf(item);
                if (index >= 0 && list.SendItemSelected(index)) return;
            }
        }
        Print($"?? nothing to tap on {key}");
    }

    void Pick(string key, string value)
    {
        var e = Find(key);
        if (e == null) return;
        if (!int.TryParse(value, out var i)) { Print($"?? pick {key} <index>"); return; }
        switch (e)
        {
            case Picker p when i >= -1 && i < p.Items.Count: p.SelectedIndex = i; break;
            case SelectableItemsView list: if (!list.SendItemSelected(i)) Print($"?? no selectable item {i}"); break;
            case CheckBox cb: cb.IsChecked = i != 0; break;
            case RadioButton rb: rb.IsChecked = i != 0; break;
            default: Print($"?? cannot pick {value} on {key}"); break;
        }
    }

    void Answer(string text)
    {
        PendingDialog? d;
        lock (HeadlessHost.Dialogs)
        {
            d = HeadlessHost.Dialogs.FirstOrDefault();
            if (d != null) HeadlessHost.Dialogs.Remove(d);
        }
        if (d == null) { Print("?? no open dialog"); return; }
        var buttons = new[] { d.Accept, d.Destruction }.Concat(d.Buttons).Append(d.Cancel).Where(b => b != null).Select(b => b!).ToList();
        string? result = text.Length == 0 ? null : text;
        if (d.Kind is "alert" or "sheet" && result != null)
        {
            // a button's text (any case), else its number in the printed order
            result = buttons.FirstOrDefault(b => b.Equals(text, StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(text, out var n) && n >= 1 && n <= buttons.Count ? buttons[n - 1] : text);
        }
        if (d.Kind == "sheet" && result == null) result = d.Cancel;
        d.Result.TrySetResult(result);
    }

    void Back()
    {
        var window = App?.Windows.FirstOrDefault();
        var page = HeadlessHost.CurrentPage;
        if (window == null || page == null) return;
        if (window.ModalStack.Count > 0) { window.PopModal(); return; }
        var host = Chain().LastOrDefault(p => p is NavigationPage or Shell);
        if (host == null || host.Navigation.NavigationStack.Count <= 1) { Print("?? nothing to go back to"); return; }
        _ = host.Navigation.PopAsync();
    }

    // ---- show ----

    void Show()
    {
        var sb = new StringBuilder();
        Render(sb);
        lock (HeadlessHost.Dialogs)
            foreach (var d in HeadlessHost.Dialogs) sb.AppendLine("dialog " + d);
        Print(sb.ToString().TrimEnd());
    }

    void Render(StringBuilder sb)
    {
        _numbered = new List<Element>();
        var names = new Dictionary<Element, string>();
        var depth = 0;
        foreach (var page in Chain())
        {
            RenderElement(page, depth, sb, names);
            depth++;
        }
    }

    void RenderElement(Element e, int depth, StringBuilder sb, Dictionary<Element, string> names)
    {
        if (e.NameScope != null)
            foreach (var (n, o) in e.NameScope)
                if (o is Element named) names.TryAdd(named, n);
        _numbered.Add(e);
        sb.Append(new string(' ', depth * 2)).Append(_numbered.Count).Append(' ').Append(e.GetType().Name);
        if (names.TryGetValue(e, out var name)) sb.Append(" #").Append(name);
        Describe(e, sb);
        if (e is VisualElement { IsVisible: false }) { sb.AppendLine(" (hidden)"); return; }
        if (e is VisualElement { IsEnabled: false } or MenuItem { IsEnabled: false }) sb.Append(" (disabled)");
        sb.AppendLine();
        if (e is Label or Page and not ContentPage) // a label's spans are in its text; a Shell/NavigationPage shows only its own bar here
        {
            if (e is Page bar) foreach (var c in bar.HostChildren) RenderElement(c, depth + 1, sb, names);
            return;
        }
        foreach (var c in e.HostChildren) RenderElement(c, depth + 1, sb, names);
    }

    static string Q(string? s) => s == null ? "" : " \"" + s.Replace("\n", "\\n") + "\"";

    static void Describe(Element e, StringBuilder sb)
    {
        switch (e)
        {
            case Page p: sb.Append(Q(p.Title)); break;
            case Label l: sb.Append(Q(l.Text ?? (l.FormattedText == null ? null : string.Concat(l.FormattedText.Spans.Select(s => s.Text)))));  break;
            case Button b: sb.Append(Q(b.Text)); break;
            case MenuItem m: sb.Append(Q(m.Text)); break;
            case InputView i:
                sb.Append(Q(i.Text ?? ""));
                if (i.Placeholder != null) sb.Append(" placeholder").Append(Q(i.Placeholder));
                break;
            case Picker p:
                sb.Append(Q(p.Title)).Append(" [").Append(string.Join(" | ", p.Items.Select((x, n) => n == p.SelectedIndex ? "*" + x : x))).Append(']');
                break;
            case DatePicker d: sb.Append(' ').Append(d.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-"); break;
            case TimePicker t: sb.Append(' ').Append(t.Time?.ToString(@"hh\:mm", CultureInfo.InvariantCulture) ?? "-"); break;
            case CheckBox c: sb.Append(c.IsChecked ? " [x]" : " [ ]"); break;
            case RadioButton r: sb.Append(r.IsChecked ? " (o)" : " ( )").Append(Q(r.Content?.ToString())); break;
            case Image img when img.Source != null: sb.Append(" src=").Append(img.Source); break;
            case ActivityIndicator { IsRunning: true }: sb.Append(" (running)"); break;
            case RefreshView { IsRefreshing: true }: sb.Append(" (refreshing)"); break;
            case SelectableItemsView list:
                sb.Append(" items=").Append(list.Items().Count);
                if (list.SelectedItem != null) sb.Append(" selected=").Append(list.Items().IndexOf(list.SelectedItem));
                break;
            case ItemsView items: sb.Append(" items=").Append(items.Items().Count); break;
        }
    }
}
