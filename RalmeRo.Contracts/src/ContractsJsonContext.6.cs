using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

/// <summary>
/// Source-generated metadata for every type that crosses the named-pipe boundary.
/// Used instead of reflection so the NativeAOT core doesn't have to ship a full
/// reflection-based metadata table.
///
/// Naming: snake_case to match the rest of the contracts protocol.
/// </summary>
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
