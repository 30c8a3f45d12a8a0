/*
 * Binds one native export as a static method whose int result reaches callers unchecked.
 */
using System.Runtime.InteropServices;

namespace App.Native;

internal static class WindowsAppRuntime
{
    /// <summary>
    /// ExactSpelling makes the runtime look up this exact export name without trying A or W
    /// suffixed variants.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int EnsureIsLoaded();
}
