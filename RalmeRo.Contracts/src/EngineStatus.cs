namespace RalmeRo.Contracts;

/// <summary>Ошибка движка: код, сообщение и необязательный нативный код.</summary>
public sealed record EngineError(string Code, string Message, int? NativeCode = null);

/// <summary>Снимок статистики движка.</summary>
public sealed record CoreStats
{
    /// <summary>
    /// A snapshot created without a state reports "stopped" and not an empty string.
    /// </summary>
    public string State { get; init; } = "stopped";
    public long UptimeS { get; init; }
    public long BytesUp { get; init; }
    public long BytesDown { get; init; }
    public long FlowsActive { get; init; }
    public long FlowsTotal { get; init; }
    public long BlockedTotal { get; init; }
    public long DesyncedTotal { get; init; }
    public long DnsQueries { get; init; }
    public string DnsUpstream { get; init; } = "";
    public ulong LastFlowId { get; init; }

    // Распад FlowsTotal на закрытые с результатом; null — значение не передано.
    public ulong? FlowsOk { get; init; }
    public ulong? FlowsFailed { get; init; }
}
