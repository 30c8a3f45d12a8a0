using RalmeRo.Contracts;

namespace RalmeRo.Service.Engine;

/// Перехватчик фатальных сбоев службы: первый сбой оставляет на диске отчёт.
internal static class ServiceCrash
{
    private static int s_recorded;

    public static void Install()
    {
        // Два пути: необработанное исключение потока и незамеченный сбой задачи
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Record(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Record(e.Exception);
    }

    public static void Record(Exception exception)
    {
        // Записывается только первый сбой
        if (Interlocked.Exchange(ref s_recorded, 1) != 0) return;

        var info = CrashReport.FromException(exception, "service", DateTimeOffset.UtcNow);
        CrashReport.TryWrite(Identifiers.ServiceCrashPath, info);
    }
}
