namespace RalmeRo.App;

// Names the window, the account card, the logo and the hosts editor use: tab tags and screen
// names, string ids of Strings/en-US/Resources.resw, resource keys of App.xaml, glyphs and assets.

/// <summary>Tab tags, screen names and theme keys of the main window.</summary>
internal static class InternalNames
{
    /// <summary>The Requester tab's tag: the tab opens RequesterPage.</summary>
    public const string RequesterTag = "requester";
    public const string InspectScreen = "inspect", PluginsScreen = "plugins",
        RouteScreen = "home/route";
    public const string ThemeResPremiumOutline = "GmGold", PremiumBadgeFill = "GmMint", AccentFill = "AccentFillColorDefaultBrush";
}

/// <summary>Resource keys of the window title and the navigation items.</summary>
internal static class StringIds
{
    public const string AppName = "AppName", NavHome = "NavHome", NavRequester = "NavRequester", NavRules = "NavRules",
        NavInspect = "NavInspect", NavPlugins = "NavPlugins", NavAccount = "NavAccount", NavSettings = "NavSettings",
        NavPremium = "NavPremium", Account_Upgrade_UpgradeLabel = "Account_Upgrade_UpgradeLabel";
}

/// <summary>Glyphs, file names and the text style of the hosts editor.</summary>
internal static class HostsEditorNames
{
    public const string OpenLocal = "\uE8DA", Edit = "\uE70F", Info = "\uE946", Check = "\uE73E", Block = "\uE733", Skip = "\uE711";
    /// <summary>The editor's text when there is nothing to read.</summary>
    public const string EmptyHosts = "";
    public const string AnyFileType = "*", HostsFileName = "hosts", HostsFileType = "Hosts file", NoExtension = ".",
        HostsFileHeader = "# RalmeRo hosts", HostsPlaceholder = "0.0.0.0 example.com", FieldMulti = "TextControlBox";
}

/// <summary>Glyphs, brushes and the icon frame style of the account card.</summary>
internal static class SharedUi
{
    public const string IconShield = "\uEA18", IconGlobe = "\uE774", IconRefresh = "\uE72C", IconCheck = "\uE73E";
    public const string AccentBrush = "AccentBrush", DangerBrush = "DestructiveBrush", TintedIconFrameStyle = "TintedIconFrameStyle";
}

/// <summary>The logo files, under the app's folder.</summary>
internal static class Assets
{
    public const string LogoFileName = "Assets/Logo.png", LogoDarkFileName = "Assets/LogoDark.png";
}

internal static class AppIdentity
{
    /// <summary>The root of the files installed with the app.</summary>
    public const string PackageRootUri = "ms-appx:///";
}
