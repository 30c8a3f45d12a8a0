namespace RalmeRo.Contracts;

/// <summary>
/// MaxFrameBytes is 4 * 1024 * 1024 = 4,194,304 bytes per NDJSON line.
/// </summary>
public static class PipeLimits
{
    /// <summary>Hard cap on a single NDJSON frame (one line). Exceeding it is a protocol error.</summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    /// <summary>Hard cap on flows in one ProcessesRequest, enforced at decode.</summary>
    public const uint MaxFlowsPerRequest = 1000;
}
