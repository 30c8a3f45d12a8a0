/*
 * Starts the service. It builds a generic host that runs as the Windows service "RalmeRo", logs to
 * the event log under a custom source, forwards its own log records into the native core, and
 * hosts the engine controller and pipe server. Any exception from the host run is recorded before
 * it is rethrown.
 */
using System.Security.Principal;
using RalmeRo.Service.Engine;
using RalmeRo.Service.Ipc;
using RalmeRo.Service.Native;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.EventLog;

internal static class Program
{
    static async Task Main(string[] args)
    {
        ServiceCrash.Install();

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "RalmeRo";
        });

        builder.Services.Configure<EventLogSettings>(settings =>
        {
            settings.SourceName = "GreenTunnel VPN Service";
        });

        builder.Logging.AddProvider(new CoreDebugLogProvider());
        // Debug and above from RalmeRo categories reach the provider; its loggers still drop Trace
        // and forward only while the core's debug log is active.
        builder.Logging.AddFilter<CoreDebugLogProvider>("RalmeRo", LogLevel.Debug);

        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Only under the service control manager; console runs keep the default lifetime.
            builder.Services.AddSingleton<IHostLifetime, PowerAwareServiceLifetime>();
        }

        builder.Services.AddSingleton<NativeCore>();
        builder.Services.AddSingleton<EngineController>();
        // Resolving through the factory makes the hosted service the same EngineController
        // singleton that other services receive, not a second instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EngineController>());
        builder.Services.AddHostedService<PipeServer>();

        try
        {
            await builder.Build().RunAsync().ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            // Rethrowing after recording keeps the failure visible as a non-zero exit.
            ServiceCrash.Record(ex);
            throw;
        }
    }
}
