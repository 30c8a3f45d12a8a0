using System;
using System.IO;
using Microsoft.Win32;

namespace App.Theming;

/// <summary>Launch at sign-in, via the per-user Run key (no capabilities needed).</summary>
internal static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RalmeRo";

    /// <summary>Markers the headless copy reads for "the app came up at sign-in".</summary>
    public const string BackgroundArgument = "--background";

    public static bool IsOn
    {
        get
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                return run?.GetValue(ValueName) is string value && value.Length > 0;
            }
            catch (Exception ex) when (ex is
                System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }
    }

    /// <summary>Turn it on or off; returns the state actually in effect afterwards.</summary>
    public static bool SetEnabled(bool on)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so enabling works
            // on a profile that has no Run key yet.
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)!;
            if (on)
            {
                var command = CommandLine();
                // With no known process path nothing is written, and the IsOn result below reports
                // the feature as still off.
                if (command is not null)
                    run.SetValue(ValueName, command, RegistryValueKind.String);
            }
            else
            {
                // Removing an entry that is not there is not an error, so turning off twice is
                // harmless.
                run.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is
            System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Group policy or an odd hive state; report what is actually registered.
        }

        // Re-reading the registry, rather than echoing the request, reflects writes blocked by
        // policy or a missing exe path.
        return IsOn;
    }

    /// <summary>
    /// Keep an existing entry pointed at the exe this client runs from — it moves when
    /// the app is reinstalled, and a stale path silently turns the feature off.
    /// </summary>
    public static void RefreshPath()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // Only an existing non-empty entry is rewritten; this never turns the feature on.
            if (run?.GetValue(ValueName) is not string current || current.Length == 0) return;

            var command = CommandLine();
            // The comparison ignores case because Windows paths are case-insensitive, which avoids
            // rewriting on a mere casing difference.
            if (command is not null && !string.Equals(current, command, StringComparison.OrdinalIgnoreCase))
                run.SetValue(ValueName, command, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is
            System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }

    private static string? CommandLine()
    {
        var exe = Environment.ProcessPath;
        // The path is quoted so an install folder with spaces is still read as one executable.
        return exe is { Length: > 0 } ? $"\"{exe}\" {BackgroundArgument}" : null;
    }
}
