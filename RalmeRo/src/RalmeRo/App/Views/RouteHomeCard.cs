/*
 * Builds a collapsible Home-page card for the route in effect and rebuilds its whole content
 * whenever routing reports a change or the user toggles the card. Loading the card subscribes it
 * to the routing service's Changed event, and unloading removes that subscription. Every rebuild
 * swaps a freshly built panel into one long-lived border. The expanded state is a static flag
 * shared by all instances, so the card reopens in the same state after the Home page is rebuilt.
 */
using App.Theming;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace RalmeRo.App.Views;

using RalmeRo.App.Services;
using System;

/// <summary>The always-visible route card on the Home page.</summary>
public sealed class RouteHomeCard : UserControl
{
    /// <summary>Per-session expansion state, kept across the Home page's rebuilds.</summary>
    private static bool s_expanded;

    /// <summary>
    /// The border is created once and set as Content; rebuilds replace only its Child.
    /// </summary>
    private readonly Border _card = new() { Style = (Style)Application.Current.Resources["CardStyle"] };

    public RouteHomeCard()
    {
        Content = _card;
        // Subscribing on Loaded and unsubscribing on Unloaded stops the long-lived routing object
        // from keeping a removed card alive through its event.
        Loaded += Bind;
        Unloaded += Unbind;
    }

    /// <summary>
    /// This is null when the app or its routing service is absent, so each handler reads it again
    /// and does nothing on null.
    /// </summary>
    private static RouteSelection? Routing => App.Current?.Routing;

    /// <summary>
    /// Adapts the Changed event's signature to Rebuild.
    /// </summary>
    private void Rebind(object? sender, EventArgs e) => Rebuild();

    private void Bind(object sender, RoutedEventArgs e)
    {
        var routing = Routing;
        if (routing is not null)
            routing.Changed += Rebind;
        // Rebuilding on load shows the current state at once, without waiting for a Changed event.
        Rebuild();
    }

    private void Unbind(object sender, RoutedEventArgs e)
    {
        var routing = Routing;
        if (routing is not null)
            routing.Changed -= Rebind;
    }

    private void Rebuild()
    {
        var routing = Routing;
        if (routing is null) return;

        // A null InEffect means routing is off. It decides the badge highlight, the shown name,
        // the status badge and which row is marked.
        var effective = routing.InEffect;

        var body = new StackPanel { Spacing = 10 };

        // Summary row (always visible).
        var row = new Grid { ColumnSpacing = 10 };
        // The five columns hold the icon, the title, the name, the status badge and the caret. The
        // star column takes the space left, so a long name is trimmed with an ellipsis rather than
        // pushing the caret out.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(UiFactory.CreateIconBadge(Icons.Route, 32, effective is not null));
        var label = PremiumUi.Text(Strings.Get("Home_Route_Title"), Theme.Type.Caption, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1);
        row.Children.Add(label);

        var name = PremiumUi.Text(effective?.Name ?? Strings.Get("Home_Route_OffName"), Theme.Type.Body, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(name, 2);
        row.Children.Add(name);

        var tag = UiFactory.CreateStatusBadge(effective is not null);
        Grid.SetColumn(tag, 3);
        row.Children.Add(tag);

        var caret = new FontIcon { Glyph = s_expanded ? Icons.ChevronUp : Icons.ChevronDown, FontSize = 12 };
        caret.Foreground = PremiumUi.Brush(Theme.TextSubtle);
        caret.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(caret, 4);
        row.Children.Add(caret);

        // Wrapping the row in a button makes the whole row the toggle. Screen readers get the
        // title as its name and the route name as help text.
        var summaryToggle = UiFactory.CreatePlainButton(row, Strings.Get("Home_Route_Title"));
        AutomationProperties.SetHelpText(summaryToggle, effective?.Name ?? Strings.Get("Home_Route_OffName"));
        // Flipping the static flag and then rebuilding redraws the caret and adds or removes the
        // expanded section.
        summaryToggle.Click += (_, _) => { s_expanded = !s_expanded; Rebuild(); };

        body.Children.Add(summaryToggle);

        if (s_expanded)
        {
            body.Children.Add(PremiumUi.Divider());

            var off = UiFactory.CreateFlyoutButton(Strings.Get("Home_Route_OffName"), Strings.Get("Home_Route_OffSummary"));
            // The off row is marked when nothing is in effect, and choosing it passes a null id.
            // It passes false where profile rows pass routing.Locked.
            body.Children.Add(UiFactory.CreateSettingsRow(
                effective is null,
                Strings.Get("Home_Route_OffName"),
                null,
                false,
                () => RouteDialogGuard.SelectRouteAsync(this, null),
                off,
                Array.Empty<UIElement>()));

            // Adds one row per proxy profile, marked when its Id equals the effective route's Id.
            foreach (var profile in routing.Settings.Proxies)
            {
                body.Children.Add(PremiumUi.Divider());
                var use = UiFactory.CreateIconButton(Icons.Use, Strings.Get("Common_Use"), 16, Theme.TextSubtle);
                // Each foreach iteration captures its own profile, so every Use button acts on its
                // row's profile.
                use.Click += async (_, _) => await RouteDialogGuard.ShowForProfile(this, profile);

                body.Children.Add(UiFactory.CreateSettingsRow(effective?.Id == profile.Id, profile.Name, profile.Summary,
                    routing.Locked, () => RouteDialogGuard.SelectRouteAsync(this, profile.Id), null, new UIElement[] { use }));
            }

            body.Children.Add(PremiumUi.Divider());
            var footer = new Grid();
            // The footer columns hold Manage, the optional lock tag, a spacer, and the full-page
            // button, which the star spacer pushes to the far edge.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var manage = UiFactory.CreateIconTextButton(Strings.Get("Home_Route_Manage"), Icons.Route);
            manage.Click += async (_, _) => await RouteDialogGuard.ShowNewProxyEditorAsync(this);
            footer.Children.Add(manage);

            if (routing.Locked)
            {
                var lockTag = PremiumUi.Tag();
                lockTag.Margin = new Thickness(4, 0, 0, 0);
                Grid.SetColumn(lockTag, 1);
                footer.Children.Add(lockTag);
            }

            // A transparent, borderless button styled as a link.
            var open = new Button
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 6, 4, 6),
            };
            var openContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            openContent.Children.Add(new TextBlock
            {
                Text = Strings.Get("Home_Route_Full"),
                FontWeight = FontWeights.SemiBold,
                Foreground = PremiumUi.Brush(Theme.TextSubtle),
            });
            // MirroredWhenRightToLeft flips the arrow in right-to-left layouts.
            openContent.Children.Add(new FontIcon
            {
                Glyph = Icons.ArrowRight,
                FontSize = 11,
                Foreground = PremiumUi.Brush(Theme.TextSubtle),
                MirroredWhenRightToLeft = true,
            });
            open.Content = openContent;
            // The name is set explicitly because the button's content is a panel, not plain text.
            AutomationProperties.SetName(open, Strings.Get("Home_Route_Full"));
            open.Click += (_, _) => App.Current?.ShowRoutePage();
            Grid.SetColumn(open, 3);
            footer.Children.Add(open);

            body.Children.Add(footer);
        }

        // Replacing the child drops the previous tree together with the handlers attached to its
        // buttons.
        _card.Child = body;
    }
}
