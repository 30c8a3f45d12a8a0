using System.Globalization;

namespace RalmeRo.Service.Engine;

/// <summary>
/// Notices that the tunnel has stopped working while the core still looks
/// healthy.
/// </summary>
/// <remarks>
/// <para>
/// The Windows filter's own failure count is no use here: its <c>late_block</c>
/// counter tallies connections that <i>succeeded</i> while on the wrong route,
/// so it climbs precisely when things are fine and stays still when DNS has
/// died. The signal is the core's least-noisy
/// <c>error_kind</c>: every <c>dns</c>/<c>connect</c>/<c>relay</c> failure is
/// an attempt to reach somewhere that did not answer, and a single one of those
/// is meaningless - the sites people visit fail at an ordinary rate on their
/// own.
/// </para>
///
/// <para>
/// What is meaningful is a <i>burst</i>: failures over and over for at least
/// <see cref="Window"/> while the machine's network address has not changed and
/// not one connection has managed to get out. When that happens the first move
/// is to re-resolve the proxy host, the second is to restart the core process,
/// and only then is the connection declared unusable - no point on any of this
/// while the link is changing underneath.
/// </para>
/// 
/// <para>
/// Each step is taken once, then left alone for <see cref="RetryAfter"/>, so a
/// network that never comes back ends on <i>unstable</i> rather than in a
/// restart loop. A success while unstable is a recovery, and the same thing
/// happening once is enough to tell the two apart - the core's failure counters
/// turn out to run in the tens of thousands on a perfectly working connection,
/// so a threshold in them was just a number to look up.
/// </para>
/// 
/// <para>
/// Kept free of the process and of the clock: the caller gathers the sample,
/// and this names the action, which makes it testable without standing either
/// up.
/// </para>
/// </remarks>
internal sealed class StallWatchdog
{
    /// <summary>
    /// How long failures have to keep arriving before they count as a stall. A
    /// blip shorter than this was probably somebody else's timeout.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(20);

    /// <summary>The pause between one thing being tried and the next.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(10);

    /// <summary>The fewest failures that can make a stall.</summary>
    public const int MinFailures = 3;

    /// <summary>How many failure descriptions a sample keeps.</summary>
    private const int FailedKept = 5;

    /// <summary>
    /// Watching arms the first step, NetworkChanged waits for the second, Restarted waits for the
    /// third, and Unstable is the end state that only a success or Reset leaves.
    /// </summary>
    private enum Stage { Watching, NetworkChanged, Restarted, Unstable }

    private Stage _stage;
    private TimeSpan _stageAt;
    /// <summary>
    /// Null until the first failure after a clear, so an empty window never counts as a stall
    /// however long it lasts.
    /// </summary>
    private TimeSpan? _firstFailureAt;
    private int _failures;
    private int _failuresSinceStage;

    /// <summary>
    /// The core is judged unusable. There is no re-arming from the outside: a
    /// watchdog that forgot it had given up would restart the core on every
    /// sample forever.
    /// </summary>
    public bool IsUnstable => _stage == Stage.Unstable;

    /// <summary>
    /// The connection's network address changed. Every failure measured up to
    /// now was the old one's, and counting them against the new one would
    /// restart a core that never got the chance to use it.
    /// </summary>
    public void Reset()
    {
        _stage = Stage.Watching;
        ClearWindow();
    }

    private void ClearWindow()
    {
        _firstFailureAt = null;
        _failures = 0;
        _failuresSinceStage = 0;
    }

    /// <summary>
    /// Called once per sample with a monotonic time; returns at most one action, which the caller
    /// carries out.
    /// </summary>
    public Action OnSample(TimeSpan now, Sample sample, bool networkPresent)
    {
        // Any success ends a stall outright, at any stage: a previous stall advance already cleared the
        // window, so this is what re-arms the watchdog. But report that only when the watchdog had given
        // up (Unstable); a single application-level error mid-run records one failure, and then ordinary
        // traffic successes would otherwise spam an "Unstable-cleared" line every few seconds. Only a
        // genuine recovery reports (and even that only once).
        if (sample.Successes > 0)
        {
            // Read the stage before Reset, because Reset puts it back to Watching.
            var wasUnstable = _stage == Stage.Unstable;
            Reset();
            return wasUnstable ? Action.Recovered : Action.None;
        }

        // No interface means the machine is asleep or mid-hand-over: the core's
        // socket has not died, it just has nowhere to send to, and restarting
        // it over that is how a watchdog turns a wifi change into no VPN.
        if (!networkPresent)
        {
            // Only the window is cleared, not the stage, so a step already taken is not repeated
            // once the link comes back.
            ClearWindow();
            return Action.None;
        }

        if (sample.Failures > 0)
        {
            // Anchors the window at the first failing sample, so a 20 second window means 20
            // seconds after the first failure.
            _firstFailureAt ??= now;
            _failures += sample.Failures;
            _failuresSinceStage += sample.Failures;
        }

        // No failure since the last clear means there is nothing to judge, whatever the stage.
        if (_firstFailureAt is not { } first)
        {
            return Action.None;
        }

        // Both conditions are needed: 3 failures within 2 seconds and 1 failure 30 seconds ago are
        // each not a stall.
        var inWindow = now - first >= Window && _failures >= MinFailures;

        switch (_stage)
        {
            case Stage.Watching:
                return inWindow ? Advance(Stage.NetworkChanged, now, Action.NetworkChanged) : Action.None;

            case Stage.NetworkChanged:
                // The stall window is not rechecked here; 10 seconds plus at least one new failure
                // since the re-resolve is enough to restart.
                if (now - _stageAt >= RetryAfter && _failuresSinceStage > 0)
                {
                    var acted = Advance(Stage.Restarted, now, Action.Restart);
                    // The window is cleared after the restart, so the new core has to build up a
                    // full window of its own before Unstable.
                    ClearWindow();
                    return acted;
                }
                return Action.None;

            case Stage.Restarted:
                return inWindow ? Advance(Stage.Unstable, now, Action.Unstable) : Action.None;
        }

        // Reached from Unstable; it stays there until a success or Reset.
        return Action.None;
    }

    private Action Advance(Stage next, TimeSpan now, Action action)
    {
        _stage = next;
        _stageAt = now;
        _failuresSinceStage = 0;
        return action;
    }

    /// <summary>
    /// Whether an address names this machine or its own link.
    /// </summary>
    public static bool IsLocal(string ip)
    {
        if (string.IsNullOrEmpty(ip))
        {
            return false;
        }
        var normalized = ip.ToLowerInvariant();

        // Any colon means IPv6: loopback, link-local and unique-local (fc00::/7) count as local.
        if (normalized.Contains(':', StringComparison.Ordinal))
        {
            return normalized == "::1"
                || normalized.StartsWith("fe80:", StringComparison.Ordinal)
                || normalized.StartsWith("fc", StringComparison.Ordinal)
                || normalized.StartsWith("fd", StringComparison.Ordinal);
        }

        // Exactly four decimal octets. `dst_ip` is untrusted daemon-emitted
        // JSON, so walking raw string offsets is off the table: an address
        // like "1.2" throws from the substring rather than letting the stall
        // watchdog count it erroneously. Split once, parse each octet, and
        // let any length or value mismatch fall through to `false` captured
        // traffic, the conservative answer for anything we cannot classify.
        var octets = normalized.Split('.');
        if (octets.Length != 4)
        {
            return false;
        }

        var value = new int[4];
        for (var i = 0; i < 4; i++)
        {
            // NumberStyles.None rejects signs, spaces and hex, so "+1" or " 1" is not local.
            // Values above 255 still parse and are simply compared.
            if (!int.TryParse(octets[i], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out value[i]))
            {
                return false;
            }
        }

        return value[0] == 10
            || value[0] == 127
            || value[0] == 169 && value[1] == 254
            || value[0] == 192 && value[1] == 168
            || value[0] == 172 && value[1] >= 16 && value[1] <= 31
            || value[0] == 100 && value[1] >= 64 && value[1] <= 127;
    }

    /// <summary>Every network-level failure the core reports.</summary>
    private static readonly HashSet<string> NetworkFailures = new()
    {
        "dns", "connect", "relay", "proxy_unreachable", "proxy_timeout", "proxy", "tunnel",
    };

    public static Sample Count(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // An empty body is silence, with no LastId, the same as an unreadable one.
            return new Sample(0, 0, null);
        }
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;

            var successes = 0;
            var failures = 0;
            var failed = new List<string>();
            if (root.TryGetProperty("flows", out var flows) && flows.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var flow in flows.EnumerateArray())
                {
                    var kind = Str(flow, "error_kind");
                    var details = Str(flow, "error");

                    if (kind is not null && NetworkFailures.Contains(kind))
                    {
                        failures++;
                        // Keeps only the latest five descriptions; the failure count itself is not
                        // capped.
                        if (failed.Count == FailedKept)
                        {
                            failed.RemoveAt(0);
                        }
                        var host = Str(flow, "host");
                        // A missing or non-integer port shows as 0 rather than failing the whole
                        // sample.
                        var port = flow.TryGetProperty("dst_port", out var portElement) && portElement.ValueKind == System.Text.Json.JsonValueKind.Number && portElement.TryGetInt32(out var v) ? v : 0;
                        failed.Add($"{kind} {Str(flow, "proto")} {Str(flow, "dst_ip")}:{port}{(host is null ? "" : " (" + host + ")")}: {details}");
                        continue;
                    }

                    // A TCP connection that closed clean, never touching the machine itself.
                    // Deliberately not the counters - those moved while tunnel:false carried
                    // real traffic, which is exactly the condition being watched for - and
                    // deliberately not "anything up": UDP floods the capture with STUN and
                    // mDNS, and a watchdog that any chatter keeps alive watches nothing.
                    var clean = Str(flow, "proto") == "tcp"
                        && Str(flow, "action") is "direct" or "desync"
                        && !IsLocal(Str(flow, "dst_ip"));
                    // An error text with no known kind is neither a failure nor a success.
                    if (string.IsNullOrEmpty(details) && kind is null && clean)
                    {
                        successes++;
                    }
                }
            }

            // LastId stays null unless it is a non-negative integer that fits in a ulong.
            ulong? lastId = root.TryGetProperty("last_id", out var last) && last.ValueKind == System.Text.Json.JsonValueKind.Number && last.TryGetUInt64(out var id)
                ? id
                : null;

            return new Sample(successes, failures, lastId, failed);
        }
        catch (System.Text.Json.JsonException)
        {
            // A body we cannot read is a body we treat as silence, not as proof of failure.
            return new Sample(0, 0, null);
        }
    }

    private static string? Str(System.Text.Json.JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()
            : null;

    public record struct Sample(int Successes, int Failures, ulong? LastId, IReadOnlyList<string>? Failed = null);

    public enum Action { None, NetworkChanged, Restart, Unstable, Recovered }
}
