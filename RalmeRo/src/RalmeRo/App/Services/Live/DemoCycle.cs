namespace RalmeRo.App.Services.Live;
/// <summary>
/// Ambient demo packets shown in lanes 0-2 while no real traffic flows.
/// </summary>
public static class DemoCycle
{
    public const long StepMs = 4_500;
    public const long AfterMs = 5_000;
    public const int Packets = 3;
    public const long TravelMs = 2_000;
    private const long FirstMs = 300;
    private const long SpacingMs = 1_000;
    /// <summary>Gate for the ambient demo in the tray HUD: always on while
    /// <paramref name="on"/> is false, otherwise once idle for
    /// <see cref="AfterMs"/>.</summary>
    public static bool Active(bool on, bool busy, long lastFlowMs, long now) =>
        !on || (!busy && now - lastFlowMs > AfterMs);
    /// <summary>
    /// The lane advances every StepMs and cycles 0,1,2. For example, an elapsed time of 10000 gives
    /// step 2, which is lane 2.
    /// </summary>
    public static int Lane(long elapsed) => (int)(Math.Max(elapsed, 0) / StepMs % Packets);
    /// <summary>Normalised progress for packet <paramref name="k"/> (0..<see cref="Packets"/>),
    /// or null when that slot isn't in flight.</summary>
    public static double? PacketProgress(long elapsed, int k)
    {
        // Slot k starts FirstMs plus k·SpacingMs into each step. For example, k=2 starts at 2300
        // ms and flies until 4300 ms, which is inside the 4500 ms step.
        var local = Math.Max(elapsed, 0) % StepMs - FirstMs - k * SpacingMs;
        return local is < 0 or > TravelMs ? null : (double)local / TravelMs;
    }
    public static bool Split(int lane) => lane != 2;
    public static bool Lock(int lane) => lane != 0;
    public static double EdgeFade(double u) =>
        u < 0.04 ? u / 0.04 : u > 0.96 ? (1 - u) / 0.04 : 1;
    /// <summary>Cuts long labels to <paramref name="max"/> characters,
    /// trimming trailing dots and dashes before the ellipsis.</summary>
    public static string ShortLabel(string text, int max = 22) =>
        text.Length <= max ? text : text[..(max - 1)].TrimEnd('.', '-') + "…";
}
