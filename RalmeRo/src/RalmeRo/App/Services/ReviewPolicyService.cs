using System;

namespace RalmeRo.App.Services;

// What has to happen before a review is asked for: Auto needs a minimum
// number of protected days, Manual does not.
public enum ReviewTrigger
{
    Auto,
    Manual,
}

// Snapshot of everything the rule needs, so the rule is a pure function.
public sealed record ReviewInput(
    bool Enabled,
    long MinDays,
    long CooldownDays,
    ReviewTrigger Trigger,
    long ProtectionDays,
    long Launches,
    long LastPromptMs,
    long NowMs,
    bool PromptedThisLaunch,
    bool Healthy,
    bool Blocked);

public static class ReviewRules
{
    private const long DayMs = 24L * 3600 * 1000;

    public static string Param(this ReviewTrigger trigger) =>
        trigger == ReviewTrigger.Manual ? "manual" : "auto";

    // Distinct days, not raw launches: count only moves when the day does.
    public static (string Day, long) CountDay(string lastDay, long count, string today) =>
        lastDay == today ? (today, count) : (today, count + 1);

    public static bool ShouldPrompt(ReviewInput i)
    {
        if (!i.Enabled || i.Blocked || i.PromptedThisLaunch || !i.Healthy)
        {
            return false;
        }

        // Never on the first launch.
        if (i.Launches < 2)
        {
            return false;
        }

        // LastPromptMs of zero means never prompted. A negative cooldown counts as none, and a
        // cooldown of 3 days blocks for 259200000 ms after a prompt.
        if (i.LastPromptMs > 0 && i.NowMs - i.LastPromptMs < Math.Max(i.CooldownDays, 0L) * DayMs)
        {
            return false;
        }

        return i.Trigger switch
        {
            ReviewTrigger.Auto => i.ProtectionDays >= Math.Max(i.MinDays, 1L),
            _ => true,
        };
    }

    // True when the site failed without the route and opened with it.
    public static bool BypassWorked(bool opensWithout, bool opensWith) =>
        !opensWithout && opensWith;
}
