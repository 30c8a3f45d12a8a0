namespace RalmeRo.App.Services.Live;

/// <summary>
/// The rail's timing, as fractions of the lane: 0.22 → 0.30 GT, 0.55 → 0.62 exit, and the
/// website segment runs on to the end.
/// </summary>
public static class FlowPhases
{
    /// <summary>
    /// Stops sit just before the matching phase begins, for example Exit at 0.54 before ExitIn
    /// 0.55.
    /// </summary>
    public const double GtIn = 0.22, GtOut = 0.30, ExitIn = 0.55, ExitOut = 0.62;

    /// Where the swatch stops on the rail for a given stop.
    public static double GetProgress(FlowStop stop) => stop switch
    {
        FlowStop.None => 1,
        FlowStop.Block or FlowStop.Dns or FlowStop.Gt => 0.21,
        FlowStop.Exit => 0.54,
        _ => 0.84,
    };
}

/// <summary>
/// Engine error kind → flow outcome, and the rail stop and keys for each outcome.
/// </summary>
public static class FlowOutcomes
{
    public static FlowOutcome Of(string action, string? error, string? errorKind)
    {
        // A block wins over any error, and an error with no known kind maps to Other.
        if (action == GtAction.Block) return FlowOutcome.Blocked;
        if (string.IsNullOrEmpty(error)) return FlowOutcome.Ok;
        // The kind is compared against action names too, so a Block kind also maps to Blocked.
        return errorKind switch
        {
            GtErrKind.Dns => FlowOutcome.Dns,
            GtErrKind.Nxdomain => FlowOutcome.Nxdomain,
            GtErrKind.ProxyUnreachable => FlowOutcome.ProxyDown,
            GtErrKind.ProxyTimeout => FlowOutcome.ProxyDown,
            GtErrKind.ProxyAuth => FlowOutcome.ProxyAuth,
            GtErrKind.ProxyDial => FlowOutcome.ProxyRefused,
            GtErrKind.Proxy => FlowOutcome.Proxy,
            GtErrKind.Tunnel => FlowOutcome.Tunnel,
            GtErrKind.Connect => FlowOutcome.Connect,
            GtErrKind.Relay => FlowOutcome.Relay,
            GtAction.Block => FlowOutcome.Blocked,
            GtErrKind.Recovered => FlowOutcome.Ok,
            _ => FlowOutcome.Other,
        };
    }

    /// Where on the lane the failure stops its swatch.
    public static FlowStop Stop(this FlowOutcome o) => o switch
    {
        FlowOutcome.Ok => FlowStop.None,
        FlowOutcome.Blocked => FlowStop.Block,
        FlowOutcome.Dns or FlowOutcome.Nxdomain => FlowStop.Dns,
        FlowOutcome.ProxyDown or FlowOutcome.ProxyAuth or FlowOutcome.ProxyRefused
            or FlowOutcome.Proxy or FlowOutcome.Tunnel => FlowStop.Exit,
        FlowOutcome.Connect or FlowOutcome.Relay => FlowStop.Website,
        _ => FlowStop.Gt,
    };

    /// <summary>
    /// Blocked is a deliberate outcome, not a failure.
    /// </summary>
    public static bool IsError(this FlowOutcome o) => o is not (FlowOutcome.Ok or FlowOutcome.Blocked);

    /// <summary>Display key for an outcome.</summary>
    public static string Key(this FlowOutcome o) => o switch
    {
        FlowOutcome.Blocked => GtAction.Block,
        FlowOutcome.Dns => GtErrKind.Dns,
        FlowOutcome.Nxdomain => GtErrKind.Nxdomain,
        FlowOutcome.ProxyDown => GtErrKind.ProxyRelay,
        FlowOutcome.ProxyAuth => GtErrKind.ProxyAuth,
        FlowOutcome.ProxyRefused => GtErrKind.ProxyDial,
        FlowOutcome.Proxy => GtErrKind.Proxy,
        FlowOutcome.Tunnel => GtErrKind.Tunnel,
        FlowOutcome.Connect => GtErrKind.Connect,
        FlowOutcome.Relay => GtErrKind.Relay,
        _ => GtErr.OtherKey,
    };

    /// Hint key for an outcome; null when there is none.
    public static string? HintKey(this FlowOutcome o) => o switch
    {
        FlowOutcome.Blocked => GtAction.Block,
        FlowOutcome.Dns => GtErrKind.Dns,
        FlowOutcome.Nxdomain => GtErrKind.Nxdomain,
        FlowOutcome.ProxyDown or FlowOutcome.ProxyAuth or FlowOutcome.Proxy => GtErrKind.Proxy,
        FlowOutcome.ProxyRefused => GtErrKind.ProxyDial,
        FlowOutcome.Tunnel => GtErrKind.Tunnel,
        FlowOutcome.Connect or FlowOutcome.Relay => GtErrKind.Website,
        _ => null,
    };
}

/// <summary>
/// Where a flow goes out. Lane 0 = no outbound; lane 1 = proxy; lane 2 = tunnel.
/// Lock comes from the matching proxy profile's encryption.
/// </summary>
public readonly record struct FlowExit(int Lane, bool Lock)
{
    /// <summary>
    /// Without a matching profile the lane is guessed from the error kind and the lock is off; with
    /// one, the profile decides both.
    /// </summary>
    public static FlowExit Of(string? outbound, string? errorKind, IEnumerable<RalmeRo.App.Services.Routing.ProxyProfile> profiles)
    {
        if (outbound is null) return new FlowExit(0, false);
        var p = profiles.FirstOrDefault(profile => profile.Id == outbound);
        // An outbound id that matches no profile still counts as going out, so it never falls back
        // to lane 0.
        if (p is null) return new FlowExit(errorKind == GtErrKind.Tunnel ? 2 : 1, false);
        return new FlowExit(p.IsTunnel ? 2 : 1, p.IsEncrypted);
    }
}
