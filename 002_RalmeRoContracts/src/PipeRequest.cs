namespace RalmeRo.Contracts;

public sealed record ReloadRequest : PipeRequest;

public sealed record ReconnectRequest : PipeRequest;

public sealed record OutboundTestRequest : PipeRequest
{
    /// <summary>
    /// Kept as raw JSON, so its shape is checked only by whoever reads it.
    /// </summary>
    public System.Text.Json.JsonElement Outbound { get; init; }
    /// <summary>
    /// Has no default, so it can be null when the sender omits it.
    /// </summary>
    public string Target { get; init; }
}

public sealed record OutboundParseRequest : PipeRequest
{
    /// <summary>
    /// Defaults to empty, so an omitted field never reaches the reader as null.
    /// </summary>
    public string Text { get; init; } = "";
}

public sealed record DomainCheckRequest : PipeRequest
{
    public string Entry { get; init; } = "";
}

public sealed record SetStartupRequest : PipeRequest
{
    public bool StartOnBoot { get; init; }
}

public sealed record PauseRequest : PipeRequest
{
    /// <summary>
    /// Null leaves the pause open-ended until a resume request arrives.
    /// </summary>
    public DateTimeOffset? Until { get; init; }
}

public sealed record ResumeRequest : PipeRequest;

public sealed record DebugLogClearRequest : PipeRequest;

public sealed record PluginStatusRequest : PipeRequest
{
    public string Plugin { get; init; } = "";
}

public sealed record PluginSetRequest : PipeRequest
{
    public string Plugin { get; init; } = "";
    public bool Enabled { get; init; }
}

public sealed record PluginUpdateRequest : PipeRequest
{
    public string Plugin { get; init; } = "";
}
