namespace RalmeRo.App.Services.Live;

/// <summary>
/// One flow as drawn. Immutable fields are fixed at construction; StartMs and Arrived are
/// the two fields set afterwards.
/// </summary>
public sealed class LivePacket
{
    /// <summary>
    /// Id, label, app, exit, split, outcome and queue time are fixed here; only StartMs and Arrived
    /// change later.
    /// </summary>
    public LivePacket(ulong id, string label, string? app, FlowExit exit,
                      bool split, FlowOutcome outcome, long queuedMs)
    {
        Id = id;
        Label = label;
        App = app;
        Exit = exit;
        Split = split;
        Outcome = outcome;
        QueuedMs = queuedMs;
    }

    public ulong Id { get; }
    public string Label { get; }
    public string? App { get; }
    public FlowExit Exit { get; }
    public bool Split { get; }
    public FlowOutcome Outcome { get; }
    public long QueuedMs { get; }

    /// Start time in ms, set after construction.
    public long StartMs { get; set; }

    /// Set once the packet has arrived.
    public bool Arrived { get; set; }
}
