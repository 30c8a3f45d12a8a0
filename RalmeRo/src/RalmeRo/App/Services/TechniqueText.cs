using System.Collections.Generic;
using System.Text.Json;

namespace RalmeRo.App.Services;

/// <summary>
/// Renders a strategy/recipe's ordered evasion steps as a one-line,
/// human-readable summary, joining each step's localized technique name and
/// optional parameter.
/// </summary>
public static class TechniqueText
{
    /// <summary>Describes a list of step objects (each
    /// <c>{"op": ..., "pos": <string|number>}</c>); objects without a
    /// string <c>op</c> member are skipped.</summary>
    public static string Describe(IEnumerable<JsonElement> steps)
    {
        // Collected first so the separator goes only between steps, never at either end.
        var parts = new List<string>();
        foreach (var element in steps)
        {
            // Non-object entries, a missing technique, or a non-string one are skipped rather than
            // thrown on, so one malformed step never hides the others.
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty("op", out var techEl)
                || techEl.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var technique = techEl.GetString() ?? "";
            // The raw technique name is the fallback when no localized string exists under its
            // "technique_" key.
            var display = Strings.Get("technique_" + technique, technique);
            // JSON has one number type (no Int/Double split) — a bare number
            // is written out as it appears on the wire.
            string param = element.TryGetProperty("pos", out var paramEl)
                ? paramEl.ValueKind switch
                {
                    JsonValueKind.String => paramEl.GetString() ?? "",
                    JsonValueKind.Number => paramEl.GetRawText(),
                    _ => "",
                }
                : "";
            // An empty or absent param gives just the name; otherwise e.g. "Split (2)".
            parts.Add(param.Length == 0 ? display : $"{display} ({param})");
        }
        // Two steps render as "A · B (3)"; no usable steps gives "".
        return parts.Count == 0 ? "" : string.Join(" · ", parts);
    }

    /// <summary>String overload over a step-dicts JSON array — for callers that
    /// already carry the serialized steps rather than the parsed elements.
    /// Empty/invalid/non-array JSON → "".</summary>
    public static string Describe(string stepsJson)
    {
        try
        {
            // The document is disposed on return, which is safe because the summary is built
            // before the using scope ends.
            using var doc = JsonDocument.Parse(stepsJson);
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? Describe(doc.RootElement.EnumerateArray())
                : "";
        }
        catch (JsonException)
        {
            // Malformed JSON yields "" instead of throwing. Parse also throws
            // ArgumentNullException on null input, which this does not catch.
            return "";
        }
    }
}
