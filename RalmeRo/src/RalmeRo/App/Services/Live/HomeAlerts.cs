namespace RalmeRo.App.Services.Live;

/// <summary>
/// The Home banner's alert state: all resolvers down (dns), and a recently reported
/// site (host, expiring after a while).
/// </summary>
public sealed class HomeAlerts
{
    /// <summary>How long a reported host stays current.</summary>
    public static readonly TimeSpan RecentTtl = TimeSpan.FromHours(1);

    /// <summary>
    /// _hostAt is meaningful only while _host is set.
    /// </summary>
    private string? _host;
    private DateTimeOffset _hostAt;

    public bool DnsAllFailed { get; private set; }

    /// <summary>
    /// One engine event; true when the banner state changed.
    /// </summary>
    public bool OnEvent(string type, string? change, string? host, DateTimeOffset now)
    {
        switch (type)
        {
            // An SNI event with no host is ignored; a new host always replaces the old one and
            // restarts its hour, and is reported as a change even when the host is the same.
            case CoreEventType.Sni
                when !string.IsNullOrEmpty(host):
                _host = host;
                _hostAt = now;
                return true;
            // Other DNS changes fall through and report no change.
            case CoreEventType.Dns when change == CoreEventChange.AllFail:
                return Set(true);
            case CoreEventType.Dns when change == CoreEventChange.Recovered:
                return Set(false);
        }
        return false;
    }

    /// <summary>Resets the alerts; true if anything needed clearing.</summary>
    public bool Clear()
    {
        // A stale host still counts as something to clear, since only RecentHost applies the
        // expiry.
        var changed = DnsAllFailed || _host is not null;
        DnsAllFailed = false;
        _host = null;
        return changed;
    }

    /// <summary>The recently reported host; null once stale.</summary>
    public string? RecentHost(DateTimeOffset now) =>
        _host is not null && now - _hostAt < RecentTtl ? _host : null;

    /// <summary>
    /// Reports a change only when the flag actually flips, so repeated all-fail events do not
    /// redraw.
    /// </summary>
    private bool Set(bool dns)
    {
        if (DnsAllFailed == dns) return false;
        DnsAllFailed = dns;
        return true;
    }
}
