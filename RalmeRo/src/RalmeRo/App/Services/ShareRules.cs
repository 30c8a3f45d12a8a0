/*
 * Decides whether to show a share prompt from a snapshot of settings, counters and millisecond
 * timestamps; each blocking condition returns false before the final day check.
 */
namespace RalmeRo.App.Services;

public sealed record ShareInput(
    bool Enabled,
    long MinDays,
    long CooldownDays,
    long MaxShows,
    long ProtectionDays,
    long Launches,
    long LastPromptMs,
    long Shows,
    long LastReviewPromptMs,
    long NowMs,
    bool PromptedThisLaunch,
    bool OtherPromptThisLaunch,
    bool ReviewDue,
    bool Healthy,
    bool Blocked);

public static class ShareRules
{
    private const long DayMs = 86400000;
    public const string TriggerDays = "days";
    public const long DaysAfterReviewPrompt = 3;

    public static bool ShouldPrompt(ShareInput i)
    {
        ArgumentNullException.ThrowIfNull(i);

        if (!i.Enabled || i.Blocked || !i.Healthy ||
            i.PromptedThisLaunch || i.OtherPromptThisLaunch || i.ReviewDue)
            return false;
        if (i.Launches < 2)
            return false;
        if (i.MaxShows > 0 && i.Shows >= i.MaxShows)
            return false;
        // Cooldown is at least one day: with CooldownDays 0 and a prompt 12 hours ago, 43200000 <
        // 86400000, so no prompt.
        if (i.LastPromptMs > 0 && i.NowMs - i.LastPromptMs < Math.Max(i.CooldownDays, 1) * DayMs)
            return false;
        if (i.LastReviewPromptMs > 0 && i.NowMs - i.LastReviewPromptMs < DaysAfterReviewPrompt * DayMs)
            return false;

        // MinDays below 1 counts as 1, so at least one protection day is needed.
        return i.ProtectionDays >= Math.Max(i.MinDays, 1);
    }
}
