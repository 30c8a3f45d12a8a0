using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalmeRo.App.Services.Routing;

/// <summary>
/// Proxy profiles, routing rules and the sing-box outbound JSON for them.
/// Pure logic, no UI and no I/O — it builds the outbounds and the
/// <c>route</c> section of the tunnel config from the stored profile and
/// rule lists, and parses outbound JSON back into profiles.
///
/// Secrets (UUID, passwords, keys) are passed in separately and only put
/// into the outbound when they are present.
/// </summary>
public static class RouteConfig
{
    /// <summary>"direct" outbound tag — no proxy, marks apps outside the list.</summary>
    public const string Direct = "direct";

    /// <summary>Random id for a new profile (prefix plus 6 hex chars).</summary>
    public static string NewProfileId() => "p" + Hex(6);

    /// <summary>Random id for a new rule (prefix plus 6 hex chars).</summary>
    public static string NewRuleId() => "r" + Hex(6);

    /// <summary>
    /// Rounds the byte count up so an odd hex length still has enough digits, then cuts to the
    /// exact length; 6 gives 3 random bytes, 6 hex chars.
    /// </summary>
    private static string Hex(int bytes) =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes((bytes + 1) / 2))
            .ToLowerInvariant()[..bytes];

    /// <summary>
    /// The sing-box outbound for a profile, with its secret fields taken from
    /// <paramref name="secrets"/>.
    /// </summary>
    public static JsonObject Outbound(ProxyProfile profile, ProxySecrets secrets)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(secrets);
        var kind = profile.KindValue;
        var o = new JsonObject
        {
            ["id"] = profile.Id,
            ["name"] = profile.Name,
            ["type"] = ProxyKinds.Raw(kind),
        };
        // WireGuard has no server/server_port/username/password fields; it returns early with its
        // own shape, so none of the shared fields below are written for it.
        if (kind == ProxyKind.WireGuard)
        {
            // A profile without stored WireGuard settings still gets an outbound, using empty
            // defaults instead of failing.
            var wg = profile.Wireguard ?? new WireGuardSettings();
            if (!string.IsNullOrEmpty(secrets.PrivateKey))
                o["PrivateKey"] = secrets.PrivateKey;
            o["address"] = new JsonArray(wg.Addresses.Select(a => (JsonNode)a).ToArray());
            // 1280 is the fallback MTU when none is stored; Validate uses the same value when the
            // form's MTU is missing or out of range.
            o["mtu"] = wg.Mtu ?? ProxyKinds.DefaultMtu;
            var peer = new JsonObject
            {
                ["public_key"] = wg.PeerPublicKey,
                ["server"] = wg.Endpoint,
            };
            if (!string.IsNullOrEmpty(secrets.PresharedKey))
                peer["pre_shared_key"] = secrets.PresharedKey;
            // Zero or a missing keepalive leaves the field out of the peer entirely.
            if (wg.Keepalive is > 0)
                peer["persistent_keepalive_interval"] = wg.Keepalive.Value;
            // The peer object is stored under "peer_public_key"; FromParsed reads it back from the
            // same key, so both must change together.
            o["peer_public_key"] = peer;
            if (wg.Amnezia != null)
                o["amnezia"] = wg.Amnezia.DeepClone();
            return o;
        }
        o["server"] = profile.Host;
        o["server_port"] = profile.Port;
        if (!string.IsNullOrEmpty(profile.Username))
            o["username"] = profile.Username;
        if (!string.IsNullOrEmpty(secrets.Password))
            o["password"] = secrets.Password;
        switch (kind)
        {
            case ProxyKind.Shadowsocks:
                o["method"] = profile.Method ?? "chacha20-ietf-poly1305";
                o["udp"] = profile.Udp ?? true;
                break;
            case ProxyKind.Socks5:
                o["udp"] = profile.Udp ?? false;
                break;
            case ProxyKind.Vless:
                // The uuid is written only when a secret exists, so an outbound built without
                // secrets has no uuid key at all.
                if (!string.IsNullOrEmpty(secrets.Uuid))
                    o["uuid"] = secrets.Uuid;
                // Any transport other than exactly "websocket" is written as "tcp".
                bool websocket = profile.Transport == "websocket";
                o["transport"] = websocket ? "websocket" : "tcp";
                o["security"] = profile.IsTls ? "tls" : "none";
                if (profile.IsTls && !string.IsNullOrEmpty(profile.Sni))
                    o["sni"] = profile.Sni;
                if (websocket)
                {
                    // An empty or missing path becomes "/".
                    o["ws_path"] = profile.WsPath is { Length: > 0 } p ? p : "/";
                    if (!string.IsNullOrEmpty(profile.WsHost))
                        o["ws_host"] = profile.WsHost;
                }
                o["udp"] = profile.Udp ?? true;
                break;
        }
        // HasDpi decides whether the key is present; DpiEnabled gives its value.
        if (profile.HasDpi)
            o["dpi"] = profile.DpiEnabled;
        return o;
    }

    /// <summary>
    /// Builds the outbounds and the <c>route</c> section of the tunnel config
    /// from the stored profile and rule lists: an outbound for each profile
    /// with secrets taken from <paramref name="secrets"/>, and a route rule
    /// with domains and apps for each non-empty configured rule.
    ///
    /// <paramref name="activeId"/> becomes the final outbound; when it is not
    /// in the profile list the final outbound is left null, and a rule whose
    /// outbound is unknown goes to "direct". Nothing is written to the route
    /// when there is neither an active profile nor any rule.
    /// </summary>
    public static void Apply(
        JsonObject config,
        IReadOnlyList<ProxyProfile> profiles,
        string? activeId,
        IReadOnlyList<RouteRule> rules,
        Func<string, ProxySecrets> secrets)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(secrets);
        // With no profiles, any existing "outbounds" node in config is left as it is, not cleared.
        if (profiles.Count > 0)
            config["outbounds"] = new JsonArray(profiles
                .Select(p => Outbound(p, secrets(p.Id)))
                .Select(JsonNode? (o) => o).ToArray());
        // Ordinal, so ids that differ only in case count as different profiles.
        var ids = profiles.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // An active id that names no stored profile falls back to null, which later makes "final"
        // a JSON null.
        string? active = activeId != null && ids.Contains(activeId) ? activeId : null;
        var rulesArray = new JsonArray();
        // Empty rules are skipped, so they never add a route entry and never make route get
        // written.
        foreach (var rule in rules.Where(r => !r.IsEmpty))
        {
            var ruleObj = new JsonObject
            {
                ["domains"] = new JsonArray(
                    (rule.Domains ?? [])
                        .Select(d => (JsonNode)d).ToArray()),
            };
            var apps = rule.Apps;
            if (apps is { Count: > 0 })
            {
                ruleObj["apps"] = new JsonArray(apps
                    .Select(p => (JsonNode)p).ToArray());
            }
            // A rule whose outbound names a deleted or unknown profile is sent to "direct" instead
            // of pointing at an outbound that does not exist.
            ruleObj["outbound"] = ids.Contains(rule.Outbound)
                ? rule.Outbound
                : Direct;
            rulesArray.Add(ruleObj);
        }
        // Returns without touching config, so an earlier "route" section stays in place.
        if (active is null && rulesArray.Count == 0)
            return;
        var routeObj = new JsonObject { ["final"] = active };
        if (rulesArray.Count > 0)
            routeObj["rules"] = rulesArray;
        config["route"] = routeObj;
    }

    /// <summary>
    /// A proxy outbound parsed from sing-box outbound JSON: the profile with
    /// a new id plus its secrets. Null for an outbound type this app cannot
    /// edit.
    /// </summary>
    public static (ProxyProfile Profile, ProxySecrets Secrets)? FromParsed(JsonElement o)
    {
        // A non-object element or an unknown "type" both return null without touching any other
        // field.
        ProxyKind? maybeKind = o.ValueKind == JsonValueKind.Object
            ? ProxyKinds.Parse(Str(o, "type"))
            : null;
        if (maybeKind is not { } kind)
            return null;
        string? name = Str(o, "name") is { Length: > 0 } n ? n : null;
        if (kind == ProxyKind.WireGuard)
        {
            // A WireGuard outbound without an object peer cannot be imported.
            if (!o.TryGetProperty("peer_public_key", out var peer) || peer.ValueKind != JsonValueKind.Object)
                return null;
            string server = Str(peer, "server") ?? "";
            // The host and port from the endpoint only fill the profile's Host and Port; the full
            // endpoint text is kept unchanged in Endpoint.
            var (host, portOrNull) = SplitEndpoint(server);
            var wg = new WireGuardSettings
            {
                Addresses = o.TryGetProperty("address", out var addr) && addr.ValueKind == JsonValueKind.Array
                    ? addr.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!).ToList()
                    : [],
                Mtu = Int(o, "mtu"),
                PeerPublicKey = Str(peer, "public_key") ?? "",
                Endpoint = server,
                Keepalive = Int(peer, "persistent_keepalive_interval"),
                Amnezia = o.TryGetProperty("amnezia", out var amn) && amn.ValueKind == JsonValueKind.Object
                    ? JsonNode.Parse(amn.GetRawText()) as JsonObject
                    : null,
            };
            var wgProfile = new ProxyProfile
            {
                Id = NewProfileId(),
                Name = name ?? (host.Length > 0 ? host : "WireGuard"),
                Kind = ProxyKinds.Raw(kind),
                Host = host,
                Port = portOrNull ?? ProxyKinds.DefaultPort(kind),
                Wireguard = wg,
            };
            var wgSecrets = new ProxySecrets(
                null,
                Str(o, "PrivateKey"),
                Str(peer, "pre_shared_key"),
                null);
            return (wgProfile, wgSecrets);
        }
        string serverHost = Str(o, "server") ?? "";
        if (kind == ProxyKind.Vless)
        {
            // Anything other than exactly "none", including a missing field, is read as TLS.
            bool tls = Str(o, "security") != "none";
            bool websocket = Str(o, "transport") == "websocket";
            var vless = new ProxyProfile
            {
                Id = NewProfileId(),
                Name = name ?? serverHost,
                Kind = ProxyKinds.Raw(kind),
                Host = serverHost,
                Port = Int(o, "server_port") ?? ProxyKinds.DefaultPort(kind),
                Transport = websocket ? "websocket" : "tcp",
                Security = tls ? "tls" : "none",
                Sni = tls ? (Str(o, "sni") is { Length: > 0 } s ? s : null) : null,
                WsPath = websocket ? (Str(o, "ws_path") is { Length: > 0 } p ? p : "/") : null,
                WsHost = websocket ? (Str(o, "ws_host") is { Length: > 0 } w ? w : null) : null,
                Udp = Bool(o, "udp") ?? true,
                Dpi = tls ? Bool(o, "dpi") ?? true : null,
            };
            var vlessSecrets = new ProxySecrets(
                null,
                null, null,
                Str(o, "uuid"));
            return (vless, vlessSecrets);
        }
        var profile = new ProxyProfile
        {
            Id = NewProfileId(),
            Name = name ?? serverHost,
            Kind = ProxyKinds.Raw(kind),
            Host = serverHost,
            Port = Int(o, "server_port") ?? ProxyKinds.DefaultPort(kind),
            Username = Str(o, "username"),
            Method = kind == ProxyKind.Shadowsocks ? Str(o, "method") ?? "chacha20-ietf-poly1305" : null,
            Udp = Bool(o, "udp") ?? (kind == ProxyKind.Shadowsocks ? true : kind == ProxyKind.Socks5 ? false : (bool?)null),
            Dpi = ProxyKinds.HasDpiSwitch(kind) ? Bool(o, "dpi") ?? true : null,
        };
        var secrets = new ProxySecrets(Str(o, "password"), null, null, null);
        return (profile, secrets);
    }

    /// <summary>
    /// Reads a parse result payload: returns true with the extracted outbound
    /// when it reports success; otherwise sets <paramref name="error"/> and
    /// returns false.
    /// </summary>
    public static bool TryParseResult(JsonElement result, out JsonElement outbound, out string error)
    {
        outbound = default;
        error = "";
        // A non-object payload fails with an empty error string.
        if (result.ValueKind != JsonValueKind.Object)
            return false;
        // Success needs "ok" to be the JSON literal true; a string "true" or a missing key counts
        // as failure.
        if (Bool(result, "ok") == true && result.TryGetProperty("outbound", out outbound))
            return true;
        error = Str(result, "error") ?? "";
        return false;
    }

    /// <summary>
    /// The resource key for the import error <paramref name="coreError"/>,
    /// falling back on the invalid-link key when nothing matches.
    /// </summary>
    public static string ImportErrorKey(string coreError) =>
        coreError.Contains("invalid JSON", StringComparison.Ordinal) ? "greentunnel.Invalidjson"
        : coreError.Contains(" URL", StringComparison.Ordinal) ? "greentunnel.Invalidlink"
        : "greentunnel.Invalidlink";

    /// <summary>True when <paramref name="value"/> is a 36-char UUID.</summary>
    public static bool IsUuid(string? value)
    {
        string v = (value ?? "").Trim();
        if (v.Length != 36)
            return false;
        for (int i = 0; i < v.Length; i++)
        {
            // Hyphens must sit at 8, 13, 18 and 23 (8-4-4-4-12); every other position must be an
            // ASCII hex digit in either case.
            bool hyphen = i is 8 or 13 or 18 or 23;
            if (hyphen ? v[i] != '-' : !char.IsAsciiHexDigit(v[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Round-trip latency from a test result payload. Null when the result
    /// reports failure; 0 when it reports success without a latency.
    /// </summary>
    public static int? TestLatency(JsonElement result) =>
        result.ValueKind == JsonValueKind.Object && Bool(result, "ok") == true
            ? Int(result, "ms") ?? 0
            : null;

    /// <summary>
    /// Checks a draft against the per-type required-field rules (name,
    /// host, port, and the protocol-specific credentials/peer fields).
    /// Returns the built profile when every rule passes; otherwise
    /// null with the failed rules' keys appended to <paramref name="errors"/>.
    /// </summary>
    /// <remarks>
    /// Host validation rejects whitespace and '/'; a host wrapped in square
    /// brackets is unwrapped. Port is range-checked.
    /// </remarks>
    public static ProxyProfile? Validate(ProfileDraft d, out IReadOnlyList<string> errors)
    {
        ArgumentNullException.ThrowIfNull(d);
        var errs = new List<string>();
        string name = d.Name.Trim();
        if (name.Length == 0)
            errs.Add("FormProfile.Name");
        if (ProxyKinds.IsTunnel(d.Kind))
        {
            // Addresses may be split by commas, spaces or newlines in any mix; empty pieces are
            // dropped.
            var addresses = d.Addresses.Split([',', '\n', '\r', ' '], StringSplitOptions.RemoveEmptyEntries).ToList();
            string endpoint = d.Endpoint.Trim();
            var (host, port) = SplitEndpoint(endpoint);
            if (host.Length == 0)
                errs.Add("FormProfile.Host");
            // Catches both a missing port and one outside 1–65535.
            if (port is not > 0 || port > 65535)
                errs.Add("FormProfile.Port");
            // Missing addresses, peer key or private key all share one error key.
            if (addresses.Count == 0 || d.PeerPublicKey.Length == 0 || string.IsNullOrEmpty(d.PrivateKey))
                errs.Add("greentunnel.Invalidlink");
            var wg = new ProxyProfile
            {
                Id = d.Id,
                Name = name,
                Kind = ProxyKinds.Raw(ProxyKind.WireGuard),
                Host = host,
                Port = port ?? 0,
                Wireguard = new WireGuardSettings
                {
                    Addresses = addresses,
                    Mtu = int.TryParse(d.Mtu.Trim(), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int mtu) && mtu is >= 576 and <= 65535 ? mtu : ProxyKinds.DefaultMtu,
                    PeerPublicKey = d.PeerPublicKey,
                    Endpoint = endpoint,
                    Keepalive = int.TryParse(d.Keepalive.Trim(), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int ka) && ka > 0 ? ka : null,
                    Amnezia = d.Amnezia,
                },
            };
            errors = errs;
            return errs.Count == 0 ? wg : null;
        }
        string rawHost = d.Host.Trim();
        // Only a host wrapped on both sides is unwrapped, so "[::1]" becomes "::1".
        if (rawHost.StartsWith('[') && rawHost.EndsWith(']'))
            rawHost = rawHost[1..^1];
        // NumberStyles.None rejects a sign, so "-1" and "+80" fail, as do spaces inside.
        bool portOk = int.TryParse(d.Port.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int portVal) && portVal is > 0 and <= 65535;
        if (rawHost.Length == 0 || rawHost.Any(c => char.IsWhiteSpace(c) || c == '/'))
            errs.Add("FormProfile.Host");
        if (!portOk)
            errs.Add("FormProfile.Port");
        string username = d.Username.Trim();
        bool vless = d.Kind == ProxyKind.Vless;
        bool ws = vless && d.Transport == "websocket";
        bool tls = vless && d.Tls;
        if (vless && !IsUuid(d.Uuid))
            errs.Add("FormProfile.Uuid");
        string wsPath = d.WsPath.Trim();
        var profile = new ProxyProfile
        {
            Id = d.Id,
            Name = name,
            Kind = ProxyKinds.Raw(d.Kind),
            Host = rawHost,
            Port = portOk ? portVal : 0,
            Username = d.Kind is ProxyKind.Shadowsocks or ProxyKind.Vless || username.Length == 0
                ? null : username,
            Method = d.Kind == ProxyKind.Shadowsocks ? d.Method : null,
            Udp = ProxyKinds.HasUdpSwitch(d.Kind) ? d.Udp : null,
            Dpi = ProxyKinds.HasDpiSwitch(d.Kind) || tls ? d.Dpi : null,
            Transport = vless ? (ws ? "websocket" : "tcp") : null,
            Security = vless ? (tls ? "tls" : "none") : null,
            Sni = tls ? (d.Sni.Trim() is { Length: > 0 } s ? s : null) : null,
            WsPath = ws ? (wsPath.Length == 0 ? "/" : wsPath.StartsWith('/') ? wsPath : "/" + wsPath) : null,
            WsHost = ws ? (d.WsHost.Trim() is { Length: > 0 } w ? w : null) : null,
        };
        errors = errs;
        // The profile is built even when errors exist, but only returned when there are none.
        return errs.Count == 0 ? profile : null;
    }

    /// <summary>
    /// UI-facing key fingerprint: empty becomes "Not saved", anything longer
    /// than 14 chars is elided in the middle.
    /// </summary>
    public static string ShortenKey(string? key) =>
        string.IsNullOrEmpty(key) ? "Not saved"
        : key.Length <= 14 ? key
        : key[..6] + "…" + key[^6..];

    /// <summary>
    /// The first two domains, followed by the count of the remaining ones
    /// when there are more.
    /// </summary>
    public static string DomainSummary(IList<string> domains)
    {
        ArgumentNullException.ThrowIfNull(domains);
        string first = string.Join(", ", domains.Take(2));
        // The remainder is a count, not names: five domains show "a, b and 3".
        return domains.Count <= 2 ? first : first + " and " + (domains.Count - 2).ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Trimmed, unquoted, de-duplicated package names, case-insensitively,
    /// keeping first-seen order.
    /// </summary>
    public static List<string> CleanApps(IEnumerable<string> apps)
    {
        ArgumentNullException.ThrowIfNull(apps);
        var result = new List<string>();
        foreach (string app in apps)
        {
            // A null entry is treated as empty and skipped.
            string trimmed = (app ?? "").Trim().Trim('"');
            // Comparison is case-insensitive, so the first spelling seen is kept.
            if (trimmed.Length > 0 && !result.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                result.Add(trimmed);
        }
        return result;
    }

    /// <summary>
    /// Splits a WireGuard endpoint into host and port, unwrapping a
    /// bracketed IPv6 literal. Null port when there is none.
    /// </summary>
    public static (string Host, int? Port) SplitEndpoint(string endpoint)
    {
        // The last colon is used so a bracketed IPv6 literal keeps its inner colons in the host.
        int colon = (endpoint ?? "").LastIndexOf(':');
        // No colon or a leading colon means no port.
        if (colon <= 0)
            return (endpoint?.Trim([ '[', ']' ]) ?? "", null);
        string host = endpoint![..colon].Trim([ '[', ']' ]);
        // A non-numeric port gives a null port while the host part is still returned.
        int? port = int.TryParse(endpoint[(colon + 1)..], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int p) ? p : null;
        return (host, port);
    }

    private static string? Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static bool? Bool(JsonElement o, string k) =>
        o.TryGetProperty(k, out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? e.GetBoolean()
            : null;

    private static int? Int(JsonElement o, string k)
    {
        if (!o.TryGetProperty(k, out var e))
            return null;
        // Numbers that do not fit an Int32, or have a fraction, fall through and give null.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int i))
            return i;
        // Numeric strings are accepted too, so "443" reads as 443.
        return e.ValueKind == JsonValueKind.String
            && int.TryParse(e.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int p)
            ? p : null;
    }
}

/// <summary>Keys of the tunnel config's top-level sections.</summary>
public static class EngineConfigKeys
{
    /// <summary>The section <see cref="RouteConfig.Apply"/> writes.</summary>
    public const string Route = "route";
}
