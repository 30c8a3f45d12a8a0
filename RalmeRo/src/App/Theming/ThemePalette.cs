using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace App.Theming;

/// <summary>
/// Shared palette and application-wide brushes. Keep color decisions here so
/// pages and windows do not invent small visual variations.
/// </summary>
internal static class ThemePalette
{
    // Default functional accent.
    public static readonly Windows.UI.Color MintColor = ColorHelper.FromArgb(255, 47, 203, 143);
    public static readonly Windows.UI.Color MintDeepColor = ColorHelper.FromArgb(255, 14, 154, 102);
    public static readonly Windows.UI.Color MintSoftColor = ColorHelper.FromArgb(255, 230, 248, 240);
    public static readonly Windows.UI.Color DangerColor = ColorHelper.FromArgb(255, 201, 86, 107);

    // Brush instances are shared for the whole process.
    public static SolidColorBrush Mint { get; } = new(MintColor);
    public static SolidColorBrush MintDeep { get; } = new(MintDeepColor);
    public static SolidColorBrush MintSoft { get; } = new(MintSoftColor);
    public static SolidColorBrush Danger { get; } = new(DangerColor);
    public static SolidColorBrush White { get; } = new(Colors.White);
}
