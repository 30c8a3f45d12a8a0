using System;
using System.IO;
using RalmeRo.Contracts;

namespace RalmeRo.App.Services;

/// <summary>The capturing half: an unhandled exception becomes the crash marker SendPending reads.</summary>
public static partial class CrashReporter
{
    /// <summary>
    /// Writes the exception's crash marker (AppState.CrashPath) and, for the process's first crash,
    /// tries to send it at once, waiting at most ImmediateSendLimit; once sent, the marker goes.
    /// An exception seen by more than one hook is captured once.
    /// </summary>
    public static void Capture(Exception exception)
    {
        int count;
        lock (Gate)
        {
            if (ReferenceEquals(exception, s_last)) return;
            s_last = exception;
            count = ++s_count;
        }
        var path = AppState.CrashPath();
        // The marker is written before anything is sent, so a process that dies now still reports
        // the crash at the next launch.
        var info = CrashReport.FromException(exception, CrashReport.ProcessApp, DateTimeOffset.UtcNow);
        var written = CrashReport.TryWrite(path, info);
        if (count > 1) return;
        Analytics.Log(Analytics.CrashEvent, Props(info));
        try
        {
            var send = Analytics.FlushAsync();
            if (send.Wait(ImmediateSendLimit) && send.Result && written) File.Delete(path);
        }
        catch (Exception ex) when (ex is AggregateException or IOException or UnauthorizedAccessException) { }
    }
}
