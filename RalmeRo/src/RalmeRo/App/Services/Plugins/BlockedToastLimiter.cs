namespace RalmeRo.App.Services.Plugins;

/// <summary>
/// Decides whether a blocked host earns a notification: at most one per host per
/// <see cref="Window"/>. Held per host rather than as one number, so one refusal does not
/// silence another host.
/// </summary>
public sealed class BlockedToastLimiter
{
    private const int PruneAbove = 256;

    /// <summary>The interval between popups for one host.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, DateTimeOffset> _last = new(StringComparer.Ordinal);

    /// <summary>
    /// True at most once per <see cref="Window"/> for a host.
    /// </summary>
    public bool TryAcquire(string host, DateTimeOffset now)
    {
        // " Example.COM. " and "example.com" share one key, so a trailing dot or different case
        // does not get a second popup.
        var key = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (key.Length == 0)
            return false;

        // Past the bound, hosts whose window has passed are dropped so the map stops growing.
        if (_last.Count > PruneAbove)
            foreach (var stale in _last.Where(e => now - e.Value >= Window).Select(e => e.Key).ToList())
                _last.Remove(stale);

        // A time earlier than the stored one counts as a new window, so a clock moved back does
        // not hold the host silent for the gap.
        if (_last.TryGetValue(key, out var previous) && now - previous < Window && now >= previous)
            return false;

        _last[key] = now;
        return true;
    }
}
