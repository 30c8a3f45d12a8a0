using System.Linq;
using System.Text.Json;

namespace RalmeRo.App.Services.Domains;

/// <summary>
/// Host entry handling for the split-routing manager: exact hosts, wildcard
/// patterns, multi-line/comma paste, entry checks.
/// Stateless; the manager owns lists and sync.
/// </summary>
public static class DomainEntries
{
    public const int MaxLength = 255;

    /// <summary>An entry containing this marker is never a pattern.</summary>
    private const string NonPatternMarker = "<non-pattern-marker>";

    /// <summary>True for wildcard entries (<c>*x*</c>, suffix search, regex),
    /// never touched by exact-domain normalization.</summary>
    public static bool IsPattern(string input)
    {
        // Null input counts as empty, so this never throws.
        var trimmed = (input ?? "").Trim();
        // The marker check runs before every other test, so it wins even over a leading slash.
        if (trimmed.Contains(NonPatternMarker, System.StringComparison.Ordinal))
            return false;
        // A leading slash marks a regex entry, which is always a pattern.
        if (trimmed.StartsWith('/'))
            return true;
        // Only one leading "*." is stripped, and it alone does not make a pattern: "*.example.com"
        // gives false, "*.ex*.com" gives true.
        if (trimmed.StartsWith("*.", System.StringComparison.Ordinal))
            trimmed = trimmed[2..];
        return trimmed.Contains('*') || trimmed.Contains('?');
    }

    /// <summary>Read the core's <c>entry_check</c> payload: ok=true with a
    /// rule is a live rule, ok=true without one is no answer, ok=false carries
    /// a reason. Null = not an answer.</summary>
    public static DomainEntryCheck ParseResult(JsonElement result)
    {
        // Anything other than an object with a boolean ok gives null, including ok sent as the
        // string "true".
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty(DomainCheckKeys.DomainEntry.Ok, out var okEl)
            || okEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return null;
        if (okEl.GetBoolean())
        {
            // ok=true without a non-empty string rule gives null, the same as no answer.
            return result.TryGetProperty(DomainCheckKeys.DomainEntry.Rule, out var ruleEl)
                   && ruleEl.ValueKind == JsonValueKind.String
                   && ruleEl.GetString() is { Length: > 0 } rule
                ? new(Rule: rule)
                : null;
        }
        string reason = result.TryGetProperty(DomainCheckKeys.DomainEntry.Reason, out var reasonEl)
                        && reasonEl.ValueKind == JsonValueKind.String
            ? reasonEl.GetString()
            : null;
        // ok=false always gives a non-null check; a whitespace-only or non-string reason leaves
        // Reason null.
        return new(Reason: string.IsNullOrWhiteSpace(reason) ? null : reason.Trim());
    }

    /// <summary>Offline mirror of the core entry check for add-time preview:
    /// <c>/regex/</c> needs a body; other entries, after the optional
    /// <c>*.</c> suffix marker, need at least two non-empty labels made of
    /// letters, digits and <c>*?_-</c>.</summary>
    public static DomainEntryCheck LocalCheck(string input)
    {
        var trimmed = (input ?? "").Trim();
        // An empty or over-long entry gives an empty check with neither rule nor reason.
        if (trimmed.Length == 0 || trimmed.Length > MaxLength)
            return new();
        // "/x/" (length 3) is the shortest accepted regex; "//" is rejected. Regex entries keep
        // their case.
        if (trimmed.StartsWith('/'))
            return trimmed.Length > 2 && trimmed.EndsWith('/')
                ? new(Rule: trimmed)
                : new();
        var lower = trimmed.ToLowerInvariant();
        // The suffix marker is not put back into the returned rule: "*.Example.COM" gives
        // "example.com".
        if (lower.StartsWith("*.", System.StringComparison.Ordinal))
            lower = lower[2..];
        // Outer dots are dropped, so "example.com." passes, but an inner empty label as in "a..b"
        // still fails.
        lower = lower.Trim('.');
        var labels = lower.Split('.');
        // A single label such as "localhost" fails, and so does any non-ASCII letter.
        if (labels.Length >= 2 && labels.All(label => label.Length > 0
            && label.All(c => char.IsAsciiLetterOrDigit(c) || c is '*' or '-' or '?' or '_')))
            return new(Rule: lower);
        return new();
    }

    /// <summary>Storage-side cleanup for a stored entry: pattern entries on
    /// their own rules (length check, no lower-casing), exact hosts through
    /// the injected normalizer; null drops the entry.</summary>
    public static string CleanStored(
        string entry,
        System.Func<string, string> normalizeDomain)
    {
        // This throws even when the entry is a pattern and the normalizer would not be called.
        System.ArgumentNullException.ThrowIfNull(normalizeDomain);
        // A null entry is not a pattern, so null reaches the normalizer.
        if (IsPattern(entry))
        {
            var trimmed = entry.Trim();
            // Patterns keep their original case.
            return trimmed.Length is > 0 and <= MaxLength ? trimmed : null;
        }
        return normalizeDomain(entry);
    }

    /// <summary>Adds accept single entries and multi-line/comma-separated
    /// paste; each part trimmed, whitespace/empty dropped. Lines starting with
    /// <c>/</c> are kept whole, other lines are split on comma, space and tab.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> SplitEntries(string text)
    {
        var parts = new System.Collections.Generic.List<string>();
        // The empty pieces left by "\r\n" are dropped here.
        foreach (var line in (text ?? "").Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
                continue;
            // A regex line is kept whole because its body may hold commas or spaces.
            if (trimmed.StartsWith('/'))
                parts.Add(trimmed);
            else
                parts.AddRange(trimmed.Split([',', ' ', '\t'], System.StringSplitOptions.RemoveEmptyEntries));
        }
        return parts;
    }
}
