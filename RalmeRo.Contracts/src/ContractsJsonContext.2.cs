using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

// Source-generation context.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip)]
[JsonSerializable(typeof(PipeRequest))]
[JsonSerializable(typeof(PipeMessage))]
[JsonSerializable(typeof(CoreStats))]
[JsonSerializable(typeof(FlowsPage))]
[JsonSerializable(typeof(CoreEvent))]
[JsonSerializable(typeof(ProbeReport))]
public sealed partial class ContractsJsonContext : JsonSerializerContext;
