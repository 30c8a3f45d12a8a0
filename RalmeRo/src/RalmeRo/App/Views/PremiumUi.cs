/*
 * Builds WinUI controls and display strings for the premium screens in code rather than XAML.
 * Styles and brushes are looked up by key in Application.Current.Resources, so every key used here
 * must exist in the app resources before the first call. Visible text comes from Get and Format in
 * Strings. The account helpers read AccountService state to choose the status line, the plan row
 * and the store line. PlanName turns a package id into a label through
 * RevenueCatClient.PackageType.
 */
using System;
using System.Globalization;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Account;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using static RalmeRo.App.Services.Strings;

namespace RalmeRo.App.Views;

/// <summary>Shared building blocks for the premium UI surfaces.</summary>
public static class PremiumUi
{
    // Apple glyph (simple-icons), the illustrated device mark.
    private const string AppleLogoPath =
        "M16.37 12.67c-.03-2.66 2.17-3.94 2.27-4-1.24-1.81-3.16-2.06-3.84-2.09-1.63-.17-3.19.96-4.02.96-.83 0-2.1-.94-3.46-.91-1.78.03-3.42 1.03-4.34 2.62-1.85 3.21-.47 7.96 1.33 10.56.88 1.27 1.93 2.7 3.3 2.65 1.33-.05 1.83-.86 3.43-.86 1.6 0 2.05.86 3.45.83 1.43-.02 2.33-1.29 3.2-2.57 1.01-1.47 1.42-2.9 1.45-2.97-.03-.01-2.78-1.07-2.81-4.23zM13.74 4.86c.73-.89 1.23-2.12 1.09-3.36-1.06.04-2.34.7-3.1 1.59-.68.79-1.28 2.05-1.12 3.26 1.18.09 2.39-.6 3.13-1.49z";

    /// <summary>Golden premium tag badge.</summary>
    public static Border Tag()
    {
        // The star glyph and the label share GmGold, so they read as one mark on the GmMint
        // background.
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        inner.Children.Add(new FontIcon
        {
            Glyph = "\uED08", FontSize = 10,
            Foreground = Brush("GmGold")
        });
        inner.Children.Add(new TextBlock
        {
            Text = Get("premium.tag"), FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Brush("GmGold"), TextWrapping = TextWrapping.NoWrap
        });
        // Center and Left alignment keep the badge at the size of its content, so it does not
        // stretch across the parent.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 2, 8, 2),
            Background = Brush("GmMint"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = inner
        };
        // The Border has no text of its own, so screen readers would get no name without this. It
        // gets the same localized tag text that is shown.
        AutomationProperties.SetName(badge, Get("premium.tag"));
        return badge;
    }

    /// <summary>Text styles, brushes and the dialog width key the premium surfaces and dialogs share.</summary>
    public const string TextMain = "GmBody", TextSoft = "GmCaption", HeroSubtitle = "BodySmall", RowTitle = "StrongBodyTextBlockStyle",
        Surface = "GmSurfaceLiftedBrush", Accent = "AccentBrush", PremiumDialogWidthKey = "ContentDialogMaxWidth";

    /// <summary>A wrapping body TextBlock with a named text style; strong sets it semibold, center centres it.</summary>
    public static TextBlock Text(string text, string style, bool wrap = true, bool strong = false, bool center = false)
    {
        // style must name a Style resource, since the lookup is cast straight to Style. Of the
        // shared constants, only the text-style keys fit here.
        var block = new TextBlock
        {
            Text = text,
            Style = (Style)Application.Current.Resources[style],
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
        // These are set as local values after the style, so they override any weight or alignment
        // the style sets.
        if (strong) block.FontWeight = FontWeights.SemiBold;
        if (center) block.TextAlignment = TextAlignment.Center;
        return block;
    }

    /// <summary>A TextBlock of the given size in the default text style.</summary>
    public static TextBlock Text(string text, double size, bool wrap = true, bool semibold = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
    };

    /// <summary>
    /// Every factory here resolves its colours through this cast, so the key must name a Brush
    /// resource.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Premium pill button; pass a glyph for the leading symbol. Muted keeps the plain button
    /// look unless accent asks for the accent style; tooltip is a string key.</summary>
    public static Button Pill(string text, bool mint = false, string? glyph = null, bool accent = false, bool muted = false, string? tooltip = null)
    {
        // A Button shows a plain string as its content directly. The glyph case replaces it with
        // an icon-and-label row.
        object content = text;
        if (glyph is not null)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 15 });
            row.Children.Add(new TextBlock { Text = text });
            content = row;
        }
        var b = new Button { Content = content };
        // mint wins and gives GmPrimaryButtonStyle. Otherwise accent, or not muted, gives
        // GmAccentButtonStyle. Only muted with mint and accent both false keeps the default button
        // look. Pill("x", muted: true) stays plain, but Pill("x", accent: true, muted: true) gets
        // the accent style.
        if (mint || accent || !muted)
            b.Style = (Style)Application.Current.Resources[mint ? "GmPrimaryButtonStyle" : "GmAccentButtonStyle"];
        // tooltip is a string key resolved through Get, not the tooltip text itself.
        if (tooltip is not null) ToolTipService.SetToolTip(b, Get(tooltip));
        // The name is the bare label, so a glyph-led button is still announced by its text and not
        // by the glyph.
        AutomationProperties.SetName(b, text);
        return b;
    }

    /// <summary>Centered pill on the elevated-surface ink (non-mint actions); an accent glyph is drawn in
    /// the mint accent.</summary>
    public static Button Soft(string text, string? glyph = null, string? accentGlyph = null) =>
        Soft(text, accentGlyph is not null ? new FontIcon { Glyph = accentGlyph, FontSize = 15, Foreground = Brush("GmMint") }
            : glyph is null ? null : new FontIcon { Glyph = glyph, FontSize = 15 });

    /// <summary>Soft pill with a custom leading icon element.</summary>
    public static Button Soft(string text, FrameworkElement? icon)
    {
        // Shared by both Soft overloads. The string overload passes at most one icon, and
        // accentGlyph takes precedence over glyph, drawn in GmMint.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // With a null icon the row holds only the semibold label.
        if (icon is not null) row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold });
        // Stretch makes the pill fill its container's width while the row stays centred.
        // Background, foreground and shape are set locally rather than through a style.
        var b = new Button
        {
            Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(20), Padding = new Thickness(16, 10, 16, 10),
            BorderThickness = new Thickness(0),
            Background = Brush("GmSurfaceLiftedBrush"),
            Foreground = Brush("GmOnSurface")
        };
        // The icon carries no accessible name, so the label text names the button.
        AutomationProperties.SetName(b, text);
        return b;
    }

    /// <summary>Mint inline link.</summary>
    public static HyperlinkButton Link(string text, Uri? uri = null)
    {
        // Padding 0 lets the link sit flush with the text around it.
        var b = new HyperlinkButton { Content = text, Padding = new Thickness(0), Foreground = Brush("GmMint") };
        b.FontWeight = FontWeights.SemiBold;
        // Without a uri the button does not navigate on its own.
        if (uri is not null) b.NavigateUri = uri;
        return b;
    }

    /// <summary>Apple device mark, sized for a button's leading edge.</summary>
    public static FrameworkElement AppleLogo() => new Viewbox
    {
        Width = 16, Height = 16,
        Child = new PathIcon { Data = (Microsoft.UI.Xaml.Media.Geometry)XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), AppleLogoPath) }
    };

    /// <summary>Hairline rule.</summary>
    public static Microsoft.UI.Xaml.Shapes.Rectangle Divider() => new()
    { Style = (Style)Application.Current.Resources["GmHairline"] };

    /// <summary>The app icon illustration at rounded-square scale (About header).</summary>
    public static Border AppMark(double size) => new()
    {
        Width = size, Height = size,
        CornerRadius = new CornerRadius(size * 0.28),
        Background = Brush("GmSurfaceLiftedBrush"),
        HorizontalAlignment = HorizontalAlignment.Center,
        Child = new Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/AppMark.png")),
            Width = size * 0.72, Height = size * 0.72,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>Marketing status line for the current account state.</summary>
    public static string StatusText(AccountService account)
    {
        // Forced is a nullable flag that overrides account state. A non-null Forced, even false,
        // skips the not-connected text for an unconfigured account.
        if (!account.IsConfigured && account.Forced is null) return Get("premium.notConnected");
        // Every non-premium state ends here, whatever Forced holds.
        if (!account.IsPremium) return Get("premium.free");

        var premium = account.Premium;
        if (account.Forced == true || premium.Lifetime)
        {
            // Forced true shows the development text even when the plan is lifetime. Otherwise a
            // lifetime plan shows the lifetime text.
            return account.Forced == true ? Get("premium.development") : Get("premium.lifetime");
        }
        // The expiry is converted to local time and formatted as a short date in the current
        // culture. A premium account with no expiry and no lifetime flag falls back to the
        // development text.
        return premium.ExpiresUtc is { } expires
            ? Format("premium.renewsOn", expires.ToLocalTime().ToString("d", CultureInfo.CurrentCulture))
            : Get("premium.development");
    }

    /// <summary>Plan name and store lines.</summary>
    public static void AddPlanDetails(Panel panel, AccountService account)
    {
        // A refunded plan change adds neither the plan row nor the store line.
        if (account.PlanChange == "refunded") return;
        // The plan row appears only when a package id is present and PlanName recognises it. An
        // unknown id such as a custom package adds nothing.
        if (account.PlanPackage is { } package && PlanName(package) is { } name)
        {
            // An Auto column holds the caption and a Star column takes the remaining width, so the
            // right-aligned name sits against the far edge.
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(Text(Get("premium.plan"), "GmCaption", wrap: false));
            var value = Text(name, "GmBody", wrap: false);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            panel.Children.Add(grid);
        }

        var premium = account.Premium;
        // Each known store kind maps to its own string key. Any other kind falls to the unknown
        // line only when a Store value exists; otherwise no store line is added.
        string? storeLine = premium.StoreKind switch
        {
            StoreKinds.Regular => "premium.store.regular",
            StoreKinds.Family => "premium.store.family",
            StoreKinds.Developer => "premium.store.developer",
            StoreKinds.Amazon => "premium.store.amazon",
            _ when premium.Store is not null => "premium.store.unknown",
            _ => null
        };
        if (storeLine is not null)
            panel.Children.Add(Text(Get(storeLine), "GmCaption"));
    }

    /// <summary>
    /// True only when the plan change is exactly "product_change" and a non-empty management URL is
    /// present. A null or empty URL hides the manage action.
    /// </summary>
    public static bool ShowsManage(AccountService account) =>
        account.PlanChange == "product_change"
        && !String.IsNullOrEmpty(account.Premium.ManagementUrl);

    /// <summary>Display name for a billing package; null for an unknown id.</summary>
    public static string? PlanName(string packageId) =>
        RevenueCatClient.PackageType(packageId) switch
        {
            "MONTHLY" => Get("package.monthly"),
            "ANNUAL" => Get("package.annual"),
            "LIFETIME" => Get("package.lifetime"),
            "WEEKLY" => Get("package.weekly"),
            "SIX_MONTH" => Get("package.sixMonth"),
            "THREE_MONTH" => Get("package.threeMonth"),
            _ => null
        };
}
