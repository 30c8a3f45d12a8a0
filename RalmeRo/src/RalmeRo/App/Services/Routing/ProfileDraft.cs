using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RalmeRo.App.Services.Routing;

/// <summary>
/// Form state for the profile editor. Under WireGuard the server VPN fields
/// are used (endpoint, peer public key, MTU/keepalive, interface addresses
/// and the private/preshared keys), under VLESS the transport / TLS / SNI /
/// path-host fields plus the UUID, and otherwise the method + password.
/// </summary>
public sealed record ProfileDraft
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ProxyKind Kind { get; init; }
    public string Host { get; init; } = string.Empty;
    public string Port { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public string Method { get; init; } = ProxyKinds.DefaultShadowsocksMethod;
    public bool Udp { get; init; }

    /// <summary>Master DPI override for this proxy profile.</summary>
    public bool Dpi { get; init; } = true;

    /// <summary>VLESS-specific — UUID.</summary>
    public string Uuid { get; init; } = string.Empty;

    /// <summary>VLESS transport.</summary>
    public string Transport { get; init; } = ProxyKinds.DefaultTransport;

    /// <summary>VLESS TLS enable. Default true.</summary>
    public bool Tls { get; init; } = true;

    /// <summary>VLESS SNI. Empty = unset.</summary>
    public string Sni { get; init; } = string.Empty;

    /// <summary>VLESS WS path.</summary>
    public string WsPath { get; init; } = ProxyKinds.DefaultWsPath;

    /// <summary>VLESS WS host header. Empty = unset.</summary>
    public string WsHost { get; init; } = string.Empty;

    /// <summary>
    /// WireGuard interface addresses, comma-separated (e.g. <c>10.8.0.2/32,fd11::2/128</c>).
    /// </summary>
    public string Addresses { get; init; } = string.Empty;

    /// <summary>WireGuard endpoint (<c>host:port</c>). Empty = unset.</summary>
    public string Endpoint { get; init; } = string.Empty;

    /// <summary>WireGuard peer public key. Empty = unset.</summary>
    public string PeerPublicKey { get; init; } = string.Empty;

    /// <summary>WireGuard MTU text.</summary>
    public string Mtu { get; init; } = ProxyKinds.DefaultMtu.ToString(CultureInfo.InvariantCulture);

    /// <summary>WireGuard keepalive text.</summary>
    public string Keepalive { get; init; } = string.Empty;

    /// <summary>
    /// WireGuard client private key; carried in <see cref="Secrets"/>.
    /// </summary>
    public string? PrivateKey { get; init; }

    /// <summary>
    /// WireGuard pre-shared key (optional); carried in <see cref="Secrets"/>.
    /// </summary>
    public string? PresharedKey { get; init; }

    /// <summary>
    /// AmneziaWG obfuscation parameters taken over from the stored profile's
    /// WireGuard settings. Not user-editable.
    /// </summary>
    public JsonObject? Amnezia { get; init; }

    /// <summary>
    /// The kind's secret set projected out of the flat form fields. VLESS'
    /// UUID is trimmed.
    /// </summary>
    public ProxySecrets Secrets => Kind switch
    {
        ProxyKind.WireGuard => new ProxySecrets(
            PrivateKey: PrivateKey, PresharedKey: PresharedKey),
        ProxyKind.Vless => new ProxySecrets(Uuid: Uuid.Trim()),
        _ => new ProxySecrets(Password: Password),
    };

    /// <summary>
    /// Clone of a stored profile + its secrets into an editor buffer.
    /// </summary>
    public static ProfileDraft From(ProxyProfile p, ProxySecrets s)
    {
        // Throws ArgumentNullException for a null profile or secrets; pass ProxySecrets.None when
        // nothing is stored.
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(s);
        var kind = p.KindValue;
        var w = p.Wireguard;
        // Every nullable stored field falls back to an editor default, so the form never shows
        // null text.
        return new ProfileDraft
        {
            Id = p.Id,
            Name = p.Name,
            Kind = kind,
            Host = p.Host,
            Port = p.Port.ToString(CultureInfo.InvariantCulture),
            Username = p.Username ?? string.Empty,
            Password = s.Password ?? string.Empty,
            Method = p.Method ?? ProxyKinds.DefaultShadowsocksMethod,
            Udp = p.Udp ?? ProxyKinds.DefaultUdp(kind),
            Dpi = p.DpiEnabled,
            Uuid = s.Uuid ?? string.Empty,
            Transport = p.Transport == ProxyKinds.TransportTcp
                ? ProxyKinds.TransportTcp
                : ProxyKinds.DefaultTransport,
            Tls = p.Security != ProxyKinds.SecurityNone,
            Sni = p.Sni ?? string.Empty,
            WsPath = string.IsNullOrEmpty(p.WsPath) ? ProxyKinds.DefaultWsPath : p.WsPath,
            WsHost = p.WsHost ?? string.Empty,
            Addresses = w is null ? string.Empty : string.Join(", ", w.Addresses),
            Endpoint = w?.Endpoint ?? string.Empty,
            PeerPublicKey = w?.PeerPublicKey ?? string.Empty,
            Mtu = (w?.Mtu ?? ProxyKinds.DefaultMtu).ToString(CultureInfo.InvariantCulture),
            Keepalive = w?.Keepalive is { } k ? k.ToString(CultureInfo.InvariantCulture) : string.Empty,
            PrivateKey = s.PrivateKey,
            PresharedKey = s.PresharedKey,
            Amnezia = w?.Amnezia,
        };
    }
}
