using System;
using System.Collections.Generic;

namespace RalmeRo.App.Services.Account;

// The account site (sign-in links, checkout, plan changes, public pages).
public static class WebLinks
{
    public const string Site = "https://vpn-account.example/";

    // path prefix for the current app language. The tag goes through SiteLang before the lookup;
    // unknown or unsupported languages fall back to the default site.
    public static string SitePath(string appLanguageTag)
    {
        // SiteLang runs first, so every tag is reduced to a site code before the switch; a tag
        // made only of separators yields the same code as the third special case here.
        var lang = SiteLang(appLanguageTag);
        // Order matters: the three special codes are mapped before the SitePaths lookup, and
        // anything not in SitePaths falls through to the default path.
        return lang switch
        {
            _ when lang == Resources2.ResourceKeys.QD() => Resources2.ResourceKeys.QE(),
            _ when lang == Resources2.ResourceKeys.Qd() => Resources2.ResourceKeys.Qe(),
            _ when lang == Resources2.ResourceKeys.OC() => Resources2.ResourceKeys.Ew(),
            _ when SitePaths.Contains(lang) => lang,
            _ => Resources2.ResourceKeys.Ew(),
        };
    }

    public static string SiteLang(string appLanguageTag)
    {
        // The prefix test ignores case, while the three exact tags must match case exactly; these
        // tags all collapse to one site code.
        if (appLanguageTag.StartsWith(Resources2.ResourceKeys.iZ(), StringComparison.OrdinalIgnoreCase)
            || appLanguageTag == Resources2.ResourceKeys.Qd() || appLanguageTag == Resources2.ResourceKeys.QF() || appLanguageTag == Resources2.ResourceKeys.Qf())
        {
            return Resources2.ResourceKeys.Qd();
        }
        if (appLanguageTag.StartsWith(Resources2.ResourceKeys.iv(), StringComparison.OrdinalIgnoreCase))
        {
            return Resources2.ResourceKeys.QD();
        }
        // Only the part before the first hyphen is kept, lowercased: "pt-BR" becomes "pt". An
        // empty tag or one starting with a hyphen gives an empty first part.
        var s = appLanguageTag.Split('-')[0].ToLowerInvariant();
        return s.Length > 0 ? s : Resources2.ResourceKeys.OC();
    }

    /// <summary>
    /// The language segment is followed by a separator only when it is non-empty, so the default
    /// site gets no doubled separator between base and page.
    /// </summary>
    public static Uri Page(string page, string appLanguageTag)
    {
        var site = SitePath(appLanguageTag);
        // page is appended as given, without escaping, so callers pass fixed page names only.
        return new Uri(Resources2.ResourceKeys.QG() + (site.Length > 0 ? site + Resources2.ResourceKeys.GK() : Resources2.ResourceKeys.Ew()) + page);
    }

    // Checkout starts on the site. 'packageId' requests a direct purchase of that plan; empty means
    // the site's default plan choice. platform is the checkout platform the app would use.
    public static Uri Checkout(string packageId, string platform, string appLanguageTag) => new(
        Page(Resources2.ResourceKeys.Qg(), appLanguageTag).AbsoluteUri + Resources2.ResourceKeys.QH() + Uri.EscapeDataString(string.IsNullOrEmpty(packageId) ? Resources2.ResourceKeys.FX() : packageId)
        + Resources2.ResourceKeys.Qh() + Uri.EscapeDataString(platform));

    // Change the app's own client's plan (for the platform that client is installed on).
    public static Uri ChangePlan(string platform, string appLanguageTag) => new(
        Page(Resources2.ResourceKeys.Qg(), appLanguageTag).AbsoluteUri + Resources2.ResourceKeys.QI() + Uri.EscapeDataString(platform));

    /// <summary>
    /// Privacy and Terms differ only in the page name; they share the language logic in Page.
    /// </summary>
    public static Uri Privacy(string appLanguageTag) => Page(Resources2.ResourceKeys.Qi(), appLanguageTag);
    public static Uri Terms(string appLanguageTag) => Page(Resources2.ResourceKeys.QJ(), appLanguageTag);

    /// <summary>
    /// Sign-in result pages are the same page with different suffixes, built from the already
    /// escaped absolute URI.
    /// </summary>
    public static Uri SignInDone(string appLanguageTag) => new(Page(Resources2.ResourceKeys.Qj(), appLanguageTag).AbsoluteUri + Resources2.ResourceKeys.QK());
    public static Uri SignInError(string appLanguageTag) => new(Page(Resources2.ResourceKeys.Qj(), appLanguageTag).AbsoluteUri + Resources2.ResourceKeys.Qk());

    /// <summary>
    /// Ordinal comparison: SitePath lowercases the code from SiteLang before the lookup reaches
    /// this set, so entries must be stored in that exact form.
    /// </summary>
    static readonly HashSet<string> SitePaths = new(StringComparer.Ordinal)
    {
        Resources2.ResourceKeys.QL(), Resources2.ResourceKeys.QE(), Resources2.ResourceKeys.Qe(), Resources2.ResourceKeys.Ql(), Resources2.ResourceKeys.QM(), Resources2.ResourceKeys.Qm(),
        Resources2.ResourceKeys.Km(), Resources2.ResourceKeys.QN(), Resources2.ResourceKeys.Qn(), Resources2.ResourceKeys.QO(), Resources2.ResourceKeys.Qo(), Resources2.ResourceKeys.QP(),
        Resources2.ResourceKeys.Qp(), Resources2.ResourceKeys.QQ(), Resources2.ResourceKeys.Qq(), Resources2.ResourceKeys.QR(), Resources2.ResourceKeys.JA(), Resources2.ResourceKeys.Qr(),
        Resources2.ResourceKeys.QS(), Resources2.ResourceKeys.Qs(), Resources2.ResourceKeys.QT(), Resources2.ResourceKeys.Qt(), Resources2.ResourceKeys.QU()
    };
}
