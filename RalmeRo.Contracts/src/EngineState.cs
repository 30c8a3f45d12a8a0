/*
 * Lists the engine's lifecycle states; in JSON each state is written and read as the lowercase
 * string named in its attribute.
 */
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

/// <summary>
/// An unrecognised state string fails to deserialize instead of mapping to a member.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<EngineState>))]
public enum EngineState
{
    [JsonStringEnumMemberName("stopped")]
    Stopped,

    [JsonStringEnumMemberName("starting")]
    Starting,

    [JsonStringEnumMemberName("running")]
    Running,

    [JsonStringEnumMemberName("stopping")]
    Stopping,

    [JsonStringEnumMemberName("error")]
    Error,
}
