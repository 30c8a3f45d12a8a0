using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.App.Services;

/// <summary>
/// The tiny server-side doc that drives update detection and the Microsoft
/// Store route for each architecture build.
/// </summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("latest")] string Latest,
    [property: JsonPropertyName("min")] string Min,
    [property: JsonPropertyName("x64")] UpdatePackage X64,
    [property: JsonPropertyName("arm64")] UpdatePackage Arm64,
    [property: JsonPropertyName("store_product_id")] string StoreProductId,
    [property: JsonPropertyName("review_prompt_enabled")] bool? ReviewPromptEnabled,
    [property: JsonPropertyName("review_min_days")] long? ReviewMinDays,
    [property: JsonPropertyName("review_cooldown_days")] long? ReviewCooldownDays,
    [property: JsonPropertyName("premium_enabled")] bool? PremiumEnabled = null,
    [property: JsonPropertyName("paywall_auto_enabled")] bool? PaywallAutoEnabled = null,
    [property: JsonPropertyName("paywall_auto_start")] long? PaywallAutoStart = null,
    [property: JsonPropertyName("paywall_auto_end")] long? PaywallAutoEnd = null,
    [property: JsonPropertyName("paywall_auto_min_launches")] long? PaywallAutoMinLaunches = null,
    [property: JsonPropertyName("paywall_auto_cooldown_hours")] long? PaywallAutoCooldownHours = null,
    [property: JsonPropertyName("paywall_auto_max_shows")] long? PaywallAutoMaxShows = null,
    [property: JsonPropertyName("share_prompt_enabled")] bool? SharePromptEnabled = null,
    [property: JsonPropertyName("share_min_days")] long? ShareMinDays = null,
    [property: JsonPropertyName("share_cooldown_days")] long? ShareCooldownDays = null,
    [property: JsonPropertyName("share_max_shows")] long? ShareMaxShows = null);

/// <summary>One architecture's installer: where to download it and its SHA-256.</summary>
public sealed record UpdatePackage(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256);
