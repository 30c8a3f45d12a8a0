/*
 * Mutable property bag with no logic: every member is an auto-property with a public getter and
 * setter. Until assigned, strings and nullable members are null, longs are 0 and bools are false.
 */
using System.Text.Json;

namespace RalmeRo.App.Services;

/// <summary>
/// Small persisted store for app lifecycle/engagement data.
/// </summary>
public sealed class AppStateData
{
    public string? AnalyticsClientId { get; set; }
    public long Launches { get; set; }
    public string? ReviewLastDay { get; set; }
    public long ReviewDays { get; set; }
    public long ReviewLastPromptMs { get; set; }
    public long ShareLastPromptMs { get; set; }
    public long ShareShows { get; set; }
    public long PaywallAutoLastMs { get; set; }
    public long PaywallAutoShows { get; set; }
    /// <summary>
    /// Being nullable, this keeps "never set" (null) apart from a stored 0, unlike the plain long
    /// counters around it.
    /// </summary>
    public long? PaywallAutoCampaign { get; set; }
    public long ServiceCrashReportedMs { get; set; }
    public string? UpdatePromptedLatest { get; set; }
    public bool RequesterBannerDismissed { get; set; }
    /// <summary>
    /// Nullable bool with three states: null when never assigned, or an explicit false or true.
    /// </summary>
    public bool? OnboardingDone { get; set; }
    public bool PremiumEnabled { get; set; }
    public bool PremiumKnown { get; set; }
    public bool PremiumActive { get; set; }
    public bool PremiumLifetime { get; set; }
    public long PremiumExpiresMs { get; set; }
    public string? PremiumManagementUrl { get; set; }
    public string? PremiumProductId { get; set; }
    public string? PremiumStore { get; set; }
    public string? PremiumPlanPackage { get; set; }
    public string? RevenueCatAnonymousId { get; set; }
    public string? AccountUid { get; set; }
    public string? AccountEmail { get; set; }
    public string? AccountProvider { get; set; }
}
