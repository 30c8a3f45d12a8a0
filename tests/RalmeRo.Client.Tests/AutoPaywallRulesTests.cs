using RalmeRo.App.Services;

namespace RalmeRo.Client.Tests;

/// <summary>
/// Checks when the automatic paywall appears. Shows is an input that passes every rule, and each
/// case changes one field to show which rule stops it. ShowsInCampaign decides whether a stored
/// count still applies.
/// </summary>
public class AutoPaywallRulesTests
{
    // Premium on, product known, not paid, inside an open campaign, third launch, never shown.
    private static readonly AutoPaywallInput Shows =
        new(true, true, true, true, false, 0, 0, 3, 24, 2, 3, 0, 0, 1_000_000_000_000, false, false);

    [Fact]
    public void ShownOnlyWhenEveryRulePasses()
    {
        // A paid user, an unknown product, two launches or a blocked state each stop the paywall.
        Assert.True(AutoPaywallRules.ShouldShow(Shows));
        Assert.False(AutoPaywallRules.ShouldShow(Shows with { PremiumActive = true }));
        Assert.False(AutoPaywallRules.ShouldShow(Shows with { EntitlementKnown = false }));
        Assert.False(AutoPaywallRules.ShouldShow(Shows with { Launches = 2 }));
        Assert.False(AutoPaywallRules.ShouldShow(Shows with { Blocked = true }));
    }

    [Fact]
    public void CampaignWindowCooldownAndCapBoundTheShows()
    {
        const long now = 1_000_000_000_000;
        // Start and End are in seconds while the clock is in milliseconds. The start second is
        // inside the window and the end second is outside it.
        Assert.True(AutoPaywallRules.ShouldShow(Shows with { Start = now / 1000, End = now / 1000 + 1 }));
        Assert.False(AutoPaywallRules.ShouldShow(Shows with { End = now / 1000 }));
        // The cooldown is 24 hours inclusive: 23 hours after the last show is too soon, exactly 24
        // passes. Two shows reach the cap, and a cap of 0 means unlimited.
        Assert.False(AutoPaywallRules.ShouldShow(Shows with { LastShowMs = now - 23 * 3_600_000, Shows = 1 }));
        Assert.True(AutoPaywallRules.ShouldShow(Shows with { LastShowMs = now - 24 * 3_600_000, Shows = 1 }));
        Assert.False(AutoPaywallRules.ShouldShow(Shows with { Shows = 2 }));
        Assert.True(AutoPaywallRules.ShouldShow(Shows with { MaxShows = 0, Shows = 50 }));
        // A new campaign starts its count again.
        Assert.Equal(0, AutoPaywallRules.ShowsInCampaign(7, 2, 8));
        Assert.Equal(2, AutoPaywallRules.ShowsInCampaign(8, 2, 8));
    }
}
