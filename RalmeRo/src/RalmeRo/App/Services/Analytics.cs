/*
 * Collects usage events into one queue shared under a single lock and leaves sending to
 * FlushAsync, which a timer created in Start calls every 15 seconds and StopAsync calls once more.
 * Logging does nothing unless both build-stamped metadata values are non-blank. Log and LogCounts
 * wrap the caller's parameters, the process-wide session id and a fixed value of 100 into one
 * event object. RequesterRule, HostsImport and Screen are typed front ends over them.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using RalmeRo.App.Services.Domains;
using ResourceKeys = Resources2.ResourceKeys;

namespace RalmeRo.App.Services;

/// <summary>
/// Queues usage events and sends them in batches to the analytics measurement endpoint.
/// Disabled unless the build carries a measurement id and an API secret.
/// </summary>
public static partial class Analytics
{
    private const string Endpoint = "https://www.google-analytics.com/mp/collect";
    private const int MaxEventsPerRequest = 25;

    /// <summary>
    /// Copied from persisted app state in Start, so it stays null while analytics is disabled.
    /// </summary>
    private static string? s_clientId;
    private static Timer? s_timer;
    private static string? s_lastScreen;

    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Both values are read once when the type is first used; the Trim means whitespace-only
    /// metadata counts as blank and keeps IsEnabled false.
    /// </summary>
    private static readonly string MeasurementId = ReadMetadata(ResourceKeys.ir());
    private static readonly string ApiSecret = ReadMetadata(ResourceKeys.iS());
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly object Gate = new();
    private static readonly List<JsonObject> Queue = new();
    private static readonly Dictionary<string, string> UserProperties = new();
    /// <summary>
    /// Unix seconds at type initialisation, so every event from one process carries the same id.
    /// </summary>
    private static readonly long SessionId = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static bool IsEnabled => MeasurementId.Length > 0 && ApiSecret.Length > 0;

    public static string? CurrentScreen => s_lastScreen;

    public static void Start(AppState state)
    {
        if (!IsEnabled) return;

        s_clientId = state.Data.AnalyticsClientId;
        SetUserProperty(ResourceKeys.ik(), ResourceKeys.ib());
        SetUserProperty(ResourceKeys.fY(), ResourceKeys.iL());
        SetUserProperty(ResourceKeys.il(), AppLanguage.Current.Tag);
        // The first tick comes 15 seconds after Start, then every 15 seconds; a disabled build
        // returns earlier and never creates the timer.
        s_timer = new Timer(_ => FlushAsync(), null, FlushInterval, FlushInterval);
    }

    public static void SetUserProperty(string name, string value)
    {
        lock (Gate)
        {
            // A later call with the same name replaces the earlier value. This has no IsEnabled
            // check, so it also runs in a disabled build.
            UserProperties[name] = value;
        }
    }

    public static void Log(string name, params (string Key, string Value)[] parameters)
    {
        if (!IsEnabled) return;

        var eventParams = new JsonObject
        {
            [ResourceKeys.iM()] = SessionId,
            [ResourceKeys.im()] = 100,
        };
        // Caller keys are written after the two defaults, so a parameter with the same key
        // replaces them.
        foreach (var (key, value) in parameters)
            eventParams[key] = value;

        // Only the queue insert is locked; the event object is built outside so the lock is held
        // briefly.
        lock (Gate)
        {
            Queue.Add(new JsonObject
            {
                [ResourceKeys.Hn()] = name,
                [ResourceKeys.iN()] = eventParams,
            });
        }
    }

    public static void RequesterRule(string rule, bool on)
    {
        // Rule strings that are not canonical are dropped without logging anything.
        if (!RequesterRuleEvent.IsCanonical(rule)) return;

        Log(ResourceKeys.@in(),
            (ResourceKeys.iO(), rule),
            (ResourceKeys.io(), on ? ResourceKeys.Fm() : ResourceKeys.FM()));
    }

    public static void HostsImport(int added, int blocked, int skipped) =>
        LogCounts(ResourceKeys.eL(),
            (ResourceKeys.iP(), added),
            (ResourceKeys.hs(), blocked),
            (ResourceKeys.ip(), skipped));

    /// <summary>
    /// Same event shape as Log, but the counts stay JSON numbers instead of strings.
    /// </summary>
    private static void LogCounts(string name, params (string Key, long Value)[] parameters)
    {
        if (!IsEnabled) return;

        var eventParams = new JsonObject
        {
            [ResourceKeys.iM()] = SessionId,
            [ResourceKeys.im()] = 100,
        };
        foreach (var (key, value) in parameters)
            eventParams[key] = value;

        lock (Gate)
        {
            Queue.Add(new JsonObject
            {
                [ResourceKeys.Hn()] = name,
                [ResourceKeys.iN()] = eventParams,
            });
        }
    }

    public static void Screen(string name, bool force = false, bool focus = false, bool confirmed = false)
    {
        // Repeated calls for the screen already shown are dropped unless forced, for example to
        // re-log after a restart of tracking, or when a screen gets the focus back or is confirmed.
        if (!(force || focus || confirmed) && name == s_lastScreen) return;

        s_lastScreen = name;
        Log(ResourceKeys.iQ(), (ResourceKeys.iq(), name), (ResourceKeys.iR(), name));
    }

    public static async Task StopAsync()
    {
        // The timer is disposed first so no scheduled flush starts after the final explicit one.
        s_timer?.Dispose();
        s_timer = null;
        await FlushAsync().ConfigureAwait(false);
    }

    /// <summary>Reads an assembly metadata value stamped in at build time, or the empty fallback.</summary>
    private static string ReadMetadata(string key) =>
        typeof(Analytics).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)
            ?.Value?.Trim() ?? ResourceKeys.Ew();
}
