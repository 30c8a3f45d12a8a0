using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using RalmeRo.App.ViewModels;

namespace App.Theming;

/// <summary>
/// Brushes that follow the theme (read from the app's resources on each access) and the colours of
/// the four flow kinds: desync in mint, direct in the secondary text colour, blocked and failed in
/// danger red.
/// </summary>
internal static class ThemeBrushes
{
    public static Brush Warn => Resource("SystemFillColorCautionBrush");
    public static Brush Secondary => Resource("TextFillColorSecondaryBrush");

    public static Brush GetForeground(FlowKind kind) => kind switch
    {
        FlowKind.Desync => ThemePalette.MintDeep,
        FlowKind.Direct => Secondary,
        _ => ThemePalette.Danger,
    };

    public static Brush GetBackground(FlowKind kind) => kind switch
    {
        FlowKind.Desync => ThemePalette.MintSoft,
        FlowKind.Direct => Resource("ControlAltFillColorSecondaryBrush"),
        _ => Resource("SystemFillColorCriticalBackgroundBrush"),
    };

    private static Brush Resource(string key) => (Brush)Application.Current.Resources[key];
}

/// <summary>Icons of the grouped rows: a domain group, and an app group whose app has no icon.</summary>
internal static class FlowGlyph
{
    public const string Grid = "\uE80A";
    public const string Squig = "\uECAA";
}
