using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowOutOfOrderMetadataProperties = true)]
[JsonSerializable(typeof(PipeRequest))]
[JsonSerializable(typeof(PipeMessage))]
[JsonSerializable(typeof(CoreStats))]
[JsonSerializable(typeof(FlowsPage))]
[JsonSerializable(typeof(CoreEvent))]
[JsonSerializable(typeof(ProbeReport))]
public sealed partial class ContractsJsonContext : JsonSerializerContext;
