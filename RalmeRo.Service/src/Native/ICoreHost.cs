namespace RalmeRo.Service.Native;

/// <summary>
/// Host callbacks the core invokes for the events and log lines it emits.
/// </summary>
internal interface ICoreHost
{
    /// <summary>Called for every event the core emits, as JSON.</summary>
    void OnCoreEvent(string eventJson);

    /// <summary>Called for every log line the core writes.</summary>
    void OnCoreLog(int level, string message);
}
