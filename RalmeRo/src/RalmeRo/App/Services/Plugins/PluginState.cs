/*
 * Turns a plugin status message into the flat values one card is drawn from. From reads the info
 * result and then the compile result, taking entry count and update time from the first successful
 * result that carries each one. It takes the source name, homepage, report link and license from
 * the manifest. Small private readers turn wrong-typed, negative, empty or non-https values into
 * null, so a malformed field shows as absent instead of throwing. CompileSucceeded uses the same
 * success test.
 */
using RalmeRo.Contracts;

namespace RalmeRo.App.Services.Plugins;

/// <summary>
/// What the page needs to draw one card — produced from the status the service sends.
/// </summary>
public sealed record PluginState(
    string Id,
    bool Enabled,
    long? Entries,
    DateTimeOffset? UpdatedAt,
    string? SourceName,
    Uri? Homepage,
    string? License,
    Uri? ReportUrl,
    bool Updating)
{
    /// <summary>Reads a status message.</summary>
    public static PluginState From(PluginStatusMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The first source that succeeded supplies each value.
        long? entries = null;
        DateTimeOffset? updatedAt = null;
        // Info is read before Compile, and the ??= and null checks keep the first value found.
        // With info entries 1200 and compile entries 1300 the card shows 1200. A successful result
        // that lacks a field leaves it for the next one.
        foreach (var source in new[] { message.Info, message.Compile })
        {
            // A null element, a non-object, or an object whose ok is not the JSON literal true is
            // skipped.
            if (source is not { ValueKind: System.Text.Json.JsonValueKind.Object } result
                || !Succeeded(result))
                continue;

            entries ??= Int(result, "entries");
            // updated_at is Unix seconds, so 0 becomes 1970-01-01 UTC. Negative numbers were
            // already turned into null by Int.
            if (updatedAt is null && Int(result, "updated_at") is { } at)
                updatedAt = DateTimeOffset.FromUnixTimeSeconds(at);
        }

        string? sourceName = null;
        Uri? homepage = null;
        Uri? report = null;
        string? license = null;
        if (message.Manifest is { ValueKind: System.Text.Json.JsonValueKind.Object } manifest)
        {
            // Only the first entry of sources supplies the name.
            if (manifest.TryGetProperty("sources", out var sources)
                && sources.ValueKind == System.Text.Json.JsonValueKind.Array
                && sources.GetArrayLength() > 0
                && sources[0].ValueKind == System.Text.Json.JsonValueKind.Object)
                sourceName = Text(sources[0], "name");

            homepage = Uri(Text(manifest, "homepage"));
            report = Uri(Text(manifest, "report_url"));
            license = Text(manifest, "license");
        }

        return new PluginState(message.Plugin, message.Enabled, entries, updatedAt,
            sourceName, homepage, license, report, message.Updating);
    }

    /// <summary>True when a compile result reports success.</summary>
    public static bool CompileSucceeded(System.Text.Json.JsonElement? compile) =>
        compile is { ValueKind: System.Text.Json.JsonValueKind.Object } result && Succeeded(result);

    /// <summary>
    /// Only the literal true counts; a string "true" or the number 1 does not.
    /// </summary>
    private static bool Succeeded(System.Text.Json.JsonElement result) =>
        result.TryGetProperty("ok", out var value)
        && value.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Fractions, numbers too large for a long, and negatives all give null.
    /// </summary>
    private static long? Int(System.Text.Json.JsonElement result, string name) =>
        result.TryGetProperty(name, out var value)
        && value.ValueKind == System.Text.Json.JsonValueKind.Number
        && value.TryGetInt64(out var number)
        && number >= 0
            ? number
            : null;

    private static string? Text(System.Text.Json.JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            && value.GetString() is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Relative, malformed or missing links give null, and so does any absolute link whose scheme
    /// is not https, such as http.
    /// </summary>
    private static Uri? Uri(string? value) =>
        System.Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == System.Uri.UriSchemeHttps
            ? uri
            : null;
}
