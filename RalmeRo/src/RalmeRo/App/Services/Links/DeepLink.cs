/*
 * Turns an absolute link into a target screen and an optional host. The link must use the custom
 * scheme with host inspect, or be an https link on one of two web hosts whose first path segment
 * is inspect. Separately, finds the first custom-scheme link inside command-line text.
 */
namespace RalmeRo.App.Services.Links;

public sealed record DeepLink(DeepLinkTarget Target, string? Host = null)
{
    public const string Scheme = "greentunnel";
    public const int MaxHostLength = 253;

    private static readonly string[] WebHosts = ["ralmero.net", "www.ralmero.net"];

    public static DeepLink? Parse(string link)
    {
        // Blank input, or anything that is not an absolute URI after trimming, yields null.
        if (string.IsNullOrWhiteSpace(link) ||
            !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri))
            return null;

        IEnumerable<string> segments;

        if (string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            // greentunnel://inspect/... — путь это цель.
            if (!string.Equals(uri.Host, "inspect", StringComparison.OrdinalIgnoreCase))
                return null;
            segments = Segments(uri.AbsolutePath);
        }
        else if (uri.Scheme == Uri.UriSchemeHttps && WebHosts.Contains(uri.Host.ToLowerInvariant()))
        {
            // https-ссылка: первый сегмент пути должен быть inspect.
            var webSegments = Segments(uri.AbsolutePath).ToList();
            // This segment test is case-sensitive, unlike the host check in the custom-scheme
            // branch.
            if (webSegments.Count == 0 || webSegments[0] != "inspect")
                return null;
            segments = webSegments.Skip(1);
        }
        else
            return null;

        // Only the first remaining segment decides the target; an empty path or unknown segment
        // opens Home.
        return (segments.FirstOrDefault()) switch
        {
            null or "" => new DeepLink(DeepLinkTarget.Home),
            "domains"  => new DeepLink(DeepLinkTarget.Inspect, HostFromQuery(uri.Query)),
            "premium"  => new DeepLink(DeepLinkTarget.Premium),
            "requester"=> new DeepLink(DeepLinkTarget.Requester),
            "settings" => new DeepLink(DeepLinkTarget.Settings),
            _          => new DeepLink(DeepLinkTarget.Home),
        };
    }

    private static IEnumerable<string> Segments(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString);

    /// <summary>
    /// Returns the value of the first host pair in the query, unescaped and trimmed;
    /// ?host=a.com&amp;host=b.com gives a.com, ?host= gives null, and a longer value keeps its
    /// first 253 characters.
    /// </summary>
    private static string? HostFromQuery(string query)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=', StringComparison.Ordinal);
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (key != "host")
                continue;

            var host = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]).Trim();
            host = host.Length <= MaxHostLength ? host : host[..MaxHostLength];
            return host.Length == 0 ? null : host;
        }
        return null;
    }

    /// <summary>
    /// Arguments are checked in order, and the first one holding a link wins.
    /// </summary>
    public static string? FindInArguments(IEnumerable<string>? args)
    {
        if (args == null)
            return null;

        foreach (var arg in args)
        {
            var hit = FindInCommandLine(arg);
            if (hit != null)
                return hit;
        }

        return null;
    }

    public static string? FindInCommandLine(string? commandLine)
    {
        if (string.IsNullOrEmpty(commandLine))
            return null;

        var offset = commandLine.IndexOf(DeepLink.Scheme + "://", StringComparison.OrdinalIgnoreCase);
        // A match counts only at the start or right after a tab, space or quote; each rejected
        // match restarts the search one character later.
        while (offset > 0 && commandLine[offset - 1] is not ('\t' or ' ' or '"'))
            offset = commandLine.IndexOf(DeepLink.Scheme + "://", offset + 1, StringComparison.OrdinalIgnoreCase);

        if (offset < 0) return null;

        var end = offset > 0 && commandLine[offset - 1] == '"'
            ? commandLine.IndexOf('"', offset)
            : commandLine.IndexOfAny(new[] { ' ', '\t', '"' }, offset);

        return (end < 0 ? commandLine[offset..] : commandLine[offset..end]).Trim();
    }
}
