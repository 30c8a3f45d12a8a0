using System.Runtime.CompilerServices;

namespace RalmeRo.App.Services;

/// <summary>
/// A public DNS resolver, with its host name and bootstrap addresses.
/// </summary>
public sealed record DnsProvider(
    string Id,
    string Name,
    string Kind,
    string Address,
    string Host,
    IReadOnlyList<string> BootstrapIps)
{
    /// <summary>Upstream address of the resolver.</summary>
    public string Address { get; init; } = Address;

    /// <summary>Short sub-line: kind · host · first bootstrap IP.</summary>
    public string Detail => $"{Kind.ToUpperInvariant()} · {Host} · {(BootstrapIps.Count > 0 ? BootstrapIps[0] : "-")}";

    /// <summary>
    /// Each provider's Id is what SettingsData.DnsProviderId stores, so changing an Id breaks saved
    /// selections.
    /// </summary>
    public static readonly DnsProvider Cloudflare = new(
        "cloudflare", "Cloudflare", "doh", "udp://1.1.1.1:53",
        "cloudflare-dns.com", new[] { "1.1.1.1", "1.0.0.1" });

    public static readonly DnsProvider Google = new(
        "google", "Google", "doh", "udp://8.8.8.8:53",
        "dns.google", new[] { "8.8.8.8", "8.8.4.4" });

    /// <summary>
    /// A single bootstrap IP is enough: Detail shows only the first one, or "-" when the list is
    /// empty.
    /// </summary>
    public static readonly DnsProvider Quad9 = new(
        "quad9", "Quad9", "doh", "udp://9.9.9.9:53",
        "dns.quad9.net", new[] { "9.9.9.9" });

    public static readonly DnsProvider AdGuard = new(
        "adguard", "AdGuard", "doh", "udp://94.140.14.14:53",
        "dns.adguard.com", new[] { "94.140.14.14", "94.140.15.15" });

    public static readonly DnsProvider Mullvad = new(
        "mullvad", "Mullvad", "doh", "udp://194.242.2.2:53",
        "base.dot.mullvad.net", new[] { "194.242.2.2" });

    public static readonly DnsProvider NextDns = new(
        "nextdns", "NextDNS", "doh", "udp://45.90.28.0:53",
        "dns.nextdns.io", new[] { "45.90.28.0", "45.90.30.0" });

    /// <summary>All known resolvers.</summary>
    public static IReadOnlyList<DnsProvider> All { get; } =
        new[] { Cloudflare, Google, Quad9, AdGuard, Mullvad, NextDns };

    /// <summary>Finds the provider whose host equals the part of the label after the
    /// first ':' (the whole label when it has none), ignoring case.</summary>
    public static DnsProvider? FromUpstreamLabel(string label)
    {
        var host = label;
        // Only the first ':' counts, so "doh:dns.google" gives "dns.google", while "a:b:c"
        // compares "b:c" with the host.
        var sep = label.IndexOf(':', StringComparison.Ordinal);
        if (sep >= 0)
        {
            // With ':' as the last character the host becomes empty, and no provider in All
            // matches it.
            host = label[(sep + 1)..];
        }
        // Hosts are compared ordinally without case, so "DNS.Google" matches Google. Returns null
        // when nothing matches, and the first match in All order wins.
        return All.FirstOrDefault(p => string.Equals(p.Host, host, StringComparison.OrdinalIgnoreCase));
    }
}
