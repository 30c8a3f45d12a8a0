namespace RalmeRo.App.Services.Account;

/// <summary>The sign-in providers the account card offers, stored as the account's provider, and the
/// source its paywall and restore report.</summary>
public static class WebKeys
{
    public const string ProviderGoogle = "google", ProviderApple = "apple", ProviderEmail = "email";
    public const string ReferralControl = PremiumGate.SourceNav;
}

/// <summary>The billing kinds <see cref="PremiumInfo.StoreKind"/> gives that have a line of their own.</summary>
public static class StoreKinds
{
    public const string Regular = "app_store", Family = "family_shared", Developer = "promotional", Amazon = "amazon";
}
