/*
 * Runs the host as a Windows service that accepts power broadcasts. It passes each status to
 * EngineController.OnPowerEvent by its enum name, such as "Suspend" or "ResumeAutomatic".
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ServiceProcess;

namespace RalmeRo.Service.Engine;

/// Жизненный цикл службы Windows, передающий движку события питания.
internal sealed class PowerAwareServiceLifetime : WindowsServiceLifetime
{
    private readonly EngineController _engine;

    public PowerAwareServiceLifetime(
        IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        EngineController engine)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _engine = engine;
        // Set in the constructor so power events are enabled before the service is started.
        CanHandlePowerEvent = true;
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        _engine.OnPowerEvent(powerStatus.ToString());
        // Returning true accepts every power request, including a query to suspend.
        return true;
    }
}
