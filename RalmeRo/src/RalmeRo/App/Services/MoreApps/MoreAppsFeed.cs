/*
 * Keeps a list of other apps for display. Parse checks feed JSON and turns it into FeedApp
 * entries. Load serves the list from the last fetched cache, or else from the copy shipped beside
 * the program, and FetchAsync downloads a fresh feed, caching it only when it parses. Icons are
 * downloaded on demand into a per-user folder, each named by the SHA-256 of its URL, and
 * ForgetIcon deletes one by that same name. Network and file errors matched by the catch filters
 * come back as null or an empty list instead of being thrown.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalmeRo.App.Services.MoreApps;

public static class MoreAppsFeed
{
    public const string FeedUrl = "https://ralmero.com/app/more-apps.json";
    public const string Platform = "windows";
    const long MaxIconBytes = 1024 * 1024;

    /// <summary>
    /// One client is shared by the feed and icon requests, and its buffered response bodies are
    /// capped at the same 1 MiB used for icons.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = MaxIconBytes,
    };

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeRo");
    private static string CacheFile => Path.Combine(Dir, "more-apps.json");
    private static string IconDir => Path.Combine(Dir, "more-apps");

    public static string BundledFile => Path.Combine(AppContext.BaseDirectory, "Data", "more-apps", "more-apps.json");

    /// <summary>
    /// Ids are 1 to 32 characters of lowercase ASCII letters, digits or underscore, so "my_app2"
    /// passes and "My-App" fails.
    /// </summary>
    public static bool IsValidId(string id) =>
        id.Length is >= 1 and <= 32 && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');

    private static bool IsHttpUrl(string s) => s.StartsWith("https://", StringComparison.Ordinal)
                                             || s.StartsWith("http://", StringComparison.Ordinal);

    public static IReadOnlyList<FeedApp>? Parse(string json, string platform = Platform)
    {
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
        // The whole feed is rejected with null if the root is not an object, if version is missing
        // or not an integer (read as 0), or if apps is not an array. An empty apps array yields an
        // empty list.
        if (parsed is not JsonObject root || Number(root["version"]) < 1
            || root["apps"] is not JsonArray arr)
            return null;

        var apps = new List<FeedApp>();
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            var id   = Str(o["id"])   ?? "";
            var name = (Str(o["name"]) ?? "").Trim();
            // The icon is picked per platform from the icon object; a missing entry becomes "" and
            // then fails the http(s) check.
            var icon = o["icon"] is JsonObject icons ? Str(icons[platform]) ?? "" : "";
            // Bad entries are skipped rather than failing the feed, and on a duplicate id the
            // first occurrence wins.
            if (!IsValidId(id) || name.Length == 0 || !IsHttpUrl(icon)
                || apps.Exists(a => a.Id == id)) continue;

            var i18n = new Dictionary<string, string>(StringComparer.Ordinal);
            if (o["i18n"] is JsonObject translations)
                foreach (var (k, v) in translations)
                {
                    // Keys starting with an underscore are dropped, as are values that are not
                    // strings or are blank after trimming.
                    if (k.StartsWith('_')) continue;
                    var t = Str(v)?.Trim();
                    if (t is { Length: > 0 }) i18n[k] = t;
                }

            var home = Str(o["home"]);
            apps.Add(new FeedApp(id, name, icon,
                o["featured"] is JsonValue fv && fv.TryGetValue<bool>(out var f) && f,
                i18n,
                home is { } s && s.StartsWith("https://", StringComparison.Ordinal) ? s : ""));
        }
        return apps;
    }

    /// <summary>
    /// Numbers and booleans fail TryGetValue&lt;string&gt;, so they read as null.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static long Number(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<long>(out var l) ? l : 0;

    /// <summary>Cache (last good poll) wins over the bundled copy.</summary>
    public static IReadOnlyList<FeedApp> Load()
    {
        // The cache comes first; a missing, unreadable or unparsable file falls through to the
        // bundled copy, and if both fail the result is empty.
        foreach (var file in new[] { CacheFile, BundledFile })
            try
            {
                if (File.Exists(file) && Parse(File.ReadAllText(file)) is { } apps) return apps;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return [];
    }

    public static async Task<IReadOnlyList<FeedApp>?> FetchAsync()
    {
        try
        {
            var raw = await Http.GetStringAsync(FeedUrl).ConfigureAwait(false);
            if (Parse(raw) is not { } apps) return null; // parse-gated: a 200 page never wins
            Directory.CreateDirectory(Dir);
            // The feed goes to a temporary file and is then moved over the cache, so a partial
            // write never replaces the cache.
            var tempPath = CacheFile + ".tmp";
            await File.WriteAllTextAsync(tempPath, raw, Encoding.UTF8).ConfigureAwait(false);
            File.Move(tempPath, CacheFile, overwrite: true);
            return apps;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                    or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Cached icon's local path; fetched on demand. Content-addressed, so a new feed URL is
    /// simply a miss and fetched — nothing is ever stale.
    /// </summary>
    public static async Task<string?> IconFileAsync(string url)
    {
        // A URL always maps to the same file name, so an existing file is returned without any
        // request.
        var path = Path.Combine(IconDir, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ".png");
        if (File.Exists(path)) return path;
        try
        {
            using var resp = await Http.GetAsync(new Uri(url)).ConfigureAwait(false);
            // A declared Content-Length over 1 MiB is refused before the body is read.
            if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentLength > MaxIconBytes) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // An empty body is not cached, so the next call tries again.
            if (bytes.Length == 0) return null;
            Directory.CreateDirectory(IconDir);
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return path;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                    or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file name is rebuilt with the same hash as in IconFileAsync.
    /// </summary>
    public static void ForgetIcon(string url)
    {
        try
        {
            File.Delete(Path.Combine(IconDir,
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ".png"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
