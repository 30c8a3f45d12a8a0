using RalmeRo.Contracts;
namespace RalmeRo.App.Services.Live;
/// <param name="Domain">Pre-shortened destination for the HUD.</param>
/// <param name="AtMs"><c>Environment.TickCount64</c> time the alert was posted.
/// Used to age it out of <see cref="LiveFlowTracker"/> after a few seconds.</param>
public sealed record LiveAlert(
    FlowOutcome Outcome,
    int Lane,
    string Domain,
    string App,
    long AtMs);
public readonly record struct PacketFrame(
    double Progress,
    int Lane,
    bool Split,
    bool Lock,
    int Tint,
    double Alpha,
    string Label);
/// <summary>
/// Packets are launched one at a time (350 ms gap) and show where the
/// engine sent the real traffic.
/// </summary>
/// <param name="animate">False skips the packet animation and posts
/// alerts straight away.</param>
public sealed class LiveFlowTracker(bool animate)
{
    public const long TravelMs = 2_400;
    public const int MaxOnScreen = 3;
    public const long MinGapMs = 350;
    public const int MaxQueue = 3;
    public const long QueueTtlMs = 3_000;
    public const long AlertMs = 4_500;
    public const long LingerMs = 600;
    private ulong _maxId;
    private long _baseline = -1; // -1 = unknown. First ingest is a silent baseline
    private readonly HashSet<ulong> _reported = [];
    private List<LivePacket> _queue = [];
    private readonly List<LivePacket> _packets = [];
    private readonly Dictionary<FlowStop, LiveAlert> _alerts = [];
    private long _lastStart = long.MinValue / 2;
    /// <summary><c>long.MinValue / 2</c> = no flow yet. Drives the demo
    /// fallback's idle test.</summary>
    public long LastFlowMs { get; private set; } = long.MinValue / 2;
    public bool Animate { get; } = animate;
    public IReadOnlyList<LivePacket> Packets => _packets;
    public IReadOnlyDictionary<FlowStop, LiveAlert> Alerts => _alerts;

    public int Connections { get; private set; }
    public int Failed { get; private set; }
    public int Blocked { get; private set; }
    public LiveAlert? LastIssue { get; private set; }
    public bool Busy => _packets.Count > 0 || _queue.Count > 0 || _alerts.Count > 0;

    public static long NowMs() => Environment.TickCount64;
    /// <summary>New records only (ids above the last seen). Call on every
    /// telemetry tick. Returns alerts for the caller to toast.</summary>
    public List<LiveAlert> Ingest(
        IReadOnlyList<FlowRecord> flows,
        long now,
        Func<FlowRecord, FlowExit> exit,
        Func<FlowRecord, string> label)
    {
        // An empty list gives 0, which counts as a restart whenever any id has been seen.
        var maxId = flows.Count == 0 ? 0 : flows.Max(f => f.Id);
        var toasts = new List<LiveAlert>();
        // First call, or a max id lower than the last seen (the engine restarted and ids began
        // again), only sets the baseline and reports nothing.
        if (_baseline < 0 || maxId < _maxId)
        {
            _baseline = (long)maxId;
            _maxId = maxId;
            _reported.Clear(); // new engine run, ids reset
            return toasts;
        }
        // Ascending id order keeps the queue and the toasts in arrival order.
        foreach (var f in flows.OrderBy(f => f.Id))
        {
            var outcome = FlowOutcomes.Of(f.Action, f.Error, f.ErrorKind);
            // Ids above the high-water mark are new. Lower ids are only looked at when they sit
            // above the baseline, so flows older than the first ingest never toast.
            if (f.Id > _maxId)
            {
                LastFlowMs = now;
                Connections++;
                Tally(outcome);
                // Mark reported so the background path doesn't toast it twice.
                if (outcome != FlowOutcome.Ok) Remember(f.Id);
                var flowExit = exit(f);
                if (Animate)
                    _queue.Add(new LivePacket(
                        f.Id, label(f), f.App, flowExit,
                        f.Action == FlowRecord.ActionBypass, outcome, now));
                else if (outcome != FlowOutcome.Ok)
                    toasts.Add(Post(new(outcome, flowExit.Lane, label(f), f.App, now)));
            }
            else if ((long)f.Id > _baseline && outcome != FlowOutcome.Ok && !_reported.Contains(f.Id))
            {
                // Error flows above the baseline that show up late, under
                // ids already seen, and haven't been reported yet.
                Remember(f.Id);
                Tally(outcome);
                toasts.Add(Post(new(outcome, exit(f).Lane, label(f), f.App, now)));
            }
        }
        // Raised after the loop, so every id in this batch is compared against the old mark.
        _maxId = Math.Max(_maxId, maxId);
        // The queue is trimmed on every ingest so a burst can't grow it past MaxQueue.
        Resolve(now);
        return toasts;
    }
    /// <summary>Advances packets, expires the queue, ages alerts, starts
    /// the next packet. Returns alerts for packets that arrived this
    /// tick.</summary>
    public List<LiveAlert> Tick(long now)
    {
        var toasts = new List<LiveAlert>();
        foreach (var p in _packets)
        {
            // Arrival is the moment progress reaches the outcome's stop. The alert is posted then
            // and not when the flow was ingested.
            if (!p.Arrived && Progress(p, now) >= FlowPhases.GetProgress(FlowOutcomes.Stop(p.Outcome)))
            {
                p.Arrived = true;
                if (p.Outcome != FlowOutcome.Ok)
                    toasts.Add(Post(new(p.Outcome, p.Exit.Lane, p.Label, p.App, now)));
            }
        }
        // A packet stays on screen for LingerMs after its stop so it can fade. For example, a stop
        // at 0.5 gives 1200 ms of travel, and the packet is removed after 1800 ms.
        _packets.RemoveAll(p => now - p.StartMs > StopMs(p) + LingerMs);
        ExpireQueue(now);
        _alerts.Where(kv => now - kv.Value.AtMs > AlertMs).Select(kv => kv.Key).ToList()
            .ForEach(k => _alerts.Remove(k));
        // Only one packet starts per tick, and then only when fewer than MaxOnScreen are visible
        // and MinGapMs has passed since the last start.
        if (_queue.Count > 0 &&
            _packets.Count < MaxOnScreen &&
            now - _lastStart >= MinGapMs)
        {
            var next = _queue[0];
            _queue.RemoveAt(0);
            next.StartMs = now;
            _lastStart = now;
            _packets.Add(next);
        }
        return toasts;
    }
    /// <summary>Arrives at bounce when the outcome has a stop,
    /// clamped so it never overshoots. Negative deltas clamp to 0, so a
    /// clock stepping back can't make packets vanish early.</summary>
    public static double Progress(LivePacket p, long now) =>
        Math.Min(Math.Max((now - p.StartMs) / (double)TravelMs, 0),
                 FlowPhases.GetProgress(FlowOutcomes.Stop(p.Outcome)));
    /// <summary>Time until the packet reaches its stop.</summary>
    public static long StopMs(LivePacket p) =>
        (long)(TravelMs * FlowPhases.GetProgress(FlowOutcomes.Stop(p.Outcome)));
    /// <summary>1 → 0 over the last second of <see cref="AlertMs"/>.
    /// Negative deltas clamp to 1 so the alert doesn't vanish on a
    /// backwards step.</summary>
    public static double AlertAlpha(LiveAlert a, long now) =>
        Math.Min(Math.Max((AlertMs - (now - a.AtMs)) / 1_000.0, 0), 1);
    /// <summary>One frame per packet on screen; packets past their stop
    /// fade out over <see cref="LingerMs"/>.</summary>
    public List<PacketFrame> Frames(long now) =>
        _packets
            .Select(p =>
            {
                var u = Progress(p, now);
                var since = now - p.StartMs - StopMs(p);
                // Before the stop, the packet fades in and out at the path edges. After the stop,
                // it fades out linearly over LingerMs.
                var fade = since <= 0 ? DemoCycle.EdgeFade(u) :
                    Math.Max(0, 1 - since / (double)LingerMs);
                var stuck = p.Arrived && p.Outcome != FlowOutcome.Ok;
                return new PacketFrame(
                    u, p.Exit.Lane, p.Split, p.Exit.Lock,
                    stuck ? FlowOutcomes.IsError(p.Outcome) ? 1 : 2 : 0,
                    fade, p.Label);
            })
            .ToList();
    private void Tally(FlowOutcome outcome)
    {
        // Blocked is counted apart from errors, so one flow never raises both counters.
        if (outcome == FlowOutcome.Blocked) Blocked++;
        else if (FlowOutcomes.IsError(outcome)) Failed++;
    }
    private void Remember(ulong id)
    {
        _reported.Add(id);
        // This caps the set at 2000 ids. Min() scans the whole set on each removal.
        if (_reported.Count > 2_000)
            _reported.Remove(_reported.Min()); // ring capacity, oldest first
    }
    private LiveAlert Post(LiveAlert a)
    {
        // Keyed by stop, so alerts at the same stop replace each other
        // instead of stacking.
        _alerts[FlowOutcomes.Stop(a.Outcome)] = a;
        LastIssue = a;
        return a;
    }
    private void Gone(LivePacket p, long now)
    {
        // A dropped or expired packet still posts its alert, but its toast isn't returned to the
        // caller.
        if (p.Outcome != FlowOutcome.Ok)
            Post(new(p.Outcome, p.Exit.Lane, p.Label, p.App, now));
    }
    private void ExpireQueue(long now)
    {
        // Dead ends expire instead of queueing forever or teleporting in late.
        _queue.RemoveAll(p =>
        {
            // Age is measured from queueing, not from launch. QueueTtlMs is 3000.
            if (now - p.QueuedMs <= QueueTtlMs) return false;
            Gone(p, now);
            return true;
        });
    }
    private void Resolve(long now)
    {
        ExpireQueue(now);
        if (_queue.Count <= MaxQueue) return;
        // Over the cap: keep blocked/error flows, then the newest — those
        // are what the user wants to see on a crowded bridge.
        var keep = _queue
            .OrderByDescending(p => p.Outcome != FlowOutcome.Ok)
            .ThenByDescending(p => p.Id)
            .Take(MaxQueue)
            .Select(p => p.Id).ToHashSet();
        foreach (var p in _queue.Where(p => !keep.Contains(p.Id))) Gone(p, now);
        // Survivors are put back in id order so they launch oldest first.
        _queue = _queue.Where(p => keep.Contains(p.Id)).OrderBy(p => p.Id).ToList();
    }
}
