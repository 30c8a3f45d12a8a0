/*
 * Builds a de-duplicated list of identifiers for other running apps that show a visible main
 * window. GetVisibleAppPaths walks every process, drops ineligible ones, and resolves each
 * survivor through GetProcessPath, which opens a limited-rights handle and asks Windows first for
 * a package family name and then for the full image path. IsCurrentProcess and the Hosts list
 * filter the results, so the same executable as this app or a listed host process is never
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace App.Theming;

// Lists the running apps a user can see, so one can be picked by name.
static partial class ProcessWindowScanner
{
    // Host processes that are never offered in the list.
    static readonly string[] Hosts =
    [
        "msedge.exe",
        "msedgewebview2.exe",
        "webview2runtimehelper.exe",
        "rundll32.exe",
        "powershell.exe",
    ];

    /// <summary>
    /// Matching by path also catches a second instance of this app, which has a different process
    /// ID; if Environment.ProcessPath is null, nothing matches.
    /// </summary>
    public static bool IsCurrentProcess(string? path)
    {
        var mine = Environment.ProcessPath;
        return mine != null && string.Equals(path, mine, StringComparison.OrdinalIgnoreCase);
    }

    // Paths (or package family names) of processes that have a visible
    // top-level window, excluding ourselves and the hosts above, one entry
    // per distinct value.
    public static List<string> GetVisibleAppPaths()
    {
        // Used to skip this process by ID, which works even when its path comes back as a package
        // family name.
        int mine = Environment.ProcessId;
        var names = new List<string>();
        foreach (var proc in Process.GetProcesses())
        {
            // Each Process object is disposed, including ones skipped by continue.
            using (proc)
            {
                try
                {
                    // IDs 0 and 4 are the idle and System processes; reading MainWindowHandle
                    // after a process exits throws, which the catch below swallows.
                    if (proc.Id == mine || proc.Id <= 4 || proc.MainWindowHandle == 0 || !IsWindowVisible(proc.MainWindowHandle))
                    {
                        continue;
                    }
                    var path = GetProcessPath((uint)proc.Id);
                    if (path == null || path.Length == 0 || IsCurrentProcess(path))
                    {
                        continue;
                    }
                    // The leading backslash keeps a name like "xmsedge.exe" from matching; package
                    // family names contain no backslash, so they never match.
                    if (Hosts.Any(n => path.EndsWith(@"\" + n, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    // Case-insensitive check, so the first casing seen is kept.
                    if (!names.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        names.Add(path);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                }
            }
        }
        return names;
    }

    // Package family name of a packaged process, otherwise its image path;
    // null if the process is gone or access is denied.
    public static unsafe string? GetProcessPath(uint pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, 0, pid);
        if (handle == 0)
        {
            return null;
        }
        try
        {
            char* buffer = stackalloc char[1024];
            uint length = 1024;
            // Returns 0 on success, and length then counts the terminating null, hence the minus
            // one; unpackaged processes fail here and fall through.
            if (GetPackageFamilyName(handle, &length, buffer) == 0 && length > 1)
            {
                return new string(buffer, 0, (int)length - 1);
            }

            // Reset because the previous call overwrote length.
            length = 1024;
            // Nonzero means success; here length excludes the null.
            if (QueryFullProcessImageNameW(handle, 0, buffer, &length) != 0 && length > 0)
            {
                return new string(buffer, 0, (int)length);
            }
            return null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsWindowVisible(nint hwnd);

    [LibraryImport("kernel32.dll")]
    private static partial nint OpenProcess(uint dwDesiredAccess, int bInheritHandle, uint dwProcessId);

    [LibraryImport("kernel32.dll")]
    private static partial int CloseHandle(nint hObject);

    [LibraryImport("kernel32.dll")]
    private static unsafe partial int QueryFullProcessImageNameW(
        nint hProcess, uint dwFlags, char* lpExeName, uint* lpdwSize);

    [LibraryImport("kernel32.dll")]
    private static unsafe partial int GetPackageFamilyName(nint hProcess, uint* packageFamilyNameLength, char* packageFamilyName);

    private const uint ProcessQueryLimitedInformation = 0x1000;
}
