// Stand-in for the Essentials members of Microsoft.Maui.ApplicationModel the app calls (main thread, app info, launcher, dialer).
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        /// <summary>
        /// With no UI context set, every thread counts as the main thread here, so the work below
        /// runs inline, unlike MAUI, which checks the platform's main thread.
        /// </summary>
        public static bool IsMainThread => HeadlessHost.UiContext is not { } ui || SynchronizationContext.Current == ui;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread) action();
            else HeadlessHost.UiContext!.Post(_ => action(), null);
        }

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync<object?>((Func<object?>)(() => { action(); return null; }));

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (IsMainThread)
            {
                try { return Task.FromResult(func()); }
                catch (Exception ex) { return Task.FromException<T>(ex); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            HeadlessHost.UiContext!.Post(_ =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            }, null);
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            InvokeOnMainThreadAsync<object?>(async () => { await funcTask(); return null; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread)
            {
                try { return funcTask(); }
                catch (Exception ex) { return Task.FromException<T>(ex); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            HeadlessHost.UiContext!.Post(async _ =>
            {
                try { tcs.SetResult(await funcTask()); }
                catch (Exception ex) { tcs.SetException(ex); }
            }, null);
            return tcs.Task;
        }
    }

    public interface IAppInfo
    {
        string VersionString { get; }
    }

    public static class AppInfo
    {
        internal static Assembly AppAssembly = Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;

        public static IAppInfo Current { get; } = new AssemblyAppInfo();
        public static string VersionString => Current.VersionString;

        sealed class AssemblyAppInfo : IAppInfo
        {
            public Version Version => AppAssembly.GetName().Version ?? new Version(1, 0);
            /// <summary>
            /// Read from the entry assembly's informational version, cut at '+', or else its
            /// assembly version, where MAUI reads the app package's version.
            /// </summary>
            public string VersionString =>
                AppAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Version.ToString(3);
        }
    }

    public class PermissionException : UnauthorizedAccessException { }

    public class FeatureNotSupportedException : NotSupportedException { }

    public class OpenFileRequest
    {
        public ReadOnlyFile? File { get; set; }
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(OpenFileRequest request);
    }

    public static class Launcher
    {
        public static ILauncher Default { get; } = new ConsoleLauncher();

        sealed class ConsoleLauncher : ILauncher
        {
            /// <summary>
            /// Only prints the file path and reports success, where MAUI opens the file in another
            /// app.
            /// </summary>
            public Task<bool> OpenAsync(OpenFileRequest request) { HeadlessHost.Print("launch: " + request.File?.FullPath); return Task.FromResult(true); }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.Communication
{
    public interface IPhoneDialer
    {
        bool IsSupported { get; }
        void Open(string number);
    }

    public static class PhoneDialer
    {
        public static IPhoneDialer Default { get; } = new ConsoleDialer();

        sealed class ConsoleDialer : IPhoneDialer
        {
            /// <summary>
            /// Always reports support, unlike MAUI, which answers false on devices without a
            /// dialer.
            /// </summary>
            public bool IsSupported => true;
            public void Open(string number) => HeadlessHost.Print("dial: " + number);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public interface IClipboard
    {
        Task SetTextAsync(string? text);
    }

    public static class Clipboard
    {
        public static IClipboard Default { get; } = new ConsoleClipboard();

        sealed class ConsoleClipboard : IClipboard
        {
            public Task SetTextAsync(string? text) { HeadlessHost.Print("clipboard: " + text); return Task.CompletedTask; }
        }
    }

    public class ShareTextRequest
    {
        public string? Title { get; set; }
        public string? Text { get; set; }
    }

    public interface IShare
    {
        Task RequestAsync(ShareTextRequest request);
    }

    public static class Share
    {
        public static IShare Default { get; } = new ConsoleShare();

        sealed class ConsoleShare : IShare
        {
            public Task RequestAsync(ShareTextRequest request)
            {
                HeadlessHost.Print($"share: {request.Title}: {request.Text}");
                return Task.CompletedTask;
            }
        }
    }
}
