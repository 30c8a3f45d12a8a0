using RalmeRo.Contracts;

namespace RalmeRo.App.Services;

// The engine's flow and event vocabulary (FlowRecord.Action / ErrorKind / Reason, CoreEvent.Type /
// Change), with the display keys the live views build from it.

/// <summary>FlowRecord.Action values.</summary>
public static class Verdict
{
    public const string Direct = "direct";
    public const string Drop = "block";
    public const string Proxy = FlowRecord.ActionBypass;
}

public static class GtAction
{
    public const string Block = Verdict.Drop;
}

/// <summary>FlowRecord.ErrorKind buckets; ProxyRelay and Website only name display keys.</summary>
public static class GtErrKind
{
    public const string Dns = "dns";
    public const string Nxdomain = "nxdomain";
    public const string ProxyUnreachable = "proxy_unreachable";
    public const string ProxyTimeout = "proxy_timeout";
    public const string ProxyAuth = "proxy_auth";
    public const string ProxyDial = "proxy_dial";
    public const string Proxy = "proxy";
    public const string Tunnel = "tunnel";
    public const string Connect = "connect";
    public const string Relay = "relay";
    public const string Recovered = "recovered";
    public const string ProxyRelay = "proxy_relay";
    public const string Website = "website";
}

public static class GtErr
{
    public const string OtherKey = "other";
}

/// <summary>FlowRecord.Reason values.</summary>
public static class Reason
{
    public const string Safe = "safe";
}

/// <summary>Error kinds of a flow the filter could not handle without elevation.</summary>
public static class FlowErrors
{
    public const string KindResolve = "resolve_denied";
    public const string KindCorrected = "corrected";
}

/// <summary>CoreEvent.Type values the Home banner reads.</summary>
public static class CoreEventType
{
    public const string Sni = "sni";
    public const string Dns = "dns";
}

/// <summary>CoreEvent.Change values of a dns event.</summary>
public static class CoreEventChange
{
    public const string AllFail = "all_fail";
    public const string Recovered = "recovered";
}
