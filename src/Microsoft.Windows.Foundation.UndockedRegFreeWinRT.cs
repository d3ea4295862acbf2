/*
 * Declares a P/Invoke binding to the runtime DLL export that ensures it is loaded, returning an
 * int.
 */
using Microsoft.Windows.System;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
