namespace RalmeRo.App.Services.Account;

/// <summary>
/// The user's premium (paid) status as resolved from RevenueCat. Without an active entitlement
/// the user is on the free tier.
/// </summary>
/// <param name="Active">The premium entitlement is currently granted (and, when expiring, not lapsed).</param>
/// <param name="Lifetime">The entitlement is a one-time lifetime grant (never expires) rather than a subscription.</param>
/// <param name="ExpiresUtc">When the subscription lapses, or <c>null</c> for a lifetime grant.</param>
/// <param name="ManagementUrl">Per-store page where the user manages/cancels the subscription, or <c>null</c>.</param>
/// <param name="ProductId">RevenueCat product identifier of the active entitlement, or <c>null</c>.</param>
/// <param name="Store">Purchase store of the active entitlement, or <c>null</c>.</param>
public sealed record PremiumInfo(
    bool Active,
    bool Lifetime,
    DateTimeOffset? ExpiresUtc,
    string? ManagementUrl,
    string? ProductId = null,
    string? Store = null)
{
    /// <summary>User-facing name of the purchase store.</summary>
    public string StoreKind => RevenueCatClient.StoreKind(Store);

    /// <summary>No active premium — the default when there is no entitlement.</summary>
    public static PremiumInfo None { get; } = new(false, false, null, null);

    /// <summary>
    /// Premium is in effect at <paramref name="now"/>: <see cref="Active"/> and, for a non-lifetime
    /// grant, the expiry hasn't passed yet.
    /// </summary>
    public bool ActiveAt(DateTimeOffset now) =>
        Active && (Lifetime || ExpiresUtc is not { } t || t > now);
}
