using System.CodeDom.Compiler;
using Microsoft.Extensions.Logging;

namespace RalmeRo.Service.Native;

/// <summary>
/// Forwards the service's own log records (categories under
/// <c>RalmeRo.</c>, except the core's) into the native core's log
/// through <see cref="NativeCore.HostLog"/>, while
/// <see cref="NativeCore.DebugLogActive"/> is set.
/// </summary>
[ProviderAlias("CoreDebugLog")]
internal sealed class CoreDebugLogProvider : ILoggerProvider
{
    /// <summary>Category of forwarded core records; excluded from the bridge
    /// below so the managed side never loops them back.</summary>
    public const string CoreCategory = "RalmeRo.Core";
    private const string Prefix = "RalmeRo.";

    /// <summary>
    /// The core's own category gets NullLogger, to avoid a loop: core → CoreLogForwarder → this
    /// provider → HostLog → core.
    /// </summary>
    public ILogger CreateLogger(string categoryName) =>
        categoryName.StartsWith(Prefix, StringComparison.Ordinal) && categoryName != CoreCategory
            ? new HostLogger(ShortName(categoryName))
            : NullLogger.Instance;

    /// <summary>
    /// Category <c>RalmeRo.Service.Native.NativeCore</c> renders as
    /// <c>NativeCore</c>, <c>RalmeRo.Service.Engine.EngineController</c>
    /// as <c>EngineController</c>.
    /// </summary>
    private static string ShortName(string category)
    {
        int dot = category.LastIndexOf('.');
        // Every forwarded category contains a dot, because of Prefix.
        return dot < 0 ? category : category[(dot + 1)..];
    }

    /// <summary>ILogger level → the core's log level (0 = error … 4 = trace).</summary>
    internal static int CoreLevel(LogLevel level) => level switch
    {
        LogLevel.Critical or LogLevel.Error => 0, // Error
        LogLevel.Warning => 1,
        LogLevel.Information => 2,
        LogLevel.Debug => 3,
        _ => 4, // Trace
    };

    /// <summary>
    /// Loggers hold no resources, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }

    private sealed class HostLogger(string name) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) =>
            logLevel is not (LogLevel.None or LogLevel.Trace) && NativeCore.DebugLogActive;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The check is repeated because callers may log without calling IsEnabled first.
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            // Only the exception's type and message are forwarded, not its stack trace.
            if (exception is not null) message = $"{message} ({exception.GetType().Name}: {exception.Message})";
            NativeCore.HostLog(CoreLevel(logLevel), $"{name}: {message}");
        }
    }

    /// <summary>Logger for categories that are not forwarded.</summary>
    private sealed class NullLogger : ILogger
    {
        public static readonly NullLogger Instance = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => false;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
        }
    }
}

/// <summary>
/// Emits the native core's log records through the standard ILogger
/// pipeline under the <c>RalmeRo.Core</c> category.
/// </summary>
internal sealed partial class CoreLogForwarder
{
    private readonly ILogger _logger;

    public CoreLogForwarder(ILoggerFactory factory)
    {
        // This must equal CoreCategory exactly, or the provider would forward these records back
        // into the core.
        _logger = factory.CreateLogger(CoreDebugLogProvider.CoreCategory);
    }

    public void Log(LogLevel level, string message) => LogCore(level, message);

    /// <summary>
    /// The level comes with each call instead of being fixed on the attribute.
    /// </summary>
    [LoggerMessage(Message = "[core] {Message}")]
    private partial void LogCore(LogLevel level, string message);
}
