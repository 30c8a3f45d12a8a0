using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RalmeRo.Contracts;

// Source-generated JSON context for the pipe messages.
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
public sealed partial class ContractsJsonContext : JsonSerializerContext;
