/*
 * Hooks the domain, task scheduler and XAML application unhandled-exception sources into Capture,
 * and turns crash markers left by an earlier app process or by the service into analytics crash
 * events. App markers are logged once and then deleted, while service markers are left on disk and
 * deduplicated by their write time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RalmeRo.Contracts;
using Microsoft.UI.Xaml;

namespace RalmeRo.App.Services;

/// <summary>
/// Installs crash hooks in a client process and reports pending crash markers as
/// a single consolidated crash event.
/// </summary>
public static partial class CrashReporter
{
    private static readonly TimeSpan ImmediateSendLimit = TimeSpan.FromSeconds(2);
    private static readonly object Gate = new();
    private static Exception? s_last;
    private static int s_count;

    public static void Install(Application app)
    {
        ArgumentNullException.ThrowIfNull(app);

        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
        {
            // Only Exception instances are captured; any other thrown object is ignored.
            if (e.ExceptionObject is Exception ex) Capture(ex);
        };
        TaskScheduler.UnobservedTaskException += static (_, e) => Capture(e.Exception);
        app.UnhandledException += static (_, e) => Capture(e.Exception);
    }

    /// <summary>Send any crash marker a previous process wrote, then delete it.</summary>
    public static void SendPending(AppState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var path = AppState.CrashPath();
        if (!File.Exists(path)) return;

        var info = CrashReport.TryRead(path);
        if (info is not null) Analytics.Log(Analytics.CrashEvent, Props(info with { Process = "app" }));
        // A failed delete is swallowed, so the same marker is sent again on the next call.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Report a service crash marker at most once per crash.
    /// </summary>
    public static void ReportServiceCrash(AppState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var path = Identifiers.ServiceCrashPath;
        long stamp;
        CrashInfo? info;
        try
        {
            if (!File.Exists(path)) return;
            // The marker's last-write time in unix milliseconds identifies one crash, e.g. a write
            // at 1970-01-01T00:00:05Z gives 5000.
            stamp = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        // A matching stamp means this crash was already logged; an unreadable marker returns
        // without storing the stamp, so it is tried again later.
        if (stamp == state.Data.ServiceCrashReportedMs || (info = CrashReport.TryRead(path)) is null) return;
        state.Data.ServiceCrashReportedMs = stamp;
        state.Save();
        Analytics.Log(Analytics.CrashEvent, Props(info with { Process = Identifiers.ServiceProcess }));
    }

    /// <summary>
    /// Maps a crash to the three analytics properties: process, kind and where.
    /// </summary>
    private static (string, string)[] Props(CrashInfo i) =>
    [
        (Analytics.PCrashProcess, i.Process),
        (Analytics.PCrashKind, i.Kind),
        (Analytics.PCrashWhere, i.Where),
    ];
}
