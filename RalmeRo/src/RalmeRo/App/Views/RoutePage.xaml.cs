/*
 * Builds the routing page in code into Column: a header, a proxy section, a tunnel section, a
 * site-rule section and a footer caption. The page subscribes to the app's RouteSelection.Changed
 * on Loaded and unsubscribes on Unloaded, and every change reruns Build, which clears and
 * recreates the whole column. Import failures are kept in two fields that outlive those rebuilds,
 * so each message stays under its own section until an import succeeds. When routing is Locked,
 * the import/tunnel buttons and the add-rule button show the paywall instead of their menu or
 * editor.
 */
using App.Theming;
using RalmeRo.App.Controls;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Routing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalmeRo.App.Views;

public sealed partial class RoutePage : Page
{
    /// <summary>
    /// String keys from the last failed import in each section, translated by Strings.Get when
    /// shown; fields rather than locals so they persist across Build calls.
    /// </summary>
    string? _proxyError;
    string? _tunnelError;

    public RoutePage()
    {
        InitializeComponent();
        // Build first runs here, so content appears only once the page is loaded; pairing the
        // subscription with Unloaded stops rebuilds while the page is out of the tree and drops
        // the event's reference to the page.
        Loaded += (_, _) =>
        {
            var routing = Routing;
            if (routing is not null)
                routing.Changed += OnRoutingChanged;
            Build();
        };
        Unloaded += (_, _) =>
        {
            var routing = Routing;
            if (routing is not null)
                routing.Changed -= OnRoutingChanged;
        };
    }

    /// <summary>
    /// Read fresh on every use and may be null when App.Current or its Routing is null, so each
    /// caller checks it.
    /// </summary>
    static RouteSelection? Routing => App.Current?.Routing;

    /// <summary>
    /// A change is handled by a full rebuild rather than by patching individual rows.
    /// </summary>
    void OnRoutingChanged(object? sender, EventArgs e) => Build();

    void Build()
    {
        var routing = Routing;
        // With no RouteSelection the existing content is left in place rather than cleared.
        if (routing is null) return;
        // Clearing first is what makes Build safe to call repeatedly without duplicating sections.
        Column.Children.Clear();

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Back to the dashboard home.
        var back = UiFactory.CreateIconButton(
            Glyphs.ChevronLeft, Strings.Get("home.page.back"), 16);
        // Flips the chevron under right-to-left layout so the back arrow still points to the start
        // edge.
        if (back.Content is FontIcon backIcon)
            backIcon.MirroredWhenRightToLeft = true;
        back.Click += (_, _) => App.Current?.ShowHomePage();
        header.Children.Add(back);
        var title = PremiumUi.Text(Strings.Get("route.title"), UiType.PageTitle, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        header.Children.Add(UiFactory.CreateFlyoutButton(Strings.Get("route.title"), Strings.Get("route.footer")));
        Column.Children.Add(header);

        Column.Children.Add(BuildProxyDevice(routing));
        Column.Children.Add(BuildTunnelDevice(routing));
        Column.Children.Add(BuildSitesDevice(routing));

        Column.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 0, 6, 0),
            Children =
            {
                new FontIcon
                {
                    Glyph = Glyphs.HelpCircle,
                    FontSize = 12,
                    Foreground = PremiumUi.Brush(UiColors.TextMuted)
                },
                PremiumUi.Text(Strings.Get("route.footer"), UiType.Caption, true)
            }
        });
    }

    Border BuildProxyDevice(RouteSelection routing)
    {
        var settings = routing.Settings;
        var inEffect = routing.InEffect;
        var content = new StackPanel { Spacing = 10 };
        // Lists the three route modes in order, separated by arrows, as the proxy section's
        // subtitle.
        var rules = string.Join(" → ",
            Strings.Get("route.mode.sites"),
            Strings.Get("route.mode.apps"),
            Strings.Get("route.mode.rest"));
        content.Children.Add(UiFactory.CreateLabeledRow(
            Glyphs.Globe, Strings.Get("route.proxy.section"),
            rules, routing.Locked));

        // The "off" row counts as selected when no profile is in effect, and choosing it passes a
        // null id to SelectRouteAsync.
        content.Children.Add(UiFactory.CreateSettingsRow(inEffect is null,
            Strings.Get("route.proxy.off"),
            null,
            false,
            () => RouteDialogGuard.SelectRouteAsync(this, null),
            UiFactory.CreateFlyoutButton(Strings.Get("route.proxy.off"), Strings.Get("route.proxy.offHelp")),
            []));
        // Only non-tunnel profiles appear here; the tunnel section filters the same list the other
        // way, so each profile lands in one section.
        var proxies = settings.Proxies.Where(p => !p.IsTunnel).ToList();
        // Every proxy row gets a divider before it, because the "off" row always sits above the
        // first one.
        foreach (var profile in proxies)
        {
            content.Children.Add(PremiumUi.Divider());
            // A row is marked picked when its id matches the id of the profile currently in
            // effect.
            content.Children.Add(ProxyRow(routing, profile, inEffect?.Id == profile.Id));
        }
        if (proxies.Count == 0)
        {
            content.Children.Add(PremiumUi.Divider());
            content.Children.Add(PremiumUi.Text(Strings.Get("route.proxy.noneYet"), UiType.CaptionStrong, true));
        }

        content.Children.Add(PremiumUi.Divider());
        // Three columns: the add button in column 0, a star spacer in column 1 and the import
        // button in column 2, which pushes import to the far edge.
        var add = new Grid();
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var addButton = UiFactory.CreateIconTextButton(Strings.Get("route.proxy.add"), Glyphs.Add);
        addButton.Click += OnCreateProxy;
        add.Children.Add(addButton);

        var import = CreateActionButton(routing, false);
        Grid.SetColumn(import, 2);
        add.Children.Add(import);

        content.Children.Add(add);
        if (_proxyError is not null)
            content.Children.Add(UiFactory.CreateSubtleText(Strings.Get(_proxyError)));
        return UiFactory.WrapInBorder(content);
    }

    Border BuildTunnelDevice(RouteSelection routing)
    {
        var inEffect = routing.InEffect;
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(UiFactory.CreateLabeledRow(
            Glyphs.Network, Strings.Get("route.tunnel.section"),
            Strings.Get("route.tunnel.sub"), routing.Locked));

        // Unlike the proxy loop, dividers go only between tunnel rows; three tunnels give two
        // dividers.
        var tunnels = routing.Settings.Proxies.Where(p => p.IsTunnel).ToList();
        if (tunnels.Count == 0)
            content.Children.Add(PremiumUi.Text(Strings.Get("route.tunnel.noneYet"), UiType.CaptionStrong, true));
        for (var i = 0; i < tunnels.Count; i++)
        {
            if (i > 0)
                content.Children.Add(PremiumUi.Divider());
            content.Children.Add(ProxyRow(routing, tunnels[i], inEffect?.Id == tunnels[i].Id));
        }

        content.Children.Add(PremiumUi.Divider());
        var tunnelButton = CreateActionButton(routing, true);
        tunnelButton.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(tunnelButton);
        if (_tunnelError is not null)
            content.Children.Add(UiFactory.CreateSubtleText(Strings.Get(_tunnelError)));
        return UiFactory.WrapInBorder(content);
    }

    /// One channel per row: latency, Edit and Delete.
    Grid ProxyRow(RouteSelection routing, ProxyProfile profile, bool picked)
    {
        var settings = routing.Settings;
        // The panel gets a delegate, so the profile and its stored secret are read when the panel
        // invokes it, not when the row is built.
        var latency = new LatencyTestPanel(() => (profile, settings.Secrets.Get(profile.Id)), true);

        var edit = UiFactory.CreateIconButton(Glyphs.Edit, Strings.Get("home.proxy.editTip"), 16, UiColors.Accent);
        edit.Click += async (_, _) =>
            await RouteDialogGuard.ShowForProfile(this, profile);

        // The lambda captures this row's profile id, so each confirm button deletes only its own
        // profile.
        var delete = UiFactory.CreateConfirmButton(Strings.Get("route.proxy.delete"), () => routing.Delete(profile.Id));

        return UiFactory.CreateSettingsRow(picked,
            profile.Name,
            profile.Summary,
            false,
            () => RouteDialogGuard.SelectRouteAsync(this, profile.Id),
            null,
            [latency, edit, delete]);
    }

    Button CreateActionButton(RouteSelection routing, bool tunnel)
    {
        // The tunnel flag chooses both the label and the glyph: "add tunnel" with a plus, or
        // "import proxy" with an import icon.
        var button = tunnel
            ? UiFactory.CreateIconTextButton(Strings.Get("route.tunnel.add"), Glyphs.Add)
            : UiFactory.CreateIconTextButton(Strings.Get("route.proxy.import"), Glyphs.Import);
        ToolTipService.SetToolTip(button, ProxyImportMenus.GetToggleLabel(tunnel));
        // When Locked, no flyout is attached; the click opens the paywall and the method returns
        // early.
        if (routing.Locked)
        {
            button.Click += async (_, _) => await UiFactory.ShowPaywall(this);
            return button;
        }
        button.Flyout = ProxyImportMenus.BuildImportMenu(
            button,
            tunnel,
            async (profile, secrets, _) =>
            {
                // A successful import clears both sections' errors and rebuilds before the dialog
                // opens, so a stale message disappears even from the other section.
                _proxyError = _tunnelError = null;
                Build();
                await RouteDialogGuard.ShowForProfileWithSecrets(this, profile, secrets);
            },
            message =>
            {
                // A failure is stored under the section whose button raised it, and the rebuild
                // shows it below that section.
                if (tunnel)
                    _tunnelError = message;
                else
                    _proxyError = message;
                Build();
            });
        return button;
    }

    /// <summary>
    /// async void matches the Click event handler signature; it just awaits the new-proxy editor.
    /// </summary>
    async void OnCreateProxy(object sender, RoutedEventArgs e)
    {
        await RouteDialogGuard.ShowNewProxyEditorAsync(this);
    }

    Border BuildSitesDevice(RouteSelection routing)
    {
        var settings = routing.Settings;
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(UiFactory.CreateLabeledRow(
            Glyphs.HamburgerMenu, Strings.Get("route.sites.section"),
            Strings.Get("route.sites.sub"), routing.Locked));
        // Rule order is what the up and down buttons change; each row's index comes from its
        // position in this list.
        var rules = settings.RouteRules;
        if (rules.Count == 0)
            content.Children.Add(PremiumUi.Text(Strings.Get("route.sites.empty"), UiType.CaptionStrong, true));
        for (var i = 0; i < rules.Count; i++)
        {
            if (i > 0)
                content.Children.Add(PremiumUi.Divider());
            // Index and count are passed so the row can disable moving past either end of the
            // list.
            content.Children.Add(RouteRow(settings, rules[i], i, rules.Count));
        }
        content.Children.Add(PremiumUi.Divider());
        var add = UiFactory.CreateIconTextButton(Strings.Get("route.sites.add"), Glyphs.Add);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Click += async (_, _) =>
        {
            if (routing.Locked)
                await UiFactory.ShowPaywall(this);
            else
                await EditRuleAsync(null);
        };
        content.Children.Add(add);
        return UiFactory.WrapInBorder(content);
    }

    /// <summary>
    /// Column 0 (star) holds the clickable rule summary; the four auto columns 1–4 take up, down,
    /// edit and remove in that order.
    /// </summary>
    Grid RouteRow(AppSettings settings, RouteRule rule, int index, int count)
    {
        var row = new Grid { ColumnSpacing = 4 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < 4; i++)
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var body = new Grid { ColumnSpacing = 12 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var badge = new FontIcon
        {
            Glyph = Glyphs.Filter,
            FontSize = 14,
            Foreground = PremiumUi.Brush(UiColors.Accent),
            VerticalAlignment = VerticalAlignment.Center,
            MirroredWhenRightToLeft = true
        };
        body.Children.Add(badge);
        var labels = new StackPanel { Spacing = 1 };
        // The outbound is looked up by id among all profiles, tunnels included; with no match the
        // heading falls back to the "off" label.
        var outboundName = settings.Proxies.FirstOrDefault(p => p.Id == rule.Outbound)?.Name
            ?? Strings.Get("route.proxy.off");
        var heading = PremiumUi.Text(outboundName, UiType.BodyStrong, false);
        heading.FontWeight = FontWeights.SemiBold;
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        labels.Children.Add(heading);
        var detail = PremiumUi.Text(DescribeRule(rule), UiType.Caption, false);
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        labels.Children.Add(detail);
        Grid.SetColumn(labels, 1);
        body.Children.Add(labels);
        var open = UiFactory.CreatePlainButton(body, outboundName);
        open.Click += async (_, _) => await EditRuleAsync(rule);
        row.Children.Add(open);

        var up = UiFactory.CreateIconButton(Glyphs.ChevronUp, Strings.Get("route.sites.moveUp"), 13, UiColors.Accent);
        // With three rules, index 0 has up disabled and index 2 has down disabled; disabled
        // buttons are dimmed to 0.35 opacity.
        up.IsEnabled = index > 0;
        up.Opacity = up.IsEnabled ? 1 : 0.35;
        // MoveRule receives the rule id and a step of -1 or +1, not the row index.
        up.Click += (_, _) => settings.MoveRule(rule.Id, -1);
        var down = UiFactory.CreateIconButton(Glyphs.ChevronDown, Strings.Get("route.sites.moveDown"), 13, UiColors.Accent);
        down.IsEnabled = index < count - 1;
        down.Opacity = down.IsEnabled ? 1 : 0.35;
        down.Click += (_, _) => settings.MoveRule(rule.Id, 1);
        var edit = UiFactory.CreateIconButton(Glyphs.Edit, Strings.Get("route.sites.section"), 16, UiColors.Accent);
        edit.Click += async (_, _) => await EditRuleAsync(rule);
        var remove = UiFactory.CreateConfirmButton(Strings.Get("route.sites.remove"), () => settings.DeleteRule(rule.Id));

        // Starting at 1 leaves column 0 to the summary button.
        var column = 1;
        foreach (var button in new[] { up, down, edit, remove })
        {
            Grid.SetColumn(button, column++);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Joins a domain summary and an app summary with " · "; a rule with neither gives an empty
    /// string, and one with only apps gives just the app part.
    /// </summary>
    static string DescribeRule(RouteRule rule)
    {
        var parts = new List<string>();
        if (rule.Domains is { Count: > 0 } domains)
            parts.Add(RouteConfig.DomainSummary(domains));
        if (rule.Apps is { Count: > 0 } apps)
            parts.Add(RouteConfig.DomainSummary([.. apps.Select(AppCatalog.Name)]));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A null rule opens the dialog for a new rule. The flag is set inside the guarded callback and
    /// checked only after GuardedShow completes, so any paywall opens after the rule dialog has
    /// finished.
    /// </summary>
    async Task EditRuleAsync(RouteRule? rule)
    {
        var paywall = false;
        await RouteDialogGuard.GuardedShow(async () =>
        {
            paywall = await RouteDialogs.ShowRouteDialogAsync(this, rule);
        });
        if (paywall)
            await UiFactory.ShowPaywall(this);
    }
}
