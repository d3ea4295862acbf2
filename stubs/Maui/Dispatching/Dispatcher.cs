// Stand-in for Microsoft.Maui.Dispatching: work is posted to the headless host's single UI thread (HeadlessHost.UiContext), inline when there is none.
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Dispatching;

public interface IDispatcher
{
    bool IsDispatchRequired { get; }
    bool Dispatch(Action action);
    bool DispatchDelayed(TimeSpan delay, Action action);
    IDispatcherTimer CreateTimer();
}

public interface IDispatcherTimer
{
    TimeSpan Interval { get; set; }
    bool IsRepeating { get; set; }
    bool IsRunning { get; }
    event EventHandler? Tick;
    void Start();
    void Stop();
}

public sealed class Dispatcher : IDispatcher
{
    static readonly Dispatcher Instance = new();
    public static IDispatcher? GetForCurrentThread() => Instance;

    public bool IsDispatchRequired => HeadlessHost.UiContext is { } ui && SynchronizationContext.Current != ui;

    public bool Dispatch(Action action)
    {
        if (HeadlessHost.UiContext is { } ui) ui.Post(_ => action(), null);
        else action();
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new DispatcherTimer(this);

    sealed class DispatcherTimer : IDispatcherTimer
    {
        readonly Dispatcher _dispatcher;
        Timer? _timer;
        public DispatcherTimer(Dispatcher dispatcher) => _dispatcher = dispatcher;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => _dispatcher.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

public static class DispatcherExtensions
{
    public static Task DispatchAsync(this IDispatcher dispatcher, Action action) => dispatcher.DispatchAsync(() => { action(); return Task.CompletedTask; });

    public static Task DispatchAsync(this IDispatcher dispatcher, Func<Task> work)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.Dispatch(async () =>
        {
            try { await work(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    public static IDispatcherTimer StartTimer(this IDispatcher dispatcher, TimeSpan interval, Func<bool> callback)
    {
        var timer = dispatcher.CreateTimer();
        timer.Interval = interval;
        timer.Tick += (_, _) => { if (!callback()) timer.Stop(); };
        timer.Start();
        return timer;
    }
}
