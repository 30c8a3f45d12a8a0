using System.Linq;
using System.Net.NetworkInformation;

using RalmeRo.Contracts;

namespace RalmeRo.Service.Engine;

/// <summary>
/// Notices that the Wintun adapter has stopped carrying packets while the
/// adapter and the core both still look healthy.
/// </summary>
/// <remarks>
/// <para>
/// This is a different failure to the one <see cref="StallWatchdog"/> watches
/// for. That one concerns connections the core actually made and lost, and it
/// is right to stay quiet while the link is just changing: a network-address
/// change no longer restarts the core, because nothing has asked for it to and
/// another subsystem already owns recovery there.
/// </para>
/// <para>
/// What it cannot see, and what this can: an adapter whose packet path
/// silently goes away while the device, its friendly name and its IP address
/// all stay identical - restarting the core changes none of them. What changes
/// is the side counters: packets keep going out while nothing comes back. That
/// is the wedge, and the only thing that clears it is bouncing the adapter.
/// </para>
/// <para>
/// Kept free of any actual adapter I/O and of the console: the caller gathers
/// the two counter sets and the clock, and this names the action - the same
/// testable shape as the stall watchdog.
/// </para>
/// </remarks>
internal sealed class TunHealth
{
    /// <summary>
    /// How long the adapter may look wedged before it is. Long enough that a
    /// burst the core has not finished sending is not mistaken for one.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How much the core has to have handed to the adapter over the window
    /// before an inbound packet's absence counts as a wedge. A handful of
    /// packets' worth is just as real a wedge as a hundred, but a single mDNS
    /// probe or ARP the adapter declined to answer is nothing.
    /// </summary>
    public const long MinSent = 15;

    /// <summary>
    /// Bounces allowed inside <see cref="TripWindow"/> before giving up.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A machine that cannot clear it otherwise would otherwise be bounced
    /// forever, which gives no error to anything watching the tray and leaves
    /// every program on the machine with no connection - an added connection
    /// stall is materially worse than the one it set out to cure. After this the
    /// detector stays quiet and the trouble indicator stays up.
    /// </para>
    /// <para>
    /// Read the file rather than keep it in memory. The caller creates its detector
    /// again whenever the core restarts, which is exactly when a bounce just fired -
    /// so an in-memory count could never reach the cap.
    /// </para>
    /// </remarks>
    public const int MaxTrips = 3;

    /// <summary>
    /// The previous sample's counters, valid only once _hasPrevious is set.
    /// </summary>
    private long _sent;
    private long _received;
    private bool _hasPrevious;
    /// <summary>
    /// When the current no-reply run started; null while packets are coming back or nothing is
    /// going out.
    /// </summary>
    private TimeSpan? _since;
    /// <summary>
    /// Sent count at the start of the run, so MinSent is measured across the whole run and not just
    /// the last sample.
    /// </summary>
    private long _sentAtSince;

    // Where the bounce count lives. The tray never reads this, so there is no
    // cross-process reader to keep in step.
    private static string Path => System.IO.Path.Combine(Identifiers.DataDirectory, "health.json");

    /// <summary>
    /// The adapter is expected to stop carrying packets for a reason the
    /// counters would otherwise make this call a wedge, so the caller clears what
    /// this one remembered rather than comparing against nothing.
    /// </summary>
    public void Reset()
    {
        _hasPrevious = false;
        _since = null;
    }

    /// <param name="sent">Packets the adapter has taken from the core.</param>
    /// <param name="received">Packets the adapter has handed the core.</param>
    /// <returns>Whether the adapter should be bounced now.</returns>
    public bool OnSample(long sent, long received, TimeSpan at)
    {
        // The earlier values are captured before they are overwritten, because the checks below
        // compare against them.
        var hadPrevious = _hasPrevious;
        var prevSent = _sent;
        var prevReceived = _received;

        _hasPrevious = true;
        _sent = sent;
        _received = received;

        // The first sample only establishes a baseline. Counting from zero
        // would read a fresh connection's outbound burst as a wedge before it
        // has been given a chance to be answered.
        if (!hadPrevious || received != prevReceived || sent < prevSent)
        {
            _since = null;
            return false;
        }

        // Nothing outbound is not a wedge - an idle link and a mute VPN both
        // look like this, and only the second is worth clearing.
        if (sent == prevSent)
        {
            _since = null;
            return false;
        }

        if (_since is null)
        {
            _since = at;
            // The previous sample's count is used, so the packets sent in this first stalled
            // interval count toward MinSent.
            _sentAtSince = prevSent;
        }

        // Both parts are needed. For example, 20 seconds with sent going from 100 to 115 and
        // received unchanged fires, while 100 to 110 does not.
        return at - _since.Value >= Window && sent - _sentAtSince >= MinSent;
    }

    /// <summary>
    /// The name of the adapter whose counters are watched.
    /// </summary>
    public const string AdapterName = "GreenTunnel";

    /// <returns>Packets the adapter has taken from and handed to the stack.</returns>
    public static (long sent, long received)? AdapterCounters()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Matched by exact, case-sensitive name; a missing adapter returns null rather than
            // counters.
            if (nic.Name != AdapterName)
            {
                continue;
            }
            var stats = nic.GetIPStatistics();
            // Only unicast packets are counted, so broadcast and multicast chatter does not move
            // these numbers.
            return (stats.UnicastPacketsSent, stats.UnicastPacketsReceived);
        }
        return null;
    }

    public static readonly TimeSpan TripWindow = TimeSpan.FromMinutes(15);

    /// <summary>Bounces recorded within <see cref="TripWindow"/>.</summary>
    public static int RecentTrips()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Timestamps are Unix seconds; a trip exactly 900 seconds old still counts.
        return ReadTrips().Count(t => now - t <= TripWindow.TotalSeconds);
    }

    /// <summary>Records one more bounce against the window.</summary>
    public static void RecordTrip()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Expired trips are dropped on every write, so the file holds at most one window's worth.
        var trips = ReadTrips().Where(t => now - t <= TripWindow.TotalSeconds).Append(now).ToList();
        try
        {
            DataDirectory.WritePrivateFile(Path, new System.Text.Json.Nodes.JsonObject
            {
                ["trips"] = new System.Text.Json.Nodes.JsonArray([.. trips.Select(t => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(t)!)]),
            }.ToJsonString());
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // The file is only a throttle; failing to write it loses this one
            // count and nothing more.
        }
    }

    public static void ClearTrips()
    {
        try
        {
            System.IO.File.Delete(Path);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Nothing was counted is the same as nothing having been counted.
        }
    }

    private static List<long> ReadTrips()
    {
        try
        {
            if (!System.IO.File.Exists(Path)
                || System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(Path))?["trips"] is not System.Text.Json.Nodes.JsonArray trips)
            {
                return [];
            }
            // Entries that are not numbers, or are zero or below, are skipped rather than failing
            // the read.
            return [.. trips.OfType<System.Text.Json.Nodes.JsonValue>()
                .Select(v => v.TryGetValue<long>(out var t) ? t : 0)
                .Where(t => t > 0)];
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A file we cannot make sense of is a count of nothing.
            return [];
        }
    }
}
