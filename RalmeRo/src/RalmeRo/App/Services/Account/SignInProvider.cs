namespace RalmeRo.App.Services.Account;

/// <summary>The provider ids the sign-in page posts back as <c>method</c>; <see cref="SignInBridge.Method"/>
/// maps each to the server's sign-in method.</summary>
public static class SignInProvider
{
    public const string Vk = "vk";
    public const string Mail = "mail";
    public const string Yandex = "yandex";
}

/// <summary>The account server on the other side of the handoff: the account site, whose pages
/// (<see cref="WebLinks.SignInDone"/>) may post the callback too, and which redeems the grant.
/// The two API paths are placeholders: nothing in this source names the server's endpoints.</summary>
public static class SignInBridgeServer
{
    public static readonly string AllowedOrigin = new Uri(WebLinks.Site).GetLeftPart(UriPartial.Authority);

    /// <summary>Exchanges a callback's grant and verifier for the account and its session.</summary>
    public static readonly Uri Redeem = new(new Uri(WebLinks.Site), "api/signin/redeem");

    /// <summary>Deletes the session's account.</summary>
    public static readonly Uri DeleteAccount = new(new Uri(WebLinks.Site), "api/account/delete");
}

/// <summary>A validated browser callback (<see cref="SignInBridge.Validate"/>).</summary>
public sealed record SignInCallback(string Grant, string Email, string Verifier, string Method);
