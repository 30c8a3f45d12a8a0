using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

/// <summary>Source-generated serializer context for the pipe protocol:
/// snake_case wire names, nulls omitted on write, comments skipped on read.</summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    ReadCommentHandling = JsonCommentHandling.Skip)]
[JsonSerializable(typeof(PipeRequest))]
[JsonSerializable(typeof(PipeMessage))]
[JsonSerializable(typeof(CoreStats))]
[JsonSerializable(typeof(FlowsPage))]
[JsonSerializable(typeof(CoreEvent))]
[JsonSerializable(typeof(ProbeReport))]
public sealed partial class ContractsJsonContext : JsonSerializerContext
{
}
