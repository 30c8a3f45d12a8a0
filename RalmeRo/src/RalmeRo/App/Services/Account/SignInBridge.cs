using System.Security.Cryptography;
using System.Text;

namespace RalmeRo.App.Services.Account;

/// <summary>Loopback sign-in handoff: shared constants and validation of the browser callback.</summary>
public static class SignInBridge
{
    public const string SignInPage = "https://portal.example/desktop-signin.html";
    public const string SiteOrigin = "https://portal.example";
    public const int MaxBodyBytes = 8192;

    // Dev loopback origins are not accepted by default.
    public const bool AllowDevOrigins = false;

    /// <summary>Cryptographic state, base64url. Sent through the browser URL so it must be URL-safe;
    /// reusing <see cref="System.Convert.ToBase64String"/> verbatim produces '+' and '/' which a form
    /// POST would reinterpret on the wire.</summary>
    public static string NewState() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The URL the system browser opens.</summary>
    public static Uri PageUri(int port, string state, string platform, string siteLang)
        => new($"{SignInPage}?desktop=1&handoff=browser&start=1&cb=http://127.0.0.1:{port}/signin/cb"
            + $"&state={Uri.EscapeDataString(state)}&platform={Uri.EscapeDataString(platform)}&lang={Uri.EscapeDataString(siteLang)}");

    /// <summary>Maps a provider id to the server sign-in method; null for unknown providers.</summary>
    public static string? Method(string providerId) => providerId switch
    {
        SignInProvider.Vk => "vk",
        SignInProvider.Mail => "email",
        SignInProvider.Yandex => "yandex",
        _ => null,
    };

    /// <summary>Origin allow-list. Loopback dev origins are accepted only when allowDev is set.</summary>
    public static bool OriginAllowed(string? origin, bool allowDev = false)
    {
        // A null origin is accepted, so requests that send no Origin header still pass this check.
        if (origin is null || origin == SiteOrigin || origin == SignInBridgeServer.AllowedOrigin) return true;
        if (!allowDev || !Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttp && u.Host is "localhost" or "127.0.0.1"
            && u.AbsolutePath == "/" && origin == $"http://{u.Host}:{u.Port}";
    }

    /// <summary>Host allow-list enforced before reading any body.</summary>
    public static bool HostAllowed(string host, int port) => host == $"127.0.0.1:{port}";

    /// <summary>Content-Type must be the form media type. A simple cross-origin POST can reach the loopback
    /// unauthenticated, so prefix checking would let text/plainX through.</summary>
    public static bool IsFormContentType(string? contentType)
        => contentType is not null && contentType.Split(';', 2)[0].Trim()
            .Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses the browser's form-encoded artifact. Returns null when any value fails validation.</summary>
    public static SignInCallback? Validate(string form, string expectedState)
    {
        var q = ParseQuery(form);
        // Fixed-time comparison over UTF-8 bytes; a length mismatch returns false without
        // comparing content.
        if (!q.TryGetValue("state", out var state) || !StateEquals(state, expectedState)) return null;
        // Grant must be 1 to 128 characters from ASCII letters, digits and "-_.:"; the verifier
        // below needs 20 to 4096 from the same set.
        if (!q.TryGetValue("grant", out var grant) || grant.Length is 0 or > 128
            || !grant.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':')) return null;
        if (!q.TryGetValue("verifier", out var verifier) || verifier.Length is < 20 or > 4096
            || !verifier.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or ':')) return null;
        q.TryGetValue("email", out var email);
        email ??= "";
        // 320 caps the e-mail length; an absent e-mail becomes "" and is accepted.
        if (email.Length > 320 || email.Any(char.IsControl)) return null;
        q.TryGetValue("method", out var methodRaw);
        // An unknown or absent method falls back to "email" instead of rejecting the callback.
        return new SignInCallback(grant, email, verifier, Method(methodRaw) ?? "email");
    }

    public static bool StateEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    public static Dictionary<string, string> ParseQuery(string query)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty pairs from "&&" or a trailing "&" are skipped; a pair without "=" maps its key to
        // "".
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=', StringComparison.Ordinal);
            var k = FormDecode(i < 0 ? pair : pair[..i]);
            // TryAdd keeps the first occurrence of a repeated key, so a later duplicate "state" or
            // "grant" in the same body cannot override the earlier one.
            d.TryAdd(k, i < 0 ? "" : FormDecode(pair[(i + 1)..]));
        }
        return d;
    }

    /// <summary>
    /// '+' becomes a space first, as form encoding requires; a malformed percent sequence decodes
    /// to "" instead of throwing.
    /// </summary>
    private static string FormDecode(string s) { try { return Uri.UnescapeDataString(s.Replace('+', ' ')); } catch (UriFormatException) { return ""; } }
}
