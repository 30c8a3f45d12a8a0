using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

/// <summary>
/// Core → UI. Unsolicited push of a plugin's status, independent of Page.Shown.
/// It arrives right after attach (the initial snapshot of every enabled plugin)
/// and on every transition — including while the plugin page is not open, in
/// which case there was previously no source of the status at all. When the UI
/// holds a subscription its Info/Manifest/Compile are never elided, so its
/// identity cache behaves exactly as it did with Page.Shown replies.
/// Unknown plugin ids are ignored.
/// </summary>
public sealed record PluginStatusMessage(
    [property: JsonPropertyName("plugin")] string Plugin,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("info")] JsonElement? Info = null,
    [property: JsonPropertyName("manifest")] JsonElement? Manifest = null,
    [property: JsonPropertyName("compile")] JsonElement? Compile = null,
    [property: JsonPropertyName("updating"),
     JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Updating = false
) : PipeMessage;
