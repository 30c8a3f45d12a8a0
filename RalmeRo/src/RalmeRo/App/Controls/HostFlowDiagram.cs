/*
 * Builds a fixed, read-only diagram entirely in code as a vertical stack of blocks with connector
 * icons between them. The blocks are a top row of two cards joined by an arrow, a bordered section
 * of three app buckets above a tunnel line and an allowed/blocked card, a second bordered section
 * of optional outcome tiles with a caption, and a closing card. All visible text comes from
 * Strings.Get keys. All colors except the blue accent come from application theme resources looked
 * up by the Brush helper. The private static builders keep no state and each return or place one
 * new element, so the constructor alone decides order and placement.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalmeRo.App.Services;
using Windows.UI;

namespace RalmeRo.App.Controls;

/// <summary>
/// Non-interactive, localized vector diagram for host-scoped routing. The
/// optional internet exception is represented separately from desktop apps so
/// mixed configurations don't resemble a replaced internet path.
/// </summary>
public sealed class HostFlowDiagram : UserControl
{
    private static readonly Color BlueLight = ColorHelper.FromArgb(255, 47, 111, 200);
    private static readonly Color BlueDark = ColorHelper.FromArgb(255, 141, 184, 240);

    /// <summary>
    /// Reads the theme requested at application level, not this element's ActualTheme. It is
    /// evaluated only while the constructor and Bucket run, so the blue accent and the badge text
    /// color are fixed once the control is built: BlueDark in dark theme, BlueLight otherwise.
    /// </summary>
    private static bool IsDark => Application.Current.RequestedTheme == ApplicationTheme.Dark;

    public HostFlowDiagram()
    {
        // Spacing is zero because the vertical gaps between root blocks come from the 6-pixel top
        // and bottom margins of the wide FlowConnector icons.
        var root = new StackPanel { Spacing = 0 };
        var topology = new Grid { ColumnSpacing = 8 };
        // The two auto columns hold the first card and the arrow; the star column lets the second
        // card take the remaining width.
        topology.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        topology.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        topology.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        topology.Children.Add(Card("\uE968", Strings.Get("Diagram.ThisPC"), null, Muted()));
        var arrow = Icon("\uE72A", 14);
        // Flips the arrow in right-to-left layouts so it still points from the first card toward
        // the second.
        arrow.MirroredWhenRightToLeft = true;
        arrow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(arrow, 1); topology.Children.Add(arrow);
        // This is the only card given a trailing icon, which Card places in its third, auto-width
        // column.
        var internet = Card("\uE774", Strings.Get("Diagram.Internet"), Strings.Get("Diagram.DirectInternetSubtitle"), Muted(), "\uE818");
        Grid.SetColumn(internet, 2); topology.Children.Add(internet);
        root.Children.Add(topology);

        root.Children.Add(FlowConnector(false));

        var apps = new StackPanel { Spacing = 8 };
        var buckets = new Grid { ColumnSpacing = 6 };
        // Three equal star columns make the buckets share the width evenly, whatever the lengths
        // of their labels.
        for (var i = 0; i < 3; i++) buckets.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // A single brush instance is shared by the first bucket's badge fill and its tile outline.
        var blue = new SolidColorBrush(IsDark ? BlueDark : BlueLight);
        Bucket(buckets, 0, "\uE896", Strings.Get("Diagram.ThisApp"), blue);
        Bucket(buckets, 1, "\uE725", Strings.Get("Diagram.OtherApps"), Brush("TextFillColorSecondaryBrush"));
        Bucket(buckets, 2, "\uE774", Strings.Get("Diagram.Internet"), Brush("TextFillColorTertiaryBrush"));
        apps.Children.Add(buckets);
        apps.Children.Add(Pill("\uE981", Strings.Get("Diagram.TunnelInterface"), Brush("TextFillColorSecondaryBrush")));
        // A narrow connector has no margin because the surrounding panel already spaces its
        // children 8 apart.
        apps.Children.Add(FlowConnector(true));
        // Here the allowed text is the bold title and the blocked text is the secondary subtitle
        // of the same card.
        apps.Children.Add(Card("\uE72B", Strings.Get("Diagram.Allowed"), Strings.Get("Diagram.Blocked"), Muted()));
        root.Children.Add(Section(Strings.Get("Diagram.AppsTitle"), apps));

        root.Children.Add(FlowConnector(false));

        var optional = new StackPanel { Spacing = 8 };
        var optionalTopology = new Grid { ColumnSpacing = 8 };
        optionalTopology.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        optionalTopology.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // This compact badge shows a bold text glyph rather than a FontIcon. It is top-aligned so
        // it stays level with the first row of tiles when that row grows taller.
        var optionalOrigin = new Border
        {
            CornerRadius = new(8), Padding = new(10, 6, 10, 6), Background = Brush("CardBackgroundFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Top, Child = new TextBlock { Text = "\uE968", FontWeight = FontWeights.Bold, Foreground = Brush("TextFillColorPrimaryBrush") }
        };
        optionalTopology.Children.Add(optionalOrigin);
        var optionalRow = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        optionalRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        optionalRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        optionalRow.RowDefinitions.Add(new() { Height = GridLength.Auto });
        optionalRow.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var optionalOutcomes = new[]
        {
            Strings.Get("Diagram.OptionalApps"),
            Strings.Get("Diagram.ThisApp"),
            Strings.Get("Diagram.Vpn"),
            Strings.Get("Diagram.HTTP3Internet")
        };
        // Places the outcomes in a 2x2 grid at column i % 2 and row i / 2, so index 0 goes to
        // (0,0), 1 to (1,0), 2 to (0,1) and 3 to (1,1). Only two row definitions exist, so the
        // layout is sized for four items.
        for (var i = 0; i < optionalOutcomes.Length; i++)
        {
            var tile = Scope(optionalOutcomes[i]);
            Grid.SetColumn(tile, i % 2); Grid.SetRow(tile, i / 2);
            optionalRow.Children.Add(tile);
        }
        // Puts the tile grid in the star column to the right of the origin badge.
        Grid.SetColumn(optionalRow, 1);
        optionalTopology.Children.Add(optionalRow);
        optional.Children.Add(optionalTopology);
        optional.Children.Add(Text(Strings.Get("Diagram.OptionalCaption"), 12, Brush("TextFillColorSecondaryBrush")));
        root.Children.Add(Section(Strings.Get("Diagram.OptionalInternetTitle"), optional));
        root.Children.Add(FlowConnector(false));
        root.Children.Add(Card("\uE830", Strings.Get("Diagram.GTProtects"), null, Muted()));
        Content = root;
        // The whole control gets one accessible name, since none of its parts is interactive.
        AutomationProperties.SetName(this, Strings.Get("Diagram.A11yName"));
    }

    /// <summary>
    /// All text wraps, so long localized strings make the control taller instead of being clipped.
    /// The bold flag means SemiBold.
    /// </summary>
    private static TextBlock Text(string text, double size, Brush brush, bool bold = false) =>
        new() { Text = text, FontSize = size, Foreground = brush,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// When no brush is passed, the icon uses the secondary text brush.
    /// </summary>
    private static FontIcon Icon(string glyph, double size, Brush? brush = null) =>
        new() { Glyph = glyph, FontSize = size, Foreground = brush ?? Brush("TextFillColorSecondaryBrush") };

    /// <summary>
    /// Each call looks the key up again in the application resources and casts the result to Brush,
    /// so every key used must hold a Brush.
    /// </summary>
    private static Brush Brush(string resource) => (Brush)Application.Current.Resources[resource];
    private static Brush Muted() => Brush("CardBackgroundFillColorSecondaryBrush");

    /// <summary>
    /// Builds a three-column row: an icon, a star-width stack with a bold 14-point title and an
    /// optional 12-point subtitle, and an optional trailing icon. A null subtitle or trailing value
    /// leaves that element out.
    /// </summary>
    private static Border Card(string icon, string title, string? subtitle, Brush fill, string? trailing = null)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var symbol = Icon(icon, 16, Brush("TextFillColorSecondaryBrush")); symbol.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(symbol);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Text(title, 14, Brush("TextFillColorPrimaryBrush"), true));
        if (subtitle is not null) stack.Children.Add(Text(subtitle, 12, Brush("TextFillColorSecondaryBrush")));
        Grid.SetColumn(stack, 1); grid.Children.Add(stack);
        if (trailing is not null) { var t = Icon(trailing, 14); t.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(t, 2); grid.Children.Add(t); }
        return new Border { CornerRadius = new(12), Padding = new(12, 8, 12, 8), Background = fill, Child = grid };
    }

    /// <summary>
    /// Tile placed in the given column of grid. The brush both colors the badge and outlines the tile.
    /// </summary>
    private static void Bucket(Grid grid, int column, string icon, string label, Brush accent)
    {
        var panel = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        // The badge text is black in dark theme and white otherwise, drawn on the accent fill.
        panel.Children.Add(new Border { Width = 22, Height = 22, CornerRadius = new(11), Background = accent,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock { Text = icon, FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(IsDark ? Colors.Black : Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        var lbl = Text(label, 12, Brush("TextFillColorPrimaryBrush"), true); lbl.TextAlignment = TextAlignment.Center; panel.Children.Add(lbl);
        var tile = new Border { CornerRadius = new(10), BorderThickness = new(1.5), BorderBrush = accent, Padding = new(6, 8, 6, 8), Child = panel };
        Grid.SetColumn(tile, column); grid.Children.Add(tile);
    }

    /// <summary>
    /// A plain muted tile with one non-bold label, used for each optional outcome.
    /// </summary>
    private static Border Scope(string label) => new()
    {
        CornerRadius = new(8), Padding = new(8, 5, 8, 5), Background = Muted(),
        Child = Text(label, 12, Brush("TextFillColorPrimaryBrush"))
    };

    /// <summary>
    /// The icon and the text share one brush. The icon is top-aligned with a 2-pixel top margin so
    /// it stays beside the first line when the text wraps.
    /// </summary>
    private static Grid Pill(string icon, string text, Brush fill)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var symbol = Icon(icon, 12, fill);
        symbol.VerticalAlignment = VerticalAlignment.Top;
        symbol.Margin = new(0, 2, 0, 0);
        grid.Children.Add(symbol);
        var textBlock = Text(text, 12, fill); Grid.SetColumn(textBlock, 1); grid.Children.Add(textBlock);
        return grid;
    }

    /// <summary>
    /// Wraps content in a rounded, stroked panel, with a bold secondary title placed 10 above the
    /// content.
    /// </summary>
    private static Border Section(string title, UIElement content)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Text(title, 13, Brush("TextFillColorSecondaryBrush"), true));
        stack.Children.Add(content);
        return new Border { CornerRadius = new(14), BorderThickness = new(1), BorderBrush = Brush("SurfaceStrokeColorDefaultBrush"), Padding = new(12), Child = stack };
    }

    /// <summary>
    /// With narrow true the icon is size 12 with no margin, for use inside a panel that already has
    /// spacing. With false it is size 14 with 6 above and below, for the root stack, which has
    /// none.
    /// </summary>
    private static FontIcon FlowConnector(bool narrow = false)
    {
        var connector = Icon("\uE74B", narrow ? 12 : 14);
        connector.HorizontalAlignment = HorizontalAlignment.Center;
        connector.Margin = new(0, narrow ? 0 : 6, 0, narrow ? 0 : 6);
        return connector;
    }
}
