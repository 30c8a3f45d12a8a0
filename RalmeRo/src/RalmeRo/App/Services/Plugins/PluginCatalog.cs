namespace RalmeRo.App.Services.Plugins;

/// <summary>
/// One row per known plugin: its display name key and its analytics name.
/// </summary>
public static class PluginCatalog
{
    /// <summary>
    /// The page's <c>x:Uid</c> for a plugin's name, or <see langword="null"/> for an id this build
    /// does not know.
    /// </summary>
    public static string? NameKey(string id) => id switch
    {
        "antizapret" => "SettingsPage_Plugins_Antizapret_Name",
        _ => null,
    };

    /// <summary>
    /// The name analytics carry, or <see langword="null"/> for an id this build does not know.
    /// </summary>
    public static string? AnalyticsName(string id) => id switch
    {
        "antizapret" => "AntiZapret Plugin",
        _ => null,
    };
}
