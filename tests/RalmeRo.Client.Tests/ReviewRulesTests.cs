using RalmeRo.App.Services;

namespace RalmeRo.Client.Tests;

public class ReviewRulesTests
{
    // Healthy, second launch or later, never asked before, one protected day of the three asked for.
    private static ReviewInput Input(ReviewTrigger trigger) =>
        new(true, 3, 3, trigger, 1, 5, 0, 1_000_000_000_000, false, true, false);

    [Fact]
    public void OnlyTheAutomaticAskWaitsForProtectedDays()
    {
        Assert.False(ReviewRules.ShouldPrompt(Input(ReviewTrigger.Auto)));
        Assert.True(ReviewRules.ShouldPrompt(Input(ReviewTrigger.Manual)));
    }
}
