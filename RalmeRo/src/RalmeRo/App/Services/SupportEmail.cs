/*
 * Builds a diagnostic support email and opens it through the system's mailto handler. OpenAsync
 * collects version, OS, device, culture, protection state, settings and route kind. TechLines
 * turns each of these into one labelled line, formatting the step chain, DNS provider and route
 * through Chain, Dns and RouteText. Body and MailtoUri then turn those lines into an escaped URI.
 * If launching fails, a resource string is copied to the clipboard and the caller's callback runs.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace RalmeRo.App.Services;

/// <summary>Composes and opens a diagnostic bug report as a prefilled email.</summary>
public static class SupportEmail
{
    public const string Address = "support@helpdesk.example";
    public const string Platform = "Windows";

    /// <summary>
    /// Eleven labelled lines in a fixed order. A null core version falls back to a resource string.
    /// </summary>
    public static IReadOnlyList<string> TechLines(string appVersion, string build, string core, string os,
        string device, string language, string protection, bool bypassAll, string stepsJson, string dnsProviderId,
        bool blockQuic, string? routeKind = null) =>
    [
        Resources2.ResourceKeys.lf() + appVersion + Resources2.ResourceKeys.IO() + build + Resources2.ResourceKeys.Io(),
        Resources2.ResourceKeys.lG() + (core ?? Resources2.ResourceKeys.kE()),
        Resources2.ResourceKeys.lg() + os,
        Resources2.ResourceKeys.lH() + device,
        Resources2.ResourceKeys.lh() + language,
        Resources2.ResourceKeys.lI() + protection,
        Resources2.ResourceKeys.li() + (bypassAll ? Resources2.ResourceKeys.lj() : Resources2.ResourceKeys.lJ()),
        Resources2.ResourceKeys.lK() + Chain(stepsJson),
        Resources2.ResourceKeys.lk() + Dns(dnsProviderId),
        Resources2.ResourceKeys.lL() + (blockQuic ? Resources2.ResourceKeys.io() : Resources2.ResourceKeys.ll()),
        Resources2.ResourceKeys.lM() + RouteText(routeKind),
    ];

    /// <summary>
    /// Empty and null kinds share one fallback, one known kind has its own text, and any other kind
    /// is shown verbatim inside wrapping strings.
    /// </summary>
    public static string RouteText(string? kind) => kind switch
    {
        null or "" => Resources2.ResourceKeys.iL(),
        _ when kind == Resources2.ResourceKeys.KS() => Resources2.ResourceKeys.lm(),
        _ => Resources2.ResourceKeys.lN() + kind + Resources2.ResourceKeys.Io()
    };

    /// <summary>
    /// Every line, including the last, ends with '\n'.
    /// </summary>
    public static string Body(string prompt, string infoTitle, IEnumerable<string> lines)
    {
        var b = new StringBuilder();
        b.Append(prompt).Append(Resources2.ResourceKeys.ln()).Append(infoTitle).Append('\n');
        foreach (var l in lines) b.Append(l).Append('\n');
        return b.ToString();
    }

    /// <summary>
    /// An id missing from DnsProvider.All is replaced by a fixed text instead of being echoed. An
    /// empty id goes the same way unless a provider uses it.
    /// </summary>
    public static string Dns(string? id) => id switch
    {
        null => Resources2.ResourceKeys.lo(),
        _ when !DnsProvider.All.Any(p => p.Id == id) => Resources2.ResourceKeys.lO(),
        _ => id
    };

    /// <summary>
    /// Each array element that is an object with a non-empty string type property becomes one row.
    /// Elements without one are skipped silently.
    /// </summary>
    public static string Chain(string stepsJson)
    {
        var rows = new List<string>();
        try
        {
            // JsonDocument rents pooled buffers, so it is disposed when the method leaves.
            using var doc = JsonDocument.Parse(stepsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Resources2.ResourceKeys.kE();
            foreach (var step in doc.RootElement.EnumerateArray())
            {
                if (step.ValueKind != JsonValueKind.Object ||
                    !step.TryGetProperty(Resources2.ResourceKeys.kD(), out var t) || t.ValueKind != JsonValueKind.String) continue;
                var type = t.GetString();
                if (type is not { Length: > 0 }) continue;
                var parts = new List<string>();
                // The description, when it is a scalar, always comes first, ahead of the sorted
                // properties.
                if (step.TryGetProperty(Resources2.ResourceKeys.kd(), out var desc) && Scalar(desc) is { } d) parts.Add(d);
                // Sorting by ordinal name keeps each row stable whatever the JSON property order:
                // properties "b":1 and "a":true list "a" before "b".
                foreach (var p in step.EnumerateObject()
                             .OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (p.Name == Resources2.ResourceKeys.kD() || p.Name == Resources2.ResourceKeys.kd()) continue;
                    var v = Scalar(p.Value);
                    if (v != null) parts.Add(p.Name + Resources2.ResourceKeys.lP() + v);
                }
                rows.Add(parts.Count == 0 ? type : type + Resources2.ResourceKeys.lp() + string.Join(Resources2.ResourceKeys.lQ(), parts) + Resources2.ResourceKeys.Io());
            }
        }
        catch (JsonException)
        {
            return Resources2.ResourceKeys.kE();
        }
        return rows.Count == 0 ? Resources2.ResourceKeys.kE() : string.Join(Resources2.ResourceKeys.lq(), rows);
    }

    /// <summary>
    /// Objects, arrays and null give null and are left out. Numbers keep their raw text, so 1.50
    /// stays "1.50".
    /// </summary>
    private static string? Scalar(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => Resources2.ResourceKeys.Fm(),
        JsonValueKind.False => Resources2.ResourceKeys.FM(),
        _ => null
    };

    /// <summary>
    /// The subject and body are each percent-encoded. A resource-defined substring in the body is
    /// replaced before encoding.
    /// </summary>
    public static Uri MailtoUri(string subject, string body) =>
        new(Resources2.ResourceKeys.lR() + Resources2.ResourceKeys.hn() + Resources2.ResourceKeys.lr() + Uri.EscapeDataString(subject)
            + Resources2.ResourceKeys.lS() + Uri.EscapeDataString(body.Replace(Resources2.ResourceKeys.ls(), Resources2.ResourceKeys.lT(), StringComparison.Ordinal)));

    public static async Task OpenAsync(AppSettings settings, ViewModels.HomeViewModel home, Action copied)
    {
        var asm = typeof(SupportEmail).Assembly;
        // Only the text before the first '+' is kept, so "1.2.3+abc" becomes "1.2.3".
        var appVersion = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? Resources2.ResourceKeys.kE();
        var build = asm.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version ?? Resources2.ResourceKeys.kE();
        // The null-conditional chain gives a null route kind when the app, routing or active route
        // is missing, and RouteText then uses its fallback.
        var lines = TechLines(appVersion, build, home.CoreVersion, Resources2.ResourceKeys.VI() + Environment.OSVersion.Version,
            GetWindowsVersionLabel(), System.Globalization.CultureInfo.CurrentUICulture.Name,
            home.State.ToString().ToLowerInvariant(), settings.BypassAll, settings.StepsJson, settings.DnsProviderId,
            settings.BlockQuic, App.Current?.Routing?.InEffect?.Kind);
        var subject = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.Get(Resources2.ResourceKeys.Vi()), Resources2.ResourceKeys.VJ(), appVersion);
        var body = Body(Strings.Get(Resources2.ResourceKeys.Vj()), Strings.Get(Resources2.ResourceKeys.VK()), lines);
        bool opened;
        // Any exception from the launcher is treated the same as a launch that reported false.
        try
        {
            opened = await Windows.System.Launcher.LaunchUriAsync(MailtoUri(subject, body));
        }
        catch (Exception)
        {
            opened = false;
        }
        if (!opened)
        {
            // Fallback for when no mail handler opened: the same resource string that heads the
            // mailto URI goes to the clipboard, and copied lets the caller report it.
            var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
            pkg.SetText(Resources2.ResourceKeys.hn());
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
            copied();
        }
    }

    /// <summary>
    /// Joins two string values read from an HKLM key. A missing key or value adds nothing to the
    /// concatenation, and a result that is empty after Trim, or any exception, gives the fallback
    /// text.
    /// </summary>
    internal static string GetWindowsVersionLabel()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Resources2.ResourceKeys.lt());
            var vendor = key?.GetValue(Resources2.ResourceKeys.lU()) as string;
            var model = key?.GetValue(Resources2.ResourceKeys.lu()) as string;
            var device = (vendor + Resources2.ResourceKeys.eR() + model).Trim();
            return device.Length == 0 ? Resources2.ResourceKeys.kE() : device;
        }
        catch (Exception)
        {
            return Resources2.ResourceKeys.kE();
        }
    }
}
