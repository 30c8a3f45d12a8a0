/*
 * Builds WinUI controls in code for shared screen chrome: icon badges, labeled rows, settings
 * rows, icon and text buttons, status indicators and confirmation flyouts. Styles and theme
 * brushes are looked up from application resources at call time, through LoadStyle and
 * PremiumUi.Brush, using keys from Resources2.ResourceKeys. Larger builders reuse smaller ones.
 * CreateLabeledRow uses CreateIconBadge and CreateFlyoutButton, CreateFlyoutButton and
 * CreateConfirmButton build on CreateIconButton, and CreateSettingsRow wraps its body in
 * CreatePlainButton. The class holds no state, and each call returns new controls.
 */
using System;
using System.Threading.Tasks;
using RalmeRo.App.Views;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace App.Theming;

/// <summary>Shared styleguide chrome: icon badges, rows, icon buttons and confirmation
/// flyouts that apply the same rules across the rebuilt screens.</summary>
internal static class UiFactory
{
    public const string RouteGlyph = "\uE8AB", TunnelGlyph = "\uE839", RulesGlyph = "\uE8FD",
        AddGlyph = "\uE710", ImportGlyph = "\uE8B5", EditGlyph = "\uE70F",
        DeleteGlyph = "\uE74D", TestGlyph = "\uE945", InfoGlyph = "\uE946",
        ChevronForward = "\uE76C", RadioOn = "\uECCB", RadioOff = "\uECCA";

    /// <summary>
    /// Reads from Application.Current.Resources on every call, so it needs a running application. A
    /// resource under that key that is not a Style fails the cast with InvalidCastException.
    /// </summary>
    public static Style LoadStyle(string name) => (Style)Application.Current.Resources[name];

    public static Border WrapInBorder(UIElement child) => new()
    {
        Style = LoadStyle(Resources2.ResourceKeys.dV()),
        Child = child
    };

    /// <summary>
    /// Lays out three columns: an Auto column for a 32-pixel badge, a Star column for the title,
    /// and an Auto column for the paywall tag. The badge stays in column 0 because it gets no
    /// column setting.
    /// </summary>
    public static Grid CreateLabeledRow(string glyph, string title, string tip, bool paywalled)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(CreateIconBadge(glyph, 32));

        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var titleBlock = PremiumUi.Text(title, Resources2.ResourceKeys.dx(), false);
        titleBlock.FontSize = 17;
        titleBlock.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(titleBlock);
        // A null tip leaves the title without an info button. An empty string still adds one.
        if (tip is not null) text.Children.Add(CreateFlyoutButton(title, tip));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // The tag is added only for paywalled rows, so otherwise the third Auto column holds
        // nothing.
        if (paywalled)
        {
            var tag = PremiumUi.Tag();
            Grid.SetColumn(tag, 2);
            row.Children.Add(tag);
        }

        return row;
    }

    /// <summary>
    /// The corner radius scales with size. For example, the 32-pixel badge from CreateLabeledRow
    /// gets a radius of 9.6. The accent flag switches the background and the glyph brush together,
    /// so the pair always matches.
    /// </summary>
    public static Border CreateIconBadge(string glyph, double size, bool accent = false)
    {
        var badge = new Border
        {
            Style = LoadStyle(Resources2.ResourceKeys.dv()),
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.3),
            VerticalAlignment = VerticalAlignment.Center,
            Background = accent ? PremiumUi.Brush(Resources2.ResourceKeys.ep()) : PremiumUi.Brush(Resources2.ResourceKeys.eF())
        };
        badge.Child = new FontIcon
        {
            Glyph = glyph,
            Style = LoadStyle(Resources2.ResourceKeys.dw()),
            FontSize = 15,
            Foreground = accent ? PremiumUi.Brush(Resources2.ResourceKeys.EZ()) : PremiumUi.Brush(Resources2.ResourceKeys.dy())
        };
        return badge;
    }

    /// <summary>
    /// The flyout repeats the title on top and then shows the tip one text block per piece. The
    /// tooltip shows the whole tip unsplit.
    /// </summary>
    public static Button CreateFlyoutButton(string title, string tip)
    {
        var panel = new StackPanel { Spacing = 6, MaxWidth = 320 };
        panel.Children.Add(PremiumUi.Text(title, Resources2.ResourceKeys.dx(), true));
        // StringSplitOptions.None keeps empty pieces, so two separators in a row produce an empty
        // text block, which appears as a blank line.
        foreach (var line in tip.Split(Resources2.ResourceKeys.HP(), StringSplitOptions.None))
        {
            panel.Children.Add(PremiumUi.Text(line, Resources2.ResourceKeys.eD(), true));
        }

        // The button's label comes from Strings.Get and becomes both its automation name and its
        // tooltip. The tooltip is then replaced by the tip below.
        var button = CreateIconButton(Resources2.ResourceKeys.EP(),
            RalmeRo.App.Services.Strings.Get(Resources2.ResourceKeys.hb(), null), 14, Resources2.ResourceKeys.dy());
        button.Flyout = new Flyout { Content = panel };
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    /// <summary>
    /// The default brushKey names a resource directly. Other callers pass keys from
    /// Resources2.ResourceKeys.
    /// </summary>
    public static Button CreateIconButton(string glyph, string label, double size = 16, string brushKey = "GtMintDeepBrush")
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = size, Foreground = PremiumUi.Brush(brushKey) },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            MinWidth = 0, MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // These overrides sit in the button's own Resources, so only this button sees the
        // transparent brushes.
        button.Resources[Resources2.ResourceKeys.hC()] = new SolidColorBrush(Colors.Transparent);
        button.Resources[Resources2.ResourceKeys.hc()] = new SolidColorBrush(Colors.Transparent);
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        return button;
    }

    /// <summary>
    /// Unlike CreateIconButton, this sets an automation name but no tooltip, because the label is
    /// visible.
    /// </summary>
    public static Button CreateIconTextButton(string label, string glyph)
    {
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new FontIcon { Glyph = glyph, FontSize = 14, Foreground = PremiumUi.Brush(Resources2.ResourceKeys.dy()) },
                    new TextBlock { Text = label, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = PremiumUi.Brush(Resources2.ResourceKeys.dy()), TextWrapping = TextWrapping.NoWrap },
                }
            },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 6, 4, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Stretch on both the button and its content makes the whole row width a click target.
    /// </summary>
    public static Button CreatePlainButton(UIElement content, string accessibleName)
    {
        var button = new Button
        {
            Content = content,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(button, accessibleName);
        return button;
    }

    public static FontIcon CreateStatusIcon(bool on) => new()
    {
        Glyph = on ? Resources2.ResourceKeys.hd() : Resources2.ResourceKeys.hD(),
        FontSize = 20,
        Foreground = on ? PremiumUi.Brush(Resources2.ResourceKeys.ep()) : PremiumUi.Brush(Resources2.ResourceKeys.ea()),
        VerticalAlignment = VerticalAlignment.Center
    };

    public static Border CreateStatusBadge(bool on) => new()
    {
        Style = LoadStyle(Resources2.ResourceKeys.ee()),
        Padding = new Thickness(9, 2, 9, 2),
        Background = on ? PremiumUi.Brush(Resources2.ResourceKeys.dy()) : PremiumUi.Brush(Resources2.ResourceKeys.eF()),
        Child = new TextBlock
        {
            Text = RalmeRo.App.Services.Strings.Get(on ? Resources2.ResourceKeys.he() : Resources2.ResourceKeys.hE(), null),
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = on ? PremiumUi.Brush(Resources2.ResourceKeys.EZ()) : PremiumUi.Brush(Resources2.ResourceKeys.ea())
        }
    };

    /// <summary>
    /// The outer grid starts with one Star column holding the clickable head. afterTitle and each
    /// trailing element then get their own Auto column in argument order. For example, afterTitle
    /// plus two trailing elements land in columns 1, 2 and 3 of a four-column grid.
    /// </summary>
    public static Grid CreateSettingsRow(bool on, string title, string subtitle, bool paywalled, System.Action onSelect,
        UIElement afterTitle = null, params UIElement[] trailing)
    {
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var body = new Grid { ColumnSpacing = 12 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(CreateStatusIcon(on));

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var titleBlock = PremiumUi.Text(title, Resources2.ResourceKeys.dY(), false);
        titleBlock.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        titleBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(titleBlock);
        if (subtitle is not null)
        {
            var subBlock = PremiumUi.Text(subtitle, Resources2.ResourceKeys.Ee(), false);
            subBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(subBlock);
        }
        Grid.SetColumn(text, 1);
        body.Children.Add(text);

        if (paywalled)
        {
            var tag = PremiumUi.Tag();
            Grid.SetColumn(tag, 2);
            body.Children.Add(tag);
        }

        // The title doubles as the head button's accessible name.
        var head = CreatePlainButton(body, title);
        // The item status lets assistive tools read whether the row is on. Only the on state goes
        // through Strings.Get.
        AutomationProperties.SetItemStatus(head,
            on ? RalmeRo.App.Services.Strings.Get(Resources2.ResourceKeys.gY(), null) : Resources2.ResourceKeys.Ew());
        // Only the head raises onSelect. afterTitle and trailing controls are siblings outside the
        // button, so clicks on them do not select the row.
        head.Click += (_, _) => onSelect();
        grid.Children.Add(head);

        var column = 1;
        if (afterTitle is not null)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The cast requires a FrameworkElement. A UIElement that is not one throws
            // InvalidCastException here.
            Grid.SetColumn((FrameworkElement)afterTitle, column++);
            grid.Children.Add(afterTitle);
        }
        // Without trailing arguments, params supplies an empty array and no columns are added.
        foreach (var element in trailing)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)element, column++);
            grid.Children.Add(element);
        }

        return grid;
    }

    /// <summary>Icon button whose flyout holds a confirmation button; confirming closes
    /// the flyout and runs the action.</summary>
    public static Button CreateConfirmButton(string caption, System.Action onConfirm)
    {
        // The icon button and the confirm action share one brush key, and caption serves as both
        // the icon's accessible name and the confirm label.
        var button = CreateIconButton(Resources2.ResourceKeys.eo(), caption, 16, Resources2.ResourceKeys.dZ());
        var action = new Button
        {
            Content = caption,
            Background = PremiumUi.Brush(Resources2.ResourceKeys.dZ()),
            Foreground = PremiumUi.Brush(Resources2.ResourceKeys.EZ()),
            CornerRadius = new CornerRadius(14)
        };

        var flyout = new Flyout
        {
            Content = action
        };
        action.Click += (_, _) =>
        {
            // Hiding first means the flyout is already closed when onConfirm runs, even if
            // onConfirm throws or opens other UI.
            flyout.Hide();
            onConfirm();
        };
        button.Flyout = flyout;
        return button;
    }

    public static TextBlock CreateSubtleText(string text)
    {
        var block = PremiumUi.Text(text, Resources2.ResourceKeys.dY(), true);
        // Overrides whatever foreground PremiumUi.Text applied, so the brush from dZ() takes
        // effect.
        block.Foreground = PremiumUi.Brush(Resources2.ResourceKeys.dZ());
        return block;
    }

    /// <summary>
    /// Passes the owner's XamlRoot and current theme to the dialog. The task is returned unawaited,
    /// so the caller chooses whether to wait for it.
    /// </summary>
    public static Task ShowPaywall(FrameworkElement owner)
        => PaywallDialog.ShowAsync(owner.XamlRoot, owner.ActualTheme, Resources2.ResourceKeys.aK());
}
