namespace RalmeRo.Contracts;

/// <summary>
/// Known values of the Settings -> engine_fallback wire field (the reason
/// the engine selected an effective mode different from launch/logical.mode).
/// The key rides on the existing Settings.engine_fallback channel; its
/// presence, not a version handshake, tells an older UI/core to ignore it.
/// Any other value is displayed verbatim.
/// </summary>
public static class ModeFallbacks
{
    /// <summary>The auto-selected WinDivert -> wintun switch.</summary>
    public const string WintunUnavailable = "wintun_unavailable";

    /// <summary>
    /// Strict enqueue/translate/forward failure on a shared per-mode adapter
    /// (wintun/proxy/pf): the reliability supervisor tore the engine down
    /// and restarted one SUBSTITUTE mode, the minimum config change (an
    /// extra reconnect) that restores this refusal path.
    /// </summary>
    public const string AdapterFailed = "adapter_failed";
}
