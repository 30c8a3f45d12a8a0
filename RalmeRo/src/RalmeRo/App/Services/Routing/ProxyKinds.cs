/*
 * Maps the proxy families to string codes, default ports, display labels and per-family switches,
 * and defines the stored profile types built on them. A ProxyProfile keeps its family as the code
 * produced by Raw. Its computed properties parse that code again on every read and branch on the
 * result. They are marked JsonIgnore, so only the stored properties are serialized. WireGuard is
 * handled apart: it is left out of ProxyRouteKinds and counts as a tunnel, and its profiles are
 * described by WireGuardSettings instead of host and port.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ResourceKeys = Resources2.ResourceKeys;

namespace RalmeRo.App.Services.Routing
{
    // Семейства прокси: строковые коды, порты по умолчанию, подписи и
    // переключатели.
    public static class ProxyKinds
    {
        // Семейства, доступные для прокси-маршрута.
        public static IReadOnlyList<ProxyKind> ProxyRouteKinds { get; } =
        [
            ProxyKind.Socks5,
            ProxyKind.Http,
            ProxyKind.Https,
            ProxyKind.Shadowsocks,
            ProxyKind.Vless
        ];

        // Методы шифрования Shadowsocks.
        public static IReadOnlyList<string> ShadowsocksMethods { get; } =
        [
            ResourceKeys.gD(), ResourceKeys.Nn(), ResourceKeys.NO(), ResourceKeys.No(), ResourceKeys.NP(), ResourceKeys.Np()
        ];
        public const string DefaultShadowsocksMethod = "aes-256-gcm";

        // VLESS: значения transport/security.
        public const string TransportTcp = "tcp";
        public const string TransportWs = "websocket";
        public const string SecurityTls = "tls";
        public const string SecurityNone = "none";

        // Значения нового профиля в редакторе (ProfileDraft).
        public const string DefaultTransport = TransportWs;
        public const string DefaultWsPath = "/";
        public const int DefaultMtu = 1280;

        /// <summary>
        /// WireGuard, and any other value outside the five proxy families, falls to the last arm.
        /// That arm returns the code that Parse maps back to WireGuard, so Parse(Raw(kind)) gives
        /// back kind for all six listed families.
        /// </summary>
        public static string Raw(this ProxyKind kind) => kind switch
        {
            ProxyKind.Socks5 => ResourceKeys.mw(),
            ProxyKind.Http => ResourceKeys.mX(),
            ProxyKind.Https => ResourceKeys.mx(),
            ProxyKind.Shadowsocks => ResourceKeys.mY(),
            ProxyKind.Vless => ResourceKeys.my(),
            _ => ResourceKeys.KS()
        };

        /// <summary>
        /// Each arm only tests equality, so a null or unknown string matches none of them and
        /// yields null rather than a default family.
        /// </summary>
        public static ProxyKind? Parse(string? raw) => raw switch
        {
            var r when r == ResourceKeys.mw() => ProxyKind.Socks5,
            var r when r == ResourceKeys.mX() => ProxyKind.Http,
            var r when r == ResourceKeys.mx() => ProxyKind.Https,
            var r when r == ResourceKeys.mY() => ProxyKind.Shadowsocks,
            var r when r == ResourceKeys.KS() => ProxyKind.WireGuard,
            var r when r == ResourceKeys.my() => ProxyKind.Vless,
            _ => null
        };

        /// <summary>
        /// The discard arm gives WireGuard, and any unlisted value, a port, so no kind is left
        /// without one.
        /// </summary>
        public static int DefaultPort(this ProxyKind kind) => kind switch
        {
            ProxyKind.Socks5 => 1080,
            ProxyKind.Http => 8080,
            ProxyKind.Https or ProxyKind.Vless => 443,
            ProxyKind.Shadowsocks => 8388,
            _ => 51820 // WireGuard/Amnezia: стабильный дефолт WG
        };

        /// <summary>
        /// WireGuard takes its label from the discard arm; Summary replaces it with its own heading
        /// for Amnezia profiles.
        /// </summary>
        public static string Label(this ProxyKind kind) => kind switch
        {
            ProxyKind.Socks5 => ResourceKeys.mZ(),
            ProxyKind.Http => ResourceKeys.mz(),
            ProxyKind.Https => ResourceKeys.NA(),
            ProxyKind.Shadowsocks => ResourceKeys.Na(),
            ProxyKind.Vless => ResourceKeys.NB(),
            _ => ResourceKeys.Nb()
        };

        public static bool IsTunnel(this ProxyKind kind) => kind == ProxyKind.WireGuard;

        // Свой DPI-переключатель только у прокси-семейств.
        public static bool HasDpiSwitch(this ProxyKind kind) =>
            kind is ProxyKind.Socks5 or ProxyKind.Http or ProxyKind.Https;

        /// <summary>
        /// Socks5 has a UDP switch, but DefaultUdp leaves it off; Shadowsocks and VLESS have the
        /// switch and start with it on.
        /// </summary>
        public static bool HasUdpSwitch(this ProxyKind kind) =>
            kind is ProxyKind.Socks5 or ProxyKind.Shadowsocks or ProxyKind.Vless;

        public static bool DefaultUdp(this ProxyKind kind) =>
            kind == ProxyKind.Shadowsocks || kind == ProxyKind.Vless;

        /// <summary>
        /// Builds a one-line description: one labelled entry for each listed key that holds a
        /// non-empty scalar, in the array's order, then a count of numbered entries, all joined
        /// with ResourceKeys.fn(). A null object gives an empty string.
        /// </summary>
        public static string AmneziaSummary(JsonObject? amnezia)
        {
            if (amnezia is null)
            {
                return "";
            }
            var parts = new List<string>();
            foreach (var (key, label) in new[]
                     {
                         (ResourceKeys.NC(), ResourceKeys.Nc()), (ResourceKeys.ND(), ResourceKeys.Nd()), (ResourceKeys.NE(), ResourceKeys.Ne()),
                         (ResourceKeys.NF(), ResourceKeys.Nf()), (ResourceKeys.NG(), ResourceKeys.Ng()), (ResourceKeys.NH(), ResourceKeys.Nh()), (ResourceKeys.NI(), ResourceKeys.Ni()),
                         (ResourceKeys.NJ(), ResourceKeys.Nj()), (ResourceKeys.NK(), ResourceKeys.Nk()), (ResourceKeys.NL(), ResourceKeys.Nl()), (ResourceKeys.NM(), ResourceKeys.Nm())
                     })
            {
                // The pattern skips keys that are missing, JSON null, objects or arrays.
                // ToJsonString returns a string value in quotes, so the trim leaves the bare text,
                // while the number 5 stays "5".
                if (amnezia[key] is JsonValue value)
                {
                    var text = value.ToJsonString().Trim('"');
                    if (text.Length > 0)
                    {
                        parts.Add($"{label}{ResourceKeys.eR()}{text}");
                    }
                }
            }
            // Counts how many of the suffixes 1 through 5 hold a scalar, whether or not they are
            // consecutive, so values under suffixes 1 and 3 give a count of 2.
            var chains = Enumerable.Range(1, 5).Count(i =>
                amnezia[ResourceKeys.Ln() + i.ToString(CultureInfo.InvariantCulture)] is JsonValue);
            if (chains > 0)
            {
                parts.Add(ResourceKeys.NN() + chains.ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(ResourceKeys.fn(), parts);
        }
    }

    // Настройки WireGuard/Amnezia профиля; приватного ключа здесь нет.
    public sealed class WireGuardSettings
    {
        public IList<string> Addresses { get; init; } = new List<string>();
        public int? Mtu { get; init; }
        public int? Keepalive { get; init; }
        public string PeerPublicKey { get; init; } = "";
        public string Endpoint { get; init; } = "";

        // Отсутствует у plain WG, объект параметров у Amnezia.
        public JsonObject? Amnezia { get; init; }

        /// <summary>
        /// Computed from whether the Amnezia object is present and left out of JSON, so the Amnezia
        /// flavour is decided only by that object.
        /// </summary>
        [JsonIgnore]
        public bool IsAmnezia => Amnezia is not null;
    }

    // Элемент списка прокси.
    public sealed class ProxyProfile
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";

        // ProxyKinds.Raw семейства.
        public string Kind { get; init; } = ResourceKeys.mw();
        public string Host { get; init; } = "";
        public int Port { get; init; }
        public string? Username { get; init; }
        public string? Method { get; init; }
        public bool? Udp { get; init; }
        public bool? Dpi { get; init; }

        // VLESS: transport — ProxyKinds.TransportTcp | ProxyKinds.TransportWs,
        // security — ProxyKinds.SecurityTls | ProxyKinds.SecurityNone.
        public string? Transport { get; init; }
        public string? Security { get; init; }
        public string? Sni { get; init; }
        public string? WsPath { get; init; }
        public string? WsHost { get; init; }

        // Есть только у туннельных профилей.
        public WireGuardSettings? Wireguard { get; init; }

        // Разобранное семейство; неизвестная строка даёт значение по умолчанию.
        [JsonIgnore]
        public ProxyKind KindValue => ProxyKinds.Parse(Kind) ?? default;

        [JsonIgnore]
        public bool IsTunnel => ProxyKinds.IsTunnel(KindValue);

        /// <summary>
        /// A null Dpi counts as enabled.
        /// </summary>
        [JsonIgnore]
        public bool DpiEnabled => Dpi ?? true;

        // VLESS считается TLS, пока security не отключён явно.
        [JsonIgnore]
        public bool IsTls => KindValue == ProxyKind.Vless && Security != ResourceKeys.fX();

        /// <summary>
        /// A VLESS profile with TLS gets a DPI option even though HasDpiSwitch gives its family
        /// none.
        /// </summary>
        [JsonIgnore]
        public bool HasDpi => ProxyKinds.HasDpiSwitch(KindValue) || IsTls;

        // Шифрует ли режим трафик.
        [JsonIgnore]
        public bool IsEncrypted => KindValue switch
        {
            ProxyKind.Https or ProxyKind.Shadowsocks or ProxyKind.WireGuard => true,
            _ => IsTls
        };

        /// <summary>
        /// Tunnel profiles show a heading and the endpoint. The heading is the Amnezia one when
        /// Amnezia settings exist, otherwise the WireGuard label. A missing or empty endpoint is
        /// replaced by ResourceKeys.kE(). Other profiles show label, host and port, and a host
        /// containing a colon is wrapped in ResourceKeys.hu() and ResourceKeys.Nq().
        /// </summary>
        [JsonIgnore]
        public string Summary
        {
            get
            {
                var kind = KindValue;
                if (kind == ProxyKind.WireGuard)
                {
                    var head = Wireguard?.IsAmnezia == true ? ResourceKeys.NQ() : ProxyKinds.Label(kind);
                    return head + ResourceKeys.fn() + (Wireguard?.Endpoint is { Length: > 0 } ep ? ep : ResourceKeys.kE());
                }
                var host = Host.Contains(':', StringComparison.Ordinal)
                    ? ResourceKeys.hu() + Host + ResourceKeys.Nq() : Host;
                return $"{ProxyKinds.Label(kind)}{ResourceKeys.fn()}{host}{ResourceKeys.hU()}{Port.ToString(CultureInfo.InvariantCulture)}";
            }
        }

        /// <summary>
        /// Unlike KindValue, this parses Kind directly, so an unknown code makes the profile
        /// unusable instead of falling back to a default family. WireGuard needs only its settings
        /// object. Other families need a non-empty host and a port from 1 to 65535, so a port of 0
        /// or 70000 fails.
        /// </summary>
        [JsonIgnore]
        public bool IsUsable => Id.Length > 0 && ProxyKinds.Parse(Kind) is { } kind && (
            kind == ProxyKind.WireGuard
                ? Wireguard is not null
                : Host.Length > 0 && Port is > 0 and <= 65535);
    }
}
