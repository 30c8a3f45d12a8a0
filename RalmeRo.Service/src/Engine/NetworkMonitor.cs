/*
 * Watches for network changes and reports them through Changed with whether the network is
 * present. Each system address or availability notification re-arms a one-shot timer, so a burst
 * of notifications leads to one Evaluate. Evaluate compares a fingerprint of up adapters and their
 * non-zero gateways with the last one stored under the lock. When the network seems to vanish, it
 * checks again before reporting the loss. Start records the baseline and subscribes, and Dispose
 * unsubscribes and releases the timer.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace RalmeRo.Service.Engine;

/// Слежение за сетью. NetworkChange уведомляет о любых изменениях, поэтому
/// сравнивается отпечаток работающих адаптеров без собственного туннельного
/// адаптера. Пропадание сети подтверждается повторной проверкой.
internal sealed class NetworkMonitor : IDisposable
{
    public event EventHandler<bool>? Changed;

    /// <summary>
    /// Adapters with this name are left out of the fingerprint, so that adapter going up or down
    /// never counts as a network change.
    /// </summary>
    public const string AdapterName = "GreenTunnel";
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LossConfirm = TimeSpan.FromMilliseconds(500);

    private readonly Lock _lock = new();
    private readonly Timer _timer;
    private string _signature = "";
    /// <summary>
    /// Starts as true, so NetworkPresent reports a network until Start takes the first snapshot.
    /// </summary>
    private bool _present = true;
    /// <summary>
    /// Set when the first evaluation sees a loss. The next evaluation then accepts whatever it
    /// finds and clears the flag.
    /// </summary>
    private bool _confirmingLoss;

    private bool _started;

    public NetworkMonitor()
    {
        // The timer is created disarmed. It only fires after Rearm or the loss re-check gives it a
        // due time.
        _timer = new Timer(_ => Evaluate(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public bool NetworkPresent { get { lock (_lock) return _present; } }

    public void Start()
    {
        lock (_lock)
        {
            // Repeated calls return here, so the handlers are never subscribed twice.
            if (_started) return;
            _started = true;
            (_signature, _present) = Snapshot();
        }
        // The handlers are attached after the baseline is taken, so the first evaluation compares
        // against a real snapshot.
        NetworkChange.NetworkAddressChanged += OnSystemChange;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChange;
    }

    private void OnSystemChange(object? sender, EventArgs e) => Rearm();
    private void OnAvailabilityChange(object? sender, NetworkAvailabilityEventArgs e) => Rearm();

    /// Перезапускает окно отскока: одно срабатывание через Debounce.
    private void Rearm()
    {
        // Each call moves the due time out again, so the timer fires once, one Debounce after the
        // last notification. For example, notifications at 0, 0.3 and 0.8 s give one Evaluate at
        // about 1.8 s.
        _timer.Change(Debounce, Timeout.InfiniteTimeSpan);
    }

    private void Evaluate()
    {
        bool changed, present;
        lock (_lock)
        {
            var (sig, pres) = Snapshot();
            // Only a change from present to absent is held back. A return of the network, or a new
            // fingerprint while present, is applied at once.
            if (!pres && _present && !_confirmingLoss)
            {
                // Пропадание сети подтверждается повторной проверкой
                _confirmingLoss = true;
                _timer.Change(LossConfirm, Timeout.InfiniteTimeSpan);
                return;
            }
            _confirmingLoss = false;
            // Changed is raised when the adapters or addresses differ, even if presence stays the
            // same.
            changed = sig != _signature || pres != _present;
            _signature = sig;
            _present = pres;
            present = pres;
        }
        if (changed)
        {
            // Raised after the lock is released, so handlers never run while the lock is held.
            Changed?.Invoke(this, present);
        }
    }

    /// Отпечаток состояния сети: адреса и шлюзы работающих адаптеров, кроме
    /// loopback, туннельных и собственного адаптера. Сеть есть, если у
    /// какого-либо из них есть ненулевой шлюз.
    private static (string signature, bool present) Snapshot()
    {
        var sb = new StringBuilder();
        var present = false;
        NetworkInterface[] nics;
        // If adapters can't be listed, the result is an empty fingerprint with no network.
        // Evaluate then treats this as a loss to confirm.
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return ("", false); }

        // Adapters are sorted by Id so the same adapters always give the same string, whatever
        // order the system lists them in.
        foreach (var ni in nics.OrderBy(n => n.Id, StringComparer.Ordinal))
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            if (string.Equals(ni.Name, AdapterName, StringComparison.OrdinalIgnoreCase)) continue;

            IPInterfaceProperties props;
            try { props = ni.GetIPProperties(); }
            catch (NetworkInformationException) { continue; }

            sb.Append(ni.Id).Append('|');
            foreach (var a in props.UnicastAddresses) sb.Append(a.Address).Append(',');
            sb.Append('|');
            foreach (var g in props.GatewayAddresses)
            {
                var addr = g.Address;
                var nonZero = addr.AddressFamily switch
                {
                    System.Net.Sockets.AddressFamily.InterNetwork => !addr.Equals(IPAddress.Any),
                    System.Net.Sockets.AddressFamily.InterNetworkV6 => !addr.Equals(IPAddress.IPv6Any),
                    _ => false,
                };
                if (!nonZero) continue;
                present = true;
                sb.Append(addr).Append(',');
            }
            sb.Append(';');
        }
        return (sb.ToString(), present);
    }

    /// Снимок адаптеров для диагностики.
    public static string Describe()
    {
        // Gives "unknown" if adapters can't be listed and "none" if none pass the filters. Unlike
        // Snapshot, adapters keep the system's order.
        NetworkInterface[] nics;
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return "unknown"; }

        var parts = new List<string>();
        foreach (var ni in nics)
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            if (string.Equals(ni.Name, AdapterName, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var ip = ni.GetIPProperties();
                var ipv4 = ip.UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                var ipv6 = ip.UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal);
                var fam = ipv4 && ipv6 ? "IPv4+IPv6" : ipv4 ? "IPv4" : ipv6 ? "IPv6" : "no address";
                var gw = ip.GatewayAddresses.Count(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
                // Gives for example "Ethernet (Ethernet, IPv4+IPv6, 1 gateway, 2 DNS)". IPv6
                // link-local addresses don't count toward the family label.
                parts.Add($"{ni.Name} ({ni.NetworkInterfaceType}, {fam}, {gw} gateway, {ip.DnsAddresses.Count} DNS)");
            }
            catch (NetworkInformationException) { parts.Add($"{ni.Name} ({ni.NetworkInterfaceType})"); }
        }
        return parts.Count == 0 ? "none" : string.Join("; ", parts);
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnSystemChange;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChange;
        _timer.Dispose();
    }
}
