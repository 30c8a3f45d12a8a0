/*
 * Defines the request records read from the pipe. Each is deserialized through PipeRequest into
 * the sealed record named by its "type" string. Every request carries an Id from the base. Records
 * with no body carry nothing but that discriminator. Free-form payloads are kept as JsonElement
 * instead of typed records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

/// <summary>
/// Requests are read through this base type; each "type" string must stay unique and match what
/// both ends expect.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type"),
 JsonDerivedType(typeof(StartRequest), "start"),
 JsonDerivedType(typeof(StopRequest), "stop"),
 JsonDerivedType(typeof(StatusRequest), "status"),
 JsonDerivedType(typeof(StatsRequest), "stats"),
 JsonDerivedType(typeof(FlowsRequest), "flows"),
 JsonDerivedType(typeof(ProbeRequest), "probe"),
 JsonDerivedType(typeof(SetConfigRequest), "set_config"),
 JsonDerivedType(typeof(ReloadRequest), "reload"),
 JsonDerivedType(typeof(ReconnectRequest), "reconnect"),
 JsonDerivedType(typeof(OutboundTestRequest), "outbound_test"),
 JsonDerivedType(typeof(OutboundParseRequest), "outbound_parse"),
 JsonDerivedType(typeof(DomainCheckRequest), "domain_check"),
 JsonDerivedType(typeof(SetStartupRequest), "set_startup"),
 JsonDerivedType(typeof(PauseRequest), "pause"),
 JsonDerivedType(typeof(ResumeRequest), "resume"),
 JsonDerivedType(typeof(DebugLogClearRequest), "debug_log_clear"),
 JsonDerivedType(typeof(PluginStatusRequest), "plugin_status"),
 JsonDerivedType(typeof(PluginSetRequest), "plugin_set"),
 JsonDerivedType(typeof(PluginUpdateRequest), "plugin_update")]
public abstract record PipeRequest
{
    /// <summary>
    /// Defaults to 0 when the JSON omits it.
    /// </summary>
    public int Id { get; init; }
}

public sealed record StartRequest : PipeRequest;

public sealed record StopRequest : PipeRequest;

public sealed record StatusRequest : PipeRequest;

public sealed record StatsRequest : PipeRequest;

public sealed record FlowsRequest : PipeRequest
{
    /// <summary>
    /// Both fields are unsigned, so a negative JSON number fails deserialization instead of
    /// wrapping.
    /// </summary>
    public ulong AfterId { get; init; }
    public uint Max { get; init; }
}

public sealed record ProbeRequest : PipeRequest
{
    /// <summary>
    /// This is not nullable. If the property is omitted it stays default(JsonElement), whose
    /// ValueKind is Undefined.
    /// </summary>
    public JsonElement Request { get; init; }
}

public sealed record SetConfigRequest : PipeRequest
{
    /// <summary>
    /// This is nullable, unlike ProbeRequest.Request, so an omitted config gives null.
    /// </summary>
    public JsonElement? Config { get; init; }
}

public sealed record ReloadRequest : PipeRequest;

public sealed record ReconnectRequest : PipeRequest;

public sealed record OutboundTestRequest : PipeRequest
{
    public System.Text.Json.JsonElement Outbound { get; init; }
    /// <summary>
    /// It has no initializer, unlike the other string properties here, so it is null when omitted.
    /// </summary>
    public string Target { get; init; }
}

public sealed record OutboundParseRequest : PipeRequest
{
    /// <summary>
    /// The "" default means an omitted property gives an empty string instead of null.
    /// </summary>
    public string Text { get; init; } = "";
}

public sealed record DomainCheckRequest : PipeRequest
{
    public string Entry { get; init; } = "";
}

public sealed record SetStartupRequest : PipeRequest
{
    /// <summary>
    /// False when omitted.
    /// </summary>
    public bool StartOnBoot { get; init; }
}

public sealed record PauseRequest : PipeRequest
{
    /// <summary>
    /// Null when omitted.
    /// </summary>
    public DateTimeOffset? Until { get; init; }
}

public sealed record ResumeRequest : PipeRequest;

public sealed record DebugLogClearRequest : PipeRequest;

public sealed record PluginStatusRequest : PipeRequest
{
    /// <summary>
    /// Defaults to an empty string when omitted.
    /// </summary>
    public string Plugin { get; init; } = "";
}

public sealed record PluginSetRequest : PipeRequest
{
    public string Plugin { get; init; } = "";
    /// <summary>
    /// False when omitted.
    /// </summary>
    public bool Enabled { get; init; }
}

public sealed record PluginUpdateRequest : PipeRequest
{
    /// <summary>
    /// Defaults to an empty string when omitted.
    /// </summary>
    public string Plugin { get; init; } = "";
}
