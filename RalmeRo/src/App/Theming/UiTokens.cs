using RalmeRo.App.Services;
using RalmeRo.App.Services.Routing;

namespace App.Theming;

// The names the rebuilt screens share: Segoe Fluent Icons glyphs, the text-style and brush keys of
// App.xaml, and product-event names. Where the same thing already stands elsewhere (UiFactory's
// glyphs, RouteConfig.Direct, the analytics names) the entry points at it.

/// <summary>Glyphs of the route page and the route dialogs.</summary>
internal static class Glyphs
{
    public const string Add = UiFactory.AddGlyph, Edit = UiFactory.EditGlyph, Import = UiFactory.ImportGlyph,
        Network = UiFactory.TunnelGlyph, HamburgerMenu = "\uE700", Globe = "\uE774", HelpCircle = "\uE9CE",
        Filter = "\uE71C", ChevronLeft = "\uE76B", ChevronUp = "\uE70E", ChevronDown = "\uE70D",
        Application = "\uECAA", Cancel = "\uE711", FolderOpen = "\uE838";
}

/// <summary>Glyphs of the Home page's route card.</summary>
internal static class Icons
{
    public const string Route = UiFactory.RouteGlyph, Use = "\uE8FB", ArrowRight = "\uE72A",
        ChevronUp = Glyphs.ChevronUp, ChevronDown = Glyphs.ChevronDown;
}

/// <summary>Glyphs of the onboarding rows; graphic names for GraphicView.</summary>
internal static class OnboardingGraphics
{
    public const string ShowPlugins = "\uE73E", GraphicRefresh = "\uE72C",
        Onboarding_Menu = "Onboarding_Menu", Onboarding_Connect = "Onboarding_Connect", Onboarding_Done = "Onboarding_Done";
}

/// <summary>Text styles of the route page.</summary>
internal static class UiType
{
    public const string PageTitle = "TitleTextBlockStyle", BodyStrong = "BodyStrongTextBlockStyle",
        Caption = "CaptionTextBlockStyle", CaptionStrong = "Caption";
}

/// <summary>Brushes of the route page.</summary>
internal static class UiColors
{
    public const string Accent = "GtMintDeepBrush", TextMuted = "SecondaryForegroundBrush";
}

/// <summary>Text styles and brushes of the onboarding dialog.</summary>
internal static class ThemeTokens
{
    public const string TextStrong = "BodyStrongTextBlockStyle", TextMuted = "GmCaption", TextDim = "Caption",
        Surface = "GmSurfaceLiftedBrush", IconAccentBlue = "AccentFillColorDefaultBrush", Track = "ControlStrongFillColorDisabledBrush";
}

/// <summary>Text styles and the muted brush of the route card.</summary>
internal static class Theme
{
    public const string TextSubtle = "SecondaryForegroundBrush";

    public static class Type
    {
        public const string Caption = "GmCaption", Body = "GmBody";
    }
}

/// <summary>Keys of the hosts list header and rows.</summary>
internal static class L
{
    public const string HostsRulesButton = "RulesPage.Text4", TitleSmall = "SubsectionTitle", Caption = "Caption";
}

/// <summary>Brush of the hosts rows' icons.</summary>
internal static class Tokens
{
    public const string TextTertiary = "TextFillColorTertiaryBrush";
}

/// <summary>Brush of the hosts header's back button.</summary>
internal static class MaterialSymbol
{
    public const string Hosts = "GtMintDeepBrush";
}

/// <summary>Brushes and text style of the hosts import summary.</summary>
internal static class ImportSummaryStyle
{
    public const string Green = "GtMintDeepBrush", Red = "DestructiveBrush", Yellow = "WarnTextBrush", TextXS = "CaptionSmall";
}

internal static class Fonts
{
    public const string Mono = "Cascadia Mono, Consolas";
}

/// <summary>Small strings of the route rule dialog.</summary>
internal static class Some
{
    /// <summary>Empty: a new rule starts with no domains, no error and no Delete button.</summary>
    public const string Empty = "";
    public const string Direct = RouteConfig.Direct, Lf = "\n", Sep = ": ", Exe = ".exe";
}

/// <summary>The app name flows carry when they go out directly.</summary>
internal static class Connections
{
    public const string Direct = RouteConfig.Direct;
}

/// <summary>Resource keys of the hosts list names and rule conflicts.</summary>
internal static class Loc
{
    public static class Strings
    {
        public static class Txt
        {
            public const string AllowListName = "domain.section.allow", BlockListName = "domain.section.block", HostsListName = "rules.list.hosts",
                ConflictWins = "rules.conflict.wins", ConflictLoses = "rules.conflict.loses";
        }
    }
}

/// <summary>Product-event names of the onboarding walkthrough.</summary>
internal static class TelEvents
{
    public const string InventoryOnboardingViewed = "onboarding_viewed", InventoryOnboardingCompleted = "onboarding_completed",
        PageParam = "page", OutcomeKey = "outcome",
        AddonScamShield = "scam_shield", SettingRecord = "record_requests", SettingStartup = "protection_at_startup", SettingLogin = "open_at_login",
        PluginEvent = AnalyticsEvents.PluginToggled, PluginIdentifier = AnalyticsParams.Plugin, State = AnalyticsParams.State,
        Enable = AnalyticsParams.StateOn, Disable = AnalyticsParams.StateOff;
}
