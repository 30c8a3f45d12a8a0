namespace RalmeRo.Contracts;

/// <summary>
/// MaxFrameBytes is 4 * 1024 * 1024 = 4,194,304 bytes per length-prefixed frame.
/// </summary>
public static class PipeLimits
{
    /// <summary>Hard cap on a single frame. Exceeding it is a protocol error.</summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    /// <summary>Hard cap on flows in one FlowsRequest; the service clamps a larger Max to it.</summary>
    public const uint MaxFlowsPerRequest = 1000;
}
