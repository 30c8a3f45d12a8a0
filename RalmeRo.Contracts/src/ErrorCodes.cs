namespace RalmeRo.Contracts;

public static class ErrorCodes
{
    /// <summary>
    /// These strings travel as wire values between UI and core, so changing one breaks an older
    /// peer on the other side.
    /// </summary>
    public const string CoreUnavailable = "core_unavailable";
    public const string CoreStartFailed = "core_start_failed";
    public const string CoreError = "core_error";
    public const string InvalidConfig = "invalid_config";
    public const string BadRequest = "bad_request";
    public const string ReloadFailed = "reload_failed";
    public const string ProbeFailed = "probe_failed";
    public const string NotRunning = "not_running";
    /// <summary>
    /// Unauthorized is distinct from BadRequest: the request parsed but the caller was refused.
    /// </summary>
    public const string Unauthorized = "unauthorized";
    /// <summary>
    /// THIS INSTANCE's engine (hostns) is alive but refusing new connections:
    /// accepted connections never answer the handshake within the engine's
    /// stall window. In-flight flows on it are probably still flowing;
    /// stop-then-start heals only this instance and never fixes the network.
    /// `health` is the ONLY verdict that may surface as network-wide.
    /// </summary>
    public const string EngineStalled = "engine_stalled";
    /// <summary>
    /// Internal is the code for failures that fit no specific code above.
    /// </summary>
    public const string Internal = "internal";
}
