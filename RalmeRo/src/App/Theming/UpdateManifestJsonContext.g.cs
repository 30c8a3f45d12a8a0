namespace App.Theming
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RalmeRo.App.Services.UpdateManifest))]
    internal sealed partial class UpdateManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
