using System;

namespace RalmeRo.App.Services;

/// <summary>
/// Inputs for deciding whether the scripted upsell may be shown on this
/// launch. Times are unix seconds for the date window and milliseconds for
/// the per-show cooldown, matching how each is stored.
/// </summary>
public sealed record AutoPaywallInput(
    bool PremiumEnabled,
    bool AutoEnabled,
    bool Configured,
    bool EntitlementKnown,
    bool PremiumActive,
    long Start,
    long End,
    long MinLaunches,
    long CooldownHours,
    long MaxShows,
    long Launches,
    long LastShowMs,
    long Shows,
    long NowMs,
    bool ShownThisLaunch,
    bool Blocked);

/// <summary>
/// The pure decision for the scripted upsell, unit-testable with no WinUI or
/// clock in sight.
/// </summary>
public static class AutoPaywallRules
{
    private const long HourMs = 3_600_000;

    /// <summary>
    /// Every earlier check can only veto; a true result needs all of them to pass, with the
    /// per-campaign cap last.
    /// </summary>
    public static bool ShouldShow(AutoPaywallInput i)
    {
        ArgumentNullException.ThrowIfNull(i);

        // Something else is already on screen (consent, onboarding, a sheet).
        if (i.ShownThisLaunch || i.Blocked)
        {
            return false;
        }

        // Premium switched off in Settings silences it entirely.
        if (!i.PremiumEnabled || !i.AutoEnabled)
        {
            return false;
        }

        // Nothing to sell against until the product is known, and never to a
        // customer we know already paid.
        if (!i.Configured || !i.EntitlementKnown || i.PremiumActive)
        {
            return false;
        }

        // Campaign window. Unset bounds mean "always".
        var now = i.NowMs / 1000;
        // Start is inclusive and End exclusive: with Start=100 and End=200, a NowMs of 199_999
        // gives now=199 and shows, while 200_000 gives 200 and does not.
        if ((i.Start != 0 && now < i.Start) || (i.End != 0 && now >= i.End))
        {
            return false;
        }

        // Not before the Nth cold start — and never on the very first one.
        if (i.Launches < 2 || i.Launches < i.MinLaunches)
        {
            return false;
        }

        // Time-based cooldown between campaign shows (0 = none).
        if (i.LastShowMs > 0 && i.NowMs - i.LastShowMs < Math.Max(i.CooldownHours, 0) * HourMs)
        {
            return false;
        }

        // Total per campaign (0 = unlimited).
        return i.MaxShows <= 0 || i.Shows < i.MaxShows;
    }

    /// <summary>
    /// How many shows THIS campaign has had. A new dashboard campaign changes
    /// its id, so its shows start from 0 again — without this, a campaign
    /// whose cap had been reached could never return.
    /// </summary>
    public static long ShowsInCampaign(long? storedCampaign, long storedShows, long campaign)
        => storedCampaign == campaign ? storedShows : 0;
}
