namespace RalmeRo.Contracts;

/// <summary>
/// Well-known plugin ids used by specific wire messages that are not tied to a
/// client object (see PluginActionRequest.Plugin / PluginActionParams.Plugin).
/// </summary>
public static class PluginIds
{
    /// <summary>
    /// Matches the plugin field of actions that have no client object.
    /// </summary>
    public const string Scam = "gt.scam";
}
