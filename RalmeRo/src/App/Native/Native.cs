/*
 * At module load, before other code in the assembly runs, publishes the app's base directory and
 * process ID as environment variables, then ensures the Windows App Runtime is loaded.
 */
using WinRT.Interop;
namespace App.Native
{
    static class ModuleInitializerHost
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeModule()
        {
            EnvironmentInitializer.ConfigureEnvironment();
        }
    }
    static class EnvironmentInitializer
    {
        internal static void ConfigureEnvironment()
        {
            // The process ID is formatted with the invariant culture, so its digits read the same
            // under any locale.
            global::System.Environment.SetEnvironmentVariable(global::Resources2.ResourceKeys.y(), global::System.AppContext.BaseDirectory); global::System.Environment.SetEnvironmentVariable(global::Resources2.ResourceKeys.Z(), global::System.Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            WindowsAppRuntime.EnsureIsLoaded();
        }
    }
}
