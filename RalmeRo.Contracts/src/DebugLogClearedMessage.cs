using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

/// <summary>Core → UI. Sent right after the core has cleared debug.log.</summary>
public sealed record DebugLogClearedMessage(
    [property: JsonPropertyName("deleted")] bool Deleted
) : PipeMessage;
