// Stand-in for Microsoft.Maui.Dispatching: work is posted to the headless host's single UI thread (HeadlessHost.UiContext), inline when there is none.
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Dispatching;

public interface IDispatcher
{
    bool Dispatch(Action action);
    bool DispatchDelayed(TimeSpan delay, Action action);
}

public sealed class Dispatcher : IDispatcher
{
    static readonly Dispatcher Instance = new();
    public static IDispatcher? GetForCurrentThread() => Instance;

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
}
