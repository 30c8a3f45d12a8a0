/*
 * Builds the shared pieces of the host-rules UI. It supplies a display name and a theme-dependent
 * color for each rule list, and the conflict message shown for a prospective rule. It also makes
 * the header, dot, warning and icon-text elements. Colors are chosen on every call from the
 * application's requested theme, so a brush created before a theme switch keeps its old color.
 * Conflict text reads the current app's live settings and passes the allow, hosts and block lists
 * to HostsRules.FindConflict.
 */
namespace App.Theming;

using System.Linq;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.Views;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

internal static class HostRuleHelpers
{
    /// <summary>
    /// Icon glyph code points used with FontIcon and UiFactory. HostsGlyph is also the back
    /// button's icon in the list header.
    /// </summary>
    public const string HostsGlyph = "\uE707";
    public const string AllowGlyph = "\uE8FB";
    public const string BlockGlyph = "\uE733";
    public const string ExportGlyph = "\uEDE1";
    public const string PasteGlyph = "\uE77F";
    public const string FileGlyph = "\uE8E5";

    /// <summary>
    /// Fixed allow-list blues for light and dark themes, plus a dark-theme red for the block list.
    /// The light theme uses ThemePalette.DangerColor instead.
    /// </summary>
    private static readonly Color BlueLight = ColorHelper.FromArgb(255, 47, 111, 200);
    private static readonly Color BlueDark = ColorHelper.FromArgb(255, 141, 184, 240);
    private static readonly Color RedDark = ColorHelper.FromArgb(255, 229, 140, 156);

    /// <summary>
    /// Any value other than Allow or Hosts, including Block, falls through to the block-list name.
    /// ListColor falls through to BlockColor the same way.
    /// </summary>
    public static string ListName(RalmeRo.App.Services.Hosts.RuleList list) => Strings.Get(list switch
    {
        RalmeRo.App.Services.Hosts.RuleList.Allow => Loc.Strings.Txt.AllowListName,
        RalmeRo.App.Services.Hosts.RuleList.Hosts => Loc.Strings.Txt.HostsListName,
        _ => Loc.Strings.Txt.BlockListName,
    });

    /// <summary>
    /// The effect-disclosure string for a prospective rule, or null when there is
    /// no conflict. "Editing" is excluded, so re-saving a row never conflicts
    /// with itself.
    /// </summary>
    public static string ConflictDescription(
        RalmeRo.App.Services.Hosts.RuleList list, string entry, string editing = null)
    {
        // When there is no current app or it has no settings, no conflict is reported.
        var settings = RalmeRo.App.App.Current?.Settings;
        if (settings is null) return null;

        // Only the hosts list is filtered by editing, by dropping entries whose Name equals it.
        // With editing left null, only hosts whose Name is null are dropped. The allow and block
        // lists are passed in full.
        var conflict = RalmeRo.App.Services.Hosts.HostsRules.FindConflict(
            list,
            entry,
            settings.AllowList,
            settings.Hosts.Where(h => h.Name != editing),
            settings.BlockList);
        if (conflict is null) return null;

        // ThisWins selects the wins or loses template. Both templates are filled with the
        // conflicting entry and the name of the list that holds it.
        return Strings.Format(
            conflict.ThisWins ? Loc.Strings.Txt.ConflictWins : Loc.Strings.Txt.ConflictLoses,
            conflict.Entry,
            ListName(conflict.List));
    }

    /// <summary>
    /// Uses the application-level RequestedTheme, not the theme actually applied to any element.
    /// </summary>
    private static bool IsDark => Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark;

    public static Color ListColor(RalmeRo.App.Services.Hosts.RuleList list) => list switch
    {
        RalmeRo.App.Services.Hosts.RuleList.Allow => IsDark ? BlueDark : BlueLight,
        RalmeRo.App.Services.Hosts.RuleList.Hosts => IsDark ? ThemePalette.MintColor : ThemePalette.MintDeepColor,
        _ => BlockColor,
    };

    public static Color BlockColor => IsDark ? RedDark : ThemePalette.DangerColor;

    public static Ellipse CreateListDot(RalmeRo.App.Services.Hosts.RuleList list, double size = 10)
    {
        var dot = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = new SolidColorBrush(ListColor(list)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The Raw accessibility view keeps this decorative dot out of the content and control
        // views that screen readers walk.
        AutomationProperties.SetAccessibilityView(dot, AccessibilityView.Raw);
        return dot;
    }

    public static Grid CreateListHeader(
        RalmeRo.App.Services.Hosts.RuleList list,
        UIElement trailing = null)
    {
        // The columns hold, in order, the back button, the list dot, the name taking the remaining
        // width, and an optional trailing element.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var back = UiFactory.CreateIconButton(HostsGlyph, Strings.Get(L.HostsRulesButton), 16, MaterialSymbol.Hosts);
        // Flips the icon in right-to-left layouts. This applies only when the button's content is
        // a FontIcon.
        if (back.Content is FontIcon icon) icon.MirroredWhenRightToLeft = true;
        // Returns to the rules page. The click does nothing when there is no current app.
        back.Click += (_, _) => RalmeRo.App.App.Current?.ShowRulesPage();
        grid.Children.Add(back);

        var dot = CreateListDot(list, 14);
        Grid.SetColumn(dot, 1);
        grid.Children.Add(dot);

        var name = PremiumUi.Text(ListName(list), L.TitleSmall, strong: false);
        name.VerticalAlignment = VerticalAlignment.Center;
        // The star column and ellipsis trimming make a long name shrink rather than push the
        // trailing element out of view.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(name, 2);
        grid.Children.Add(name);

        // A trailing element is added only if it is a FrameworkElement. A null value or any other
        // UIElement is ignored.
        if (trailing is FrameworkElement trailingElement)
        {
            trailingElement.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailingElement, 3);
            grid.Children.Add(trailingElement);
        }

        return grid;
    }

    public static TextBlock CreateWarningText(string text)
    {
        var warning = PremiumUi.Text(text, L.Caption, strong: true);
        // Caption text drawn bold in the warning brush.
        warning.Foreground = ThemeBrushes.Warn;
        return warning;
    }

    public static Grid CreateIconTextRow(string glyph, string text)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new FontIcon { Glyph = glyph, FontSize = 12 };
        icon.Foreground = PremiumUi.Brush(Tokens.TextTertiary);
        icon.VerticalAlignment = VerticalAlignment.Top;
        // Top alignment plus a 3-pixel top margin keeps the small icon level with the caption's
        // first line instead of centering it on the whole text.
        icon.Margin = new Thickness(0, 3, 0, 0);
        grid.Children.Add(icon);

        var name = PremiumUi.Text(text, L.Caption, strong: true);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        return grid;
    }
}
