/*
 * Fetches a subscriber's premium entitlement and current-offering packages from RevenueCat's REST
 * API, and maps product, package and store identifiers onto plan values. The three public async
 * methods escape the app user id, build a path and pass it to GetAsync. GetAsync refuses to send
 * when no key is set, sends the key as a Bearer token and throws on any non-success status. The
 * raw body then goes to the parsers in Parse, which depend only on their arguments. PlanPackage,
 * StoreKind, PackageType and PlanOrder are static lookups onto the values returned by Keys, and
 * PlanOrder ranks packages through PackageType.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Keys = Resources2.ResourceKeys;

namespace RalmeRo.App.Services.Account;

/// <summary>Reads the signed-in subscriber's premium state from RevenueCat's REST
/// endpoint.</summary>
public sealed class RevenueCatClient
{
    /// <summary>The entitlement identifier every premium product is attached to.</summary>
    public const string Entitlement = "premium";

    /// <summary>
    /// Paths are appended directly to this base, so every path given to GetAsync must start with
    /// the escaped app user id and have no leading slash.
    /// </summary>
    private const string BaseUrl = "https://api.revenuecat.com/v1/subscribers/";

    /// <summary>
    /// The client is only used here, never disposed, so its lifetime stays with whoever passed it
    /// in.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// An empty key marks the client as unconfigured; nothing is checked in the constructor, only
    /// later in GetAsync.
    /// </summary>
    private readonly string _apiKey;

    public RevenueCatClient(HttpClient http, string apiKey)
    {
        _http = http;
        _apiKey = apiKey;
    }

    /// <summary>
    /// Callers can test this before calling the async methods, which would otherwise throw
    /// InvalidOperationException.
    /// </summary>
    public bool IsConfigured => _apiKey.Length > 0;

    /// <summary>Current premium state of the subscriber. Throws on transport failure so
    /// callers can keep the last-known state.</summary>
    public async Task<PremiumInfo> GetPremiumAsync(string appUserId, CancellationToken ct = default)
    {
        // Escaping keeps characters such as '/' or '?' in the id from splitting the path, e.g.
        // "a/b" is sent as "a%2Fb". UtcNow is only the fallback clock; Parse.Subscriber prefers
        // the response's request_date.
        return Parse.Subscriber(
            await GetAsync(Uri.EscapeDataString(appUserId), ct).ConfigureAwait(false), DateTimeOffset.UtcNow);
    }

    /// <summary>The subscriber's <b>current</b> offering's packages in configured order.
    /// Throws on transport failure / unparseable body so callers can keep the last-known
    /// pick.</summary>
    public async Task<IReadOnlyList<string>> GetCurrentPackagesAsync(
        string appUserId, CancellationToken ct = default)
    {
        // Both offering methods request the same /offerings path, and each call makes its own
        // request, so calling both fetches the body twice.
        return Parse.CurrentPackages(
            await GetAsync(Uri.EscapeDataString(appUserId) + "/offerings", ct).ConfigureAwait(false));
    }

    /// <summary>The <b>current</b> offering's packages each paired with its store-product
    /// identifier, in configured order. Same failure contract as
    /// <see cref="GetCurrentPackagesAsync"/>.</summary>
    public async Task<IReadOnlyList<(string Package, string? Product)>> GetCurrentPackageProductsAsync(
        string appUserId, CancellationToken ct = default)
    {
        // Same request as GetCurrentPackagesAsync, parsed to keep each package's product
        // identifier as well.
        return Parse.CurrentPackageProducts(
            await GetAsync(Uri.EscapeDataString(appUserId) + "/offerings", ct).ConfigureAwait(false));
    }

    private async Task<string> GetAsync(string path, CancellationToken ct)
    {
        // Checked before any request is built, so an unconfigured client sends nothing and fails
        // with InvalidOperationException rather than an HTTP error.
        if (!IsConfigured)
            throw new InvalidOperationException("RevenueCat public key not configured.");
        // The request and response are disposed when the method returns, after the body has been
        // read into a string.
        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check but returned only on success. A failure carries
        // just the numeric code in its message, e.g. "RevenueCat 401", plus the StatusCode
        // property.
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"RevenueCat {(int)resp.StatusCode}",
                null, resp.StatusCode);
        return body;
    }

    // Package for a store product id: lifetime purchases map straight to the lifetime
    // package; otherwise an exact match against the offering's products wins, else
    // recognisable words in the product id pick the plan.
    public static string? PlanPackage(string? productId, bool lifetime,
                                      IEnumerable<(string Package, string? Product)> packages)
    {
        // The lifetime flag overrides everything else, even a null or empty productId.
        if (lifetime) return Keys.iA();
        if (string.IsNullOrEmpty(productId)) return null;

        // An exact ordinal match beats the keyword checks below. If two packages share a product,
        // the first in enumeration order wins.
        foreach ((string pkg, string? product) in packages)
            if (string.Equals(product, productId, StringComparison.Ordinal)) return pkg;

        // Lowercasing once with the invariant culture makes the checks case-insensitive in any
        // locale. The words from Keys are matched as an ordinal substring of the lowered id, so
        // any uppercase letter in a word never matches.
        string id = productId.ToLowerInvariant();
        // True when the lowered id contains at least one of the given words.
        bool Any(params string[] words) => words.Any(id.Contains);

        // Groups are tried in this order and the first hit returns, so an id containing words from
        // two groups resolves to the earlier group.
        if (Any(Keys.fe(), Keys.pP(), Keys.pp()))
            return Keys.iA();
        if (Any(Keys.GD(), Keys.pQ(), Keys.pq(), Keys.pR(), Keys.pr(), Keys.pS()))
            return Keys.ps();
        if (Any(Keys.Gd(), Keys.pT(), Keys.pt(), Keys.pU(), Keys.pu()))
            return Keys.pV();
        if (Any(Keys.fE(), Keys.pv(), Keys.pW(), Keys.pw())) return Keys.FX();
        if (Any(Keys.pX(), Keys.px())) return Keys.pY();
        if (Any(Keys.py())) return Keys.pZ();
        // No exact product match and no recognised word yields null.
        return null;
    }

    /// <summary>The store string reported by RevenueCat → the account's billing kind.
    /// Unknown stores map to the default kind.</summary>
    public static string StoreKind(string? store) => store switch
    {
        "app_store"              => "app_store",
        "mac_app_store"          => "app_store",
        "play_store"             => "play_store",
        "promotional"            => "promotional",
        _ when store == Keys.QA() || store == Keys.Qa()
               || store == Keys.QB() || store == Keys.Qb() => Keys.fZ(),
        _ => Keys.iB(),
    };

    /// <summary>RevenueCat package identifier → plan type. Unknown packages map to the
    /// default type.</summary>
    public static string PackageType(string packageId)
    {
        // Sequential equality checks, so the first matching line decides; any unmatched id,
        // including an empty one, returns Keys.lO().
        if (packageId == Keys.pZ()) return Keys.Ge();
        if (packageId == Keys.FX()) return Keys.fE();
        if (packageId == Keys.QC()) return Keys.Qc();
        if (packageId == Keys.ps()) return Keys.GD();
        if (packageId == Keys.pY()) return Keys.GE();
        if (packageId == Keys.pV()) return Keys.Gd();
        if (packageId == Keys.iA()) return Keys.fe();
        return Keys.lO();
    }

    /// <summary>
    /// Ranks a package by its PackageType result from 0 to 6, with 7 when the type matches none of
    /// them, so unrecognised types sort last in ascending order.
    /// </summary>
    public static int PlanOrder(string packageId)
    {
        string type = PackageType(packageId);
        if (type == Keys.fE()) return 0;
        if (type == Keys.fe()) return 1;
        if (type == Keys.GD()) return 2;
        if (type == Keys.Gd()) return 3;
        if (type == Keys.Qc()) return 4;
        if (type == Keys.GE()) return 5;
        if (type == Keys.Ge()) return 6;
        return 7;
    }

    /// <summary>Pure response parsers.</summary>
    public static class Parse
    {
        /// <summary>Parses <c>GET /subscribers/{appUserId}</c>. Premium = the
        /// <c>premium</c> entitlement is present and unexpired; an entitlement without
        /// an expiry is a lifetime purchase.</summary>
        public static PremiumInfo Subscriber(string json, DateTimeOffset localNow)
        {
            // Malformed JSON throws here, and a missing or non-object subscriber throws just
            // below. Both reach GetPremiumAsync's caller, so a parse failure never yields a
            // not-premium result.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("subscriber", out var sub) || sub.ValueKind != JsonValueKind.Object)
                throw new JsonException("missing subscriber");

            // The response's request_date, or the local clock.
            var serverNow = Date(root, "request_date") ?? localNow;

            // The management URL is kept only when it is an absolute https URI; a relative or
            // non-https value becomes null.
            string? managementUrl = sub.TryGetProperty("management_url", out var mgmt)
                                    && mgmt.ValueKind == JsonValueKind.String
                                    && Uri.TryCreate(mgmt.GetString(), UriKind.Absolute, out var u)
                                    && u.Scheme == Uri.UriSchemeHttps
                ? mgmt.GetString() : null;

            // A missing entitlements object, or no premium entry, means not premium, but the
            // management URL is still passed on.
            if (!sub.TryGetProperty("entitlements", out var ents)
                || ents.ValueKind != JsonValueKind.Object
                || !ents.TryGetProperty(Entitlement, out var premium)
                || premium.ValueKind != JsonValueKind.Object)
                return PremiumInfo.None with { ManagementUrl = managementUrl };

            // A missing or non-string product_identifier leaves both productId and store null.
            string? productId = premium.TryGetProperty("product_identifier", out var p)
                                && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            string? store = StoreFor(sub, productId);

            // An expires_date that is present and not JSON null marks a subscription. An absent or
            // explicitly null expiry falls through to the lifetime result at the end.
            if (premium.TryGetProperty("expires_date", out var exp) && exp.ValueKind != JsonValueKind.Null)
            {
                // A later grace-period expiry wins over the entitlement's expiry.
                var expires = Date(premium, "expires_date");
                // Example: expiry at 10:00 with grace until 12:00 uses 12:00. An unparseable
                // expiry with a valid grace date also uses the grace date.
                if (Date(premium, "grace_period_expires_date") is { } graceExpires)
                    if (expires is not { } e || graceExpires > e) expires = graceExpires;
                // A present but unparseable expiry with no usable grace date counts as not
                // premium.
                if (expires is not { } expAt) return PremiumInfo.None with { ManagementUrl = managementUrl };
                // Compared against serverNow, which is request_date when present, so the device
                // clock matters only when that field is missing or unparseable. An expiry exactly
                // equal to now is not in period.
                bool inPeriod = expAt > serverNow;
                return new PremiumInfo(inPeriod, false, expAt, managementUrl, productId, store);
            }

            // An entitlement with no expiry is active, with a null expiry time.
            return new PremiumInfo(true, true, null, managementUrl, productId, store);
        }

        // Store of the product's subscription record, else of its latest
        // non-subscription purchase.
        private static string? StoreFor(JsonElement subscriber, string? productId)
        {
            if (productId == null) return null;
            // Looks for a subscription record keyed by the exact product id that has a string
            // store.
            if (subscriber.TryGetProperty("subscriptions", out var subs)
                && subs.ValueKind == JsonValueKind.Object
                && subs.TryGetProperty(productId, out var rec) && rec.ValueKind == JsonValueKind.Object
                && rec.TryGetProperty("store", out var s) && s.ValueKind == JsonValueKind.String)
                return s.GetString();
            // Falls back to one-time purchases of the same product id, which is an array of
            // purchases.
            if (subscriber.TryGetProperty("non_subscriptions", out var nonSubscriptions)
                && nonSubscriptions.ValueKind == JsonValueKind.Object
                && nonSubscriptions.TryGetProperty(productId, out var purchases) && purchases.ValueKind == JsonValueKind.Array)
            {
                // The last array element is taken as the latest purchase, which relies on the
                // response's array order; an empty array yields null.
                int n = purchases.GetArrayLength();
                if (n > 0 && purchases[n - 1].TryGetProperty("store", out var lastStore)
                    && lastStore.ValueKind == JsonValueKind.String)
                    return lastStore.GetString();
            }
            return null;
        }

        /// <summary>The configured order of the subscriber's <b>current</b> offering's
        /// packages (RC package identifiers). Empty when the subscriber has no current
        /// offering.</summary>
        public static IReadOnlyList<string> CurrentPackages(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing, null or non-string current_offering_id means no current offering, which
            // gives an empty list.
            string? current = root.TryGetProperty("current_offering_id", out var o)
                              && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
            if (current == null || !root.TryGetProperty("offerings", out var offerings)
                || offerings.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
            foreach (var offering in offerings.EnumerateArray())
            {
                // Offerings whose identifier is missing or differs are skipped. The first matching
                // offering that has a packages array supplies the result.
                if (!offering.TryGetProperty("identifier", out var id) || id.GetString() != current)
                    continue;
                // Packages without a string identifier, or with an empty one, are dropped, and the
                // remaining ones keep their order.
                if (offering.TryGetProperty("packages", out var pkgs) && pkgs.ValueKind == JsonValueKind.Array)
                    return [.. pkgs.EnumerateArray()
                        .Select(pkg => pkg.TryGetProperty("identifier", out var i)
                                       && i.ValueKind == JsonValueKind.String ? i.GetString() : null)
                        .OfType<string>().Where(s => s.Length > 0)];
            }
            // Also reached when the current offering is absent from the array or has no packages
            // array.
            return Array.Empty<string>();
        }

        /// <summary>The <b>current</b> offering's packages each paired with its
        /// <c>platform_product_identifier</c> (null when missing), in configured order.
        /// Empty when no current offering is set.</summary>
        public static IReadOnlyList<(string Package, string? Product)> CurrentPackageProducts(
            string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string? current = root.TryGetProperty("current_offering_id", out var o)
                              && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
            if (current == null || !root.TryGetProperty("offerings", out var offerings)
                || offerings.ValueKind != JsonValueKind.Array)
                return Array.Empty<(string, string?)>();
            foreach (var offering in offerings.EnumerateArray())
            {
                // Matching works as in CurrentPackages, so both parsers pick the same offering
                // from the same body.
                if (!offering.TryGetProperty("identifier", out var id) || id.GetString() != current)
                    continue;
                if (offering.TryGetProperty("packages", out var pkgs) && pkgs.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<(string, string?)>();
                    foreach (var pkg in pkgs.EnumerateArray())
                    {
                        // As in CurrentPackages, a package without a non-empty string identifier
                        // is skipped entirely.
                        if (!pkg.TryGetProperty("identifier", out var i) || i.ValueKind != JsonValueKind.String)
                            continue;
                        string? pkgId = i.GetString();
                        if (pkgId == null || pkgId.Length == 0) continue;
                        // A missing or non-string product id still keeps the package, paired with
                        // null.
                        string? product = pkg.TryGetProperty("platform_product_identifier", out var sp)
                                          && sp.ValueKind == JsonValueKind.String ? sp.GetString() : null;
                        list.Add((pkgId, product));
                    }
                    return list;
                }
            }
            return Array.Empty<(string, string?)>();
        }

        /// <summary>
        /// Missing, non-string or unparseable values give null. A timestamp without a zone is read
        /// as UTC, and every result is normalised to a zero offset, so comparisons with serverNow
        /// are consistent.
        /// </summary>
        private static DateTimeOffset? Date(JsonElement obj, string key)
        {
            if (!obj.TryGetProperty(key, out var d) || d.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(d.GetString(), CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                return null;
            return dt;
        }
    }
}
