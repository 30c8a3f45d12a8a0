namespace App.Theming
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, WriteIndented = true)]
    [JsonSerializable(typeof(global::RalmeRo.App.Services.AppStateData))]
    [JsonSerializable(typeof(ProbeRequestBody))]
    internal sealed partial class AppJsonContext : JsonSerializerContext
    {
    }
}
