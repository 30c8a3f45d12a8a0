using System.Globalization;
using RalmeRo.App.Services;
using RalmeRo.Contracts;

namespace RalmeRo.App.ViewModels;

/// <summary>The user-facing buckets for a flow.</summary>
public enum FlowKind
{
    Desync,
    Direct,
    Blocked,
    Error,
}

/// <summary>
/// Everything the app has to say about a flow, in one place.
/// <para>The flows come from the worker's wire vocabulary (<see cref="Verdict" />), which is tidy for
/// developers and opaque to everyone else. This works out, for one flow, which of four things happened to
/// it, what to call it and how to show it - so no screen of ours invents its own answer, and a verdict the
/// user cannot read is mapped here once, not on every screen.</para>
/// </summary>
public static class FlowInfo
{
    /// <summary>Good → danger, the order the filter chips are drawn in.</summary>
    public static IReadOnlyList<FlowKind> AllKinds { get; } =
        [FlowKind.Desync, FlowKind.Direct, FlowKind.Blocked, FlowKind.Error];

    public static FlowKind Kind(FlowRecord f)
    {
        // Drop is checked first, so a dropped flow counts as Blocked even when it also carries an
        // error. Error then wins over Proxy, so a failed desync shows as Error, not Desync.
        if (f.Action == Verdict.Drop) return FlowKind.Blocked;
        if (!string.IsNullOrEmpty(f.Error)) return FlowKind.Error;
        // Every verdict other than Drop and Proxy lands in Direct.
        return f.Action == Verdict.Proxy ? FlowKind.Desync : FlowKind.Direct;
    }

    /// <summary>The name of whatever the flow was going to: the host, or - failing that - the SNI. Null when neither is known.</summary>
    public static string? Domain(FlowRecord f)
    {
        if (!string.IsNullOrEmpty(f.Host)) return f.Host;
        if (!string.IsNullOrEmpty(f.Sni)) return f.Sni;
        return null;
    }

    /// <summary>What to call it: the host/SNI when there is one, otherwise the address.</summary>
    public static string Title(FlowRecord f) => Domain(f) ?? (string.IsNullOrEmpty(f.DstIp) ? Strings.Unknown : f.DstIp);

    /// <summary>
    /// Negative counters are clamped to zero so they cannot cancel out the other direction.
    /// </summary>
    public static long TotalBytes(FlowRecord f) => Math.Max(0, f.BytesUp) + Math.Max(0, f.BytesDown);

    /// <summary><c>ip:port</c>, or <c>[ip]:port</c> for an IPv6 address (the bracket is what makes the port unambiguous). Null if there is no address to show.</summary>
    public static string? Address(FlowRecord f)
    {
        if (string.IsNullOrEmpty(f.DstIp)) return null;
        // Only IPv6 addresses contain a colon, so it is what decides whether brackets are needed.
        return f.DstIp.Contains(':', StringComparison.Ordinal)
            ? $"[{f.DstIp}]:{f.DstPort}"
            : $"{f.DstIp}:{f.DstPort}";
    }

    /// <summary>Whether the worker gave the flow the reason that marks it as known to be safe.</summary>
    public static bool KnownSafe(FlowRecord f) => f.Reason == Reason.Safe;

    /// <summary>Whether the flow looks as if the other side rejected it: it errored, fell back, needed retransmits, or was desynced and closed without any data coming back.</summary>
    public static bool LooksRejected(FlowRecord f)
    {
        // Only desynced flows count here. A direct flow that got nothing back is not flagged by
        // this rule.
        var noData = f.Action == Verdict.Proxy && f.BytesDown == 0 &&
            (f.Close is "unreplied" or "rst");
        // A null Retries fails the pattern, so only a reported count above zero flags the flow.
        return !string.IsNullOrEmpty(f.Error) || !string.IsNullOrEmpty(f.Fallback) || (f.Retries is > 0) || noData;
    }

    /// <summary>The program a flow belongs to, grouped on its stable key - the full path, where the worker reported one.</summary>
    public static string AppKey(FlowRecord f) => f.App ?? "";

    /// <summary>The name a flow is grouped under.</summary>
    public static string AppName(FlowRecord f) => AppLabel(AppKey(f));

    /// <summary>What to call a flow's program: the catalog's name for it, or the "unknown" label when nothing was reported.</summary>
    public static string AppLabel(string key) =>
        key.Length == 0 ? Strings.Get("Apps.Unknown") : AppCatalog.Name(key);

    /// <summary>Up to three names joined together, followed by "+N" for the ones left out.</summary>
    public static string Top3(IEnumerable<string> names)
    {
        var list = names.ToList();
        // Take(3) copes with shorter lists. Two names are simply joined with no "+N".
        var shown = string.Join(AppCatalog.Separator, list.Take(3));
        return list.Count <= 3 ? shown : $"{shown} +{list.Count - 3}";
    }

    /// <summary>Whether a flow matches the search box (<c>""</c> or all-space matches everything): the destination port exactly, or - ignoring case - the host, SNI, address, app key or the app's display name.</summary>
    public static bool Matches(FlowRecord f, string query)
    {
        var q = query.Trim();
        // The port must match exactly, so "44" does not match 443. It is formatted invariantly, so
        // the culture never changes the digits.
        if (q.Length == 0 || q == f.DstPort.ToString(CultureInfo.InvariantCulture)) return true;
        return ContainsIgnoreCase(f.Host, q) || ContainsIgnoreCase(f.Sni, q) || ContainsIgnoreCase(f.DstIp, q) || ContainsIgnoreCase(f.App, q)
            || (!string.IsNullOrEmpty(f.App) && ContainsIgnoreCase(AppCatalog.Name(f.App), q));
    }

    internal static bool ContainsIgnoreCase(string? value, string q) =>
        value is not null && value.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>The resource key of a readable explanation for a failed flow, worked out from its error kind or the worker's error text - or <c>null</c> when no rule matches.</summary>
    public static string? HumanErrorKey(FlowRecord f)
    {
        // The error kind is trusted before the text. Either kind maps to the elevation message
        // whatever the error says.
        if (f.ErrorKind == FlowErrors.KindResolve || f.ErrorKind == FlowErrors.KindCorrected)
            return "FlowErrors.Elevation";
        // The text is lowercased, so every phrase below must be written in lowercase to ever
        // match.
        var error = (f.Error ?? "").ToLowerInvariant();
        if (error.Contains("either local classifier did not find the k", StringComparison.Ordinal)
            || error.Contains("unexpected modern traffic on this port", StringComparison.Ordinal)) return "FlowErrors.ClassifierMiss";
        if (error.Contains("refused the network policy desync needs", StringComparison.Ordinal)) return "FlowErrors.FilterRefused";
        // The order matters when several phrases appear. A timeout phrase wins over the instance
        // and elevation rules below it.
        if (error.Contains("unreplied", StringComparison.Ordinal) || error.Contains("timed out", StringComparison.Ordinal) || error.Contains("did not arrive", StringComparison.Ordinal)) return "FlowErrors.Timeout";
        if (error.Contains("already running", StringComparison.Ordinal) || error.Contains("single instance", StringComparison.Ordinal)) return "FlowErrors.AlreadyRunning";
        // The kind constant is searched in lowercased text, so it only matches here if the
        // constant itself is lowercase.
        if (error.Contains(FlowErrors.KindResolve, StringComparison.Ordinal) || error.Contains("administrator", StringComparison.Ordinal)) return "FlowErrors.Elevation";
        return null;
    }

    /// <summary>What to put on a failed flow's line: the matched sentence, or - failing that - the worker's own <see cref="FlowRecord.Error" />, or an empty string when it had none either.</summary>
    public static string ErrorText(FlowRecord f) => HumanErrorKey(f) is { } k ? Strings.Get(k) : f.Error ?? "";

    public static string LabelKey(FlowKind kind) => kind switch
    {
        FlowKind.Desync => Strings.KeyFlowKindDesync,
        FlowKind.Direct => Strings.KeyFlowKindDirect,
        FlowKind.Blocked => Strings.KeyFlowKindBlocked,
        _ => Strings.KeyFlowKindError,
    };

    public static string ExplainKey(FlowKind kind) => kind switch
    {
        FlowKind.Desync => Strings.KeyFlowExplainDesync,
        FlowKind.Direct => Strings.KeyFlowExplainDirect,
        FlowKind.Blocked => Strings.KeyFlowExplainBlocked,
        _ => Strings.KeyFlowExplainError,
    };

    /// <summary>The mark printed at the start of this flow type's line.</summary>
    public static string Glyph(FlowKind kind) => kind switch
    {
        FlowKind.Desync => "✓",
        FlowKind.Direct => "●",
        FlowKind.Blocked => "x",
        _ => "!",
    };

    public static bool IsDanger(FlowKind kind) => kind is FlowKind.Blocked or FlowKind.Error;

    /// <summary>A byte count as users tend to read them: 84 B, 1.4 kB, 3.2 MB.</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "kB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var unit = 0;
        // Units stop at TB. Larger values stay in TB, e.g. 5e15 bytes shows as "5000 TB".
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        // Bytes never get a decimal. Values of 100 or more drop it too. For example, 3 200 000
        // becomes "3.2 MB" and 150 000 becomes "150 kB".
        var format = unit == 0 || value >= 100 ? "0" : "0.0";
        // The non-breaking space keeps the number and its unit on the same line.
        return value.ToString(format, CultureInfo.CurrentCulture) + "\u00a0" + units[unit];
    }

    /// <summary>A flow's own clock (Unix seconds), in this user's time, in the given format; empty when the time is missing or out of range.</summary>
    public static string Clock(long unixSeconds, string format)
    {
        // Zero or negative means the worker sent no time. It shows as empty rather than as 1970.
        if (unixSeconds <= 0) return "";
        try
        {
            // Seconds beyond what DateTimeOffset can hold throw. They are caught below and
            // shown as empty.
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString(format, CultureInfo.CurrentCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "";
        }
    }

    /// <summary>Turns the worker's chain string - <c>tcp-split(1)+tcp-disorder(2)+fake-ttl(4)</c> - into words: the method's name and, where it has one, how strongly it is applied. An unrecognised piece keeps its own name.</summary>
    public static string DescribeChain(string chain)
    {
        var pieces = new List<string>();
        foreach (var raw in Steps(chain))
        {
            var open = raw.IndexOf('(', StringComparison.Ordinal);
            var method = (open < 0 ? raw : raw[..open]).Trim();
            // The amount is everything after the first "(" with trailing ")" removed. For example,
            // "tcp-split(1)" gives "1".
            var amount = open < 0 ? "" : raw[(open + 1)..].TrimEnd(')');
            // An empty step, as from "a++b" or a bare "(2)", is skipped.
            if (method.Length == 0) continue;
            // The method name doubles as the fallback, so an unknown method still shows its raw
            // name.
            var name = Strings.Get("Method." + method, method);
            pieces.Add(amount.Length == 0 ? name : name + " (" + amount + ")");
        }
        // When nothing usable was found, the raw chain comes back unchanged. An empty chain stays
        // empty.
        return pieces.Count == 0 ? chain : string.Join(", ", pieces);
    }

    /// <summary>Splits a chain on its <c>+</c>, but only the top-level ones: a <c>+</c> inside parentheses belongs to a step's argument, not to the chain.</summary>
    private static List<string> Steps(string chain)
    {
        var steps = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < chain.Length; i++)
        {
            switch (chain[i])
            {
                case '(': depth++; break;
                // Depth may go negative on a stray ")". The <= 0 test below keeps "+" splitting
                // after it rather than swallowing the rest of the chain.
                case ')': depth--; break;
                case '+' when depth <= 0:
                    steps.Add(chain[start..i]);
                    start = i + 1;
                    break;
            }
        }
        // The tail after the last "+" is always added. An empty chain therefore yields one empty
        // step, which the caller skips.
        steps.Add(chain[start..]);
        return steps;
    }
}
