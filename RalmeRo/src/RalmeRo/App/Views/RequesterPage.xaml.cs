/*
 * Code-behind for a page that shows the app-wide requester view model's connection timeline and
 * opens dialogs built in code for help and for managing one connection. Click and tap handlers
 * read the bound item from the sender, then either change the view model's filters or open a
 * dialog. Filtering by app depends on the account lock: while locked, the paywall opens instead.
 * ShowActionsAsync keeps to one dialog at a time through _dialogOpen, and a paywall requested from
 * inside a dialog waits in _paywallAfterDialog until that dialog has closed. Dialog content comes
 * from small static builders, and the rule picker and the app block button rebuild themselves in
 * place after each change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Domains;
using RalmeRo.App.Services.Plugins;
using RalmeRo.App.ViewModels;
using RalmeRo.Contracts;
using Microsoft.UI.Text;
using Windows.ApplicationModel.DataTransfer;

namespace RalmeRo.App.Views;

public sealed partial class RequesterPage : Page
{
    /// <summary>
    /// True while a dialog from ShowActionsAsync is showing, so a second tap is ignored instead of
    /// opening another dialog on the same root.
    /// </summary>
    bool _dialogOpen;
    /// <summary>
    /// Set by the show-only-app button while filtering is locked. ShowActionsAsync reads it once
    /// the management dialog has closed and then opens the paywall, which is itself a dialog on the
    /// same XamlRoot.
    /// </summary>
    bool _paywallAfterDialog;

    public RequesterPage()
    {
        // Uses the shared instance from App.Current, so building the page before
        // App.Current.Requester exists throws.
        ViewModel = App.Current?.Requester ?? throw new InvalidOperationException();
        InitializeComponent();
        // The tag content is set once here; RefreshLockState later switches only its visibility.
        AppFilterPremiumTag.Content = PremiumUi.Tag();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the account from holding the
        // page after it leaves the tree.
        Loaded += (_, _) =>
        {
            ViewModel.Activate();
            if (App.Current?.Account is { } account) account.LockChanged += OnLockChanged;
            // Called directly so the tag matches the current lock state even if LockChanged never
            // fires.
            OnLockChanged();
        };
        Unloaded += (_, _) =>
        {
            ViewModel.Deactivate();
            if (App.Current?.Account is { } account) account.LockChanged -= OnLockChanged;
        };
    }

    /// <summary>
    /// True only when an account exists and reports Locked. With no app or no account, filtering
    /// counts as unlocked.
    /// </summary>
    static bool AppFilterLocked => App.Current?.Account?.Locked == true;
    /// <summary>
    /// The optional parameters let the same method serve as the LockChanged handler and as a plain
    /// call from Loaded.
    /// </summary>
    void OnLockChanged(object? sender = null, EventArgs? e = null) => RefreshLockState();
    void RefreshLockState() => AppFilterPremiumTag.Visibility = AppFilterLocked ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shows the paywall on this page's root in the page's current theme.
    /// </summary>
    Task SelectPlanAsync() => PaywallDialog.ShowAsync(XamlRoot, ActualTheme, "requester");

    public RequesterViewModel ViewModel { get; }

    void StatusChip_Click(object sender, RoutedEventArgs e)
    {
        // Senders whose bound item is not a StatusChip are ignored.
        if (BoundItem(sender) is StatusChip chip) ViewModel.SelectStatus(chip.Kind);
    }

    async void AppFilterChip_Click(object sender, RoutedEventArgs e)
    {
        if (BoundItem(sender) is not AppChoice choice) return;
        // While locked, the chip's app is not applied; only the paywall opens.
        if (AppFilterLocked) { await SelectPlanAsync(); return; }
        ViewModel.SelectApp(choice.Name);
    }

    /// <summary>
    /// A row is checked in order as an app group, a title group, then a single flow, so a row with
    /// GroupApp set never reaches the later branches.
    /// </summary>
    async void TimelineFlow_Tapped(object sender, RoutedEventArgs e)
    {
        if (BoundItem(sender) is not RequesterRow row) return;
        if (row.GroupApp is { } app)
        {
            if (AppFilterLocked) { await SelectPlanAsync(); return; }
            ViewModel.ShowOnlyApp(app);
            return;
        }
        // Title groups filter at once and are not gated by the lock.
        if (row.GroupTitle is { } title) { ViewModel.ShowOnlyDomain(title); return; }
        if (row.Flow is { } flow) await ShowActionsAsync(Strings.Get("requester.domainManage.title"), dialog => DomainContent(flow, dialog));
    }

    async void Help_Click(object sender, RoutedEventArgs e) =>
        await ShowActionsAsync(Strings.Get("requester.help.title"), _ => LegendContent());

    /// <summary>
    /// Tag wins over DataContext, so a template can point Tag at an item other than its binding.
    /// Senders that are not FrameworkElements give null and make every handler return early.
    /// </summary>
    static object? BoundItem(object sender) =>
        sender is FrameworkElement element ? element.Tag ?? element.DataContext : null;

    async Task ShowActionsAsync(string title, Func<ContentDialog, UIElement> build)
    {
        // Does nothing while a dialog is already open or while the page has no XamlRoot, that is,
        // when it is not in the visual tree.
        if (_dialogOpen || XamlRoot is null) return;
        _dialogOpen = true;
        // InvalidOperationException and COMException from showing the dialog are swallowed. The
        // finally always clears _dialogOpen so later taps can open dialogs again.
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = title,
                CloseButtonText = Strings.Get("common.cancel"),
                DefaultButton = ContentDialogButton.Close,
                RequestedTheme = ActualTheme,
                FlowDirection = AppLanguage.FlowDirection,
            };
            // Overrides the theme resource for this dialog only, allowing it to grow to 560 pixels
            // wide.
            dialog.Resources["ContentDialogMaxWidth"] = 560d;
            // The builder receives the dialog so buttons inside the content can call Hide on it.
            dialog.Content = build(dialog);
            await dialog.ShowAsync();
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        finally { _dialogOpen = false; }
        // Runs after the finally, so _dialogOpen is already false and the paywall opens only once
        // the management dialog is gone. The flag is cleared first so it fires once.
        if (_paywallAfterDialog) { _paywallAfterDialog = false; await SelectPlanAsync(); }
    }

    static StackPanel LegendContent()
    {
        var panel = new StackPanel { Spacing = 14, MinWidth = 380 };

        var meanings = new StackPanel { Spacing = 12 };
        // One row per kind in FlowInfo.AllKinds: a fixed 72-pixel column for the coloured tag, and
        // the rest for its explanation.
        foreach (var kind in FlowInfo.AllKinds)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tag = StatusTag(kind);
            tag.HorizontalAlignment = HorizontalAlignment.Left;
            tag.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(tag);
            var explain = Body(Strings.Get(FlowInfo.ExplainKey(kind)), "Caption");
            Grid.SetColumn(explain, 1);
            row.Children.Add(explain);
            meanings.Children.Add(row);
        }
        meanings.Children.Add(Body(Strings.Get("requester.help.connections"), "StrongBodyTextBlockStyle"));
        panel.Children.Add(Card(meanings));

        var steps = new StackPanel { Spacing = 10 };
        steps.Children.Add(Body(Strings.Get("requester.help.usage"), "BodyStrongTextBlockStyle"));
        steps.Children.Add(Body(Strings.Get("requester.help.usageIntro"), "Caption"));
        // Exactly four steps, read from keys usageStep1 to usageStep4. Changing the count needs
        // matching strings.
        for (var i = 1; i <= 4; i++)
        {
            var step = new Grid { ColumnSpacing = 10 };
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A round 26-pixel badge holding the step number, formatted with the current culture.
            var number = new Border
            {
                Style = (Style)Application.Current.Resources["StatusDotStyle"],
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Child = new TextBlock
                {
                    Text = i.ToString(global::System.Globalization.CultureInfo.CurrentCulture),
                    FontWeight = FontWeights.Bold,
                    Foreground = ThemePalette.MintDeep,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            step.Children.Add(number);
            var desc = Body(Strings.Get($"requester.help.usageStep{i}"), "Caption");
            desc.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(desc, 1);
            step.Children.Add(desc);
            steps.Children.Add(step);
        }
        panel.Children.Add(Card(steps));
        return panel;
    }

    // What this destination is and what was done with it, in one block.
    StackPanel DomainContent(FlowRecord flow, ContentDialog dialog)
    {
        // The kind picks the colours, glyph and notes below. The domain may be null, which decides
        // whether rule controls appear.
        var kind = FlowInfo.Kind(flow);
        var domain = FlowInfo.Domain(flow);
        var panel = new StackPanel { Spacing = 14, MinWidth = 380 };

        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(13),
            Background = ThemeBrushes.GetBackground(kind),
            Child = new FontIcon { Glyph = FlowInfo.Glyph(kind), FontSize = 17, Foreground = ThemeBrushes.GetForeground(kind) },
        });
        var titleText = Body(FlowInfo.Title(flow), "SubtitleTextBlockStyle");
        // Detects reading direction from the text itself, so a domain title keeps its order inside
        // a right-to-left layout.
        titleText.TextReadingOrder = Microsoft.UI.Xaml.TextReadingOrder.DetectFromContent;
        titleText.IsTextSelectionEnabled = true;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        var titleBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleBlock.Children.Add(titleText);
        // The app line appears only when the flow names an app; the icon is added only if
        // AppCatalog returns one.
        if (!string.IsNullOrEmpty(flow.App))
        {
            var app = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 2, 0, 0),
            };
            var icon = AppCatalog.Icon(flow.App);
            if (icon is not null)
                app.Children.Add(new global::Microsoft.UI.Xaml.Controls.Image
                {
                    Source = icon,
                    Width = 18,
                    Height = 18,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            var appName = Body(FlowInfo.AppName(flow), "Caption");
            appName.VerticalAlignment = VerticalAlignment.Center;
            app.Children.Add(appName);
            titleBlock.Children.Add(app);
        }
        Grid.SetColumn(titleBlock, 1);
        header.Children.Add(titleBlock);
        panel.Children.Add(header);

        var overview = new StackPanel { Spacing = 8 };
        var verdict = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        verdict.Children.Add(Body(Strings.Get("requester.what.title"), "BodyStrongTextBlockStyle"));
        verdict.Children.Add(StatusTag(kind));
        overview.Children.Add(verdict);
        overview.Children.Add(Body(Strings.Get(FlowInfo.ExplainKey(kind)), "Caption"));
        // The transform chain is described only for Desync flows that record a strategy.
        if (kind == FlowKind.Desync && !string.IsNullOrEmpty(flow.Strategy))
        {
            var transforms = Body(FlowInfo.DescribeChain(flow.Strategy), "StrongBodyTextBlockStyle");
            transforms.Foreground = ThemeBrushes.GetForeground(FlowKind.Desync);
            overview.Children.Add(transforms);
        }
        if (kind == FlowKind.Error)
        {
            // Error flows append FlowInfo.ErrorText after the localized label, separated by a
            // colon.
            var why = Body(Strings.Get("requester.what.errText") + ": " + FlowInfo.ErrorText(flow), "Caption");
            why.Foreground = ThemeBrushes.GetForeground(FlowKind.Error);
            overview.Children.Add(why);
        }
        // Fallback "dns" gets its own note, and any other non-empty fallback gets the split note.
        // The KnownSafe note shows only when there is no fallback at all.
        var note = flow.Fallback == "dns" ? "requester.what.fallbackDns"
            : !string.IsNullOrEmpty(flow.Fallback) ? "requester.what.fallbackSplit"
            : FlowInfo.KnownSafe(flow) ? "requester.what.mayAffectOthers" : null;
        // When note is null, no note is added.
        if (note is not null) overview.Children.Add(Body(Strings.Get(note), "Caption"));
        panel.Children.Add(Card(overview));

        // Flows without a domain get no rule picker, show-only-domain or copy button; only the app
        // controls in the else branch remain.
        if (domain is not null)
        {
            // The warning appears only when the flow looks rejected and its domain is not already
            // on the allow list.
            if (FlowInfo.LooksRejected(flow) && !ViewModel.InAllowList(domain))
            {
                var rejected = new Grid { ColumnSpacing = 10 };
                rejected.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rejected.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rejected.Children.Add(new FontIcon
                {
                    Glyph = "\uEA39", FontSize = 16,
                    Foreground = ThemeBrushes.Warn,
                    VerticalAlignment = VerticalAlignment.Top,
                });
                var why = Body(Strings.Get("requester.what.rejected"), "Caption");
                Grid.SetColumn(why, 1);
                rejected.Children.Add(why);
                var warning = Card(rejected);
                warning.Padding = new Thickness(14, 10, 14, 10);
                warning.BorderBrush = ThemeBrushes.Warn;
                panel.Children.Add(warning);
            }

            var choices = new StackPanel { Spacing = 10 };
            choices.Children.Add(Body(Strings.Get("requester.domainManage.choices"), "BodyStrongTextBlockStyle"));
            var choiceList = new StackPanel { Spacing = 0 };
            // Clears and rebuilds every choice from ViewModel.RuleFor, so after a successful
            // SetRule the selected mark moves. When SetRule returns false, nothing is redrawn.
            void refreshChoices()
            {
                choiceList.Children.Clear();
                var current = ViewModel.RuleFor(domain);
                foreach (var (rule, title, hint) in RuleChoices)
                {
                    // Dividers go between choices, never before the first.
                    if (choiceList.Children.Count > 0) choiceList.Children.Add(Divider());
                    // Block is greyed out when the block list is full, unless this domain already
                    // has Block. For example, with a full list, a domain set to Allow cannot pick
                    // Block, while a domain set to Block keeps it enabled.
                    var blockUnavailable = rule == DomainRule.Block
                        && current != DomainRule.Block
                        && ViewModel.BlockListFull;
                    choiceList.Children.Add(Choice(title, hint, rule == current, !blockUnavailable, () =>
                    {
                        if (!ViewModel.SetRule(domain, rule)) return;
                        refreshChoices();
                    }));
                }
            }
            refreshChoices();
            choices.Children.Add(choiceList);
            // The app block control joins the same card under a divider.
            AppRuleControls(choices, flow);
            panel.Children.Add(Card(choices));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The show-only-app button, when the flow has an app, comes before show-only-domain
            // and copy.
            AppActionButtons(actions, flow, dialog);
            var showOnly = ActionButton("\uE71C", Strings.Get("requester.domain.showOnly"));
            // Filters by the flow's title, as tapping a title group does, then closes the dialog.
            showOnly.Click += (_, _) => { ViewModel.ShowOnlyDomain(FlowInfo.Title(flow)); dialog.Hide(); };
            actions.Children.Add(showOnly);
            var copyDomain = ActionButton("\uE8C8", Strings.Get("requester.domain.copy"));
            copyDomain.Click += (_, _) =>
            {
                // Clipboard failures are ignored; the dialog stays open either way.
                try
                {
                    var data = new DataPackage();
                    data.SetText(domain);
                    Clipboard.SetContent(data);
                }
                catch (Exception e) when (e is System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { }
            };
            actions.Children.Add(copyDomain);
            panel.Children.Add(actions);
        }
        else if (!string.IsNullOrEmpty(flow.App))
        {
            var rules = new StackPanel { Spacing = 10 };
            AppRuleControls(rules, flow);
            // The card is added only if AppRuleControls put something in; it adds nothing for
            // unknown apps or this process.
            if (rules.Children.Count > 0) panel.Children.Add(Card(rules));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            AppActionButtons(actions, flow, dialog);
            panel.Children.Add(actions);
        }

        // The details card always comes last, for every kind of flow.
        panel.Children.Add(Card(DetailsPanel(flow, kind)));

        return panel;
    }

    void AppRuleControls(StackPanel panel, FlowRecord flow)
    {
        // No block control for an empty app, the literal "Unknown", or an app that
        // ProcessWindowScanner.IsCurrentProcess matches.
        if (flow.App is null || flow.App.Length == 0 || flow.App == "Unknown" || ProcessWindowScanner.IsCurrentProcess(flow.App))
            return;
        var host = new StackPanel { Spacing = 8 };
        // Rebuilds the button from IsAppBlocked on each call, so every click flips the label,
        // glyph and styling.
        void render()
        {
            host.Children.Clear();
            var blocked = ViewModel.IsAppBlocked(flow.App);
            var button = ActionButton(blocked ? "\uE768" : "\uE769",
                Strings.Get(blocked ? "requester.domainManage.unblockApp" : "requester.domain.blockApp"));
            // The block button gets warning brushes, and its PointerOver and Pressed resources are
            // set too, so hovering or pressing does not fall back to the default look.
            if (!blocked)
            {
                button.Background = PremiumUi.Brush("CardErrorBackgroundBrush");
                button.Foreground = PremiumUi.Brush("WarnTextBrush");
                foreach (var state in new[] { "PointerOver", "Pressed" })
                {
                    button.Resources["ButtonBackground" + state] = PremiumUi.Brush("CardErrorBackgroundBrush");
                    button.Resources["ButtonBorderBrush" + state] = PremiumUi.Brush("WarnTextBrush");
                }
            }
            button.Click += (_, _) =>
            {
                // Sends the inverse of the state captured when this button was built, then
                // re-renders to read the new state.
                ViewModel.SetAppBlocked(flow.App, !blocked);
                render();
            };
            host.Children.Add(button);
            if (blocked)
            {
                var paused = Body(Strings.Get("requester.domainManage.appPaused"), "Caption");
                paused.Foreground = PremiumUi.Brush("CardErrorBackgroundBrush");
                host.Children.Add(paused);
            }
        }
        render();
        // A divider is added only when the panel already has content above.
        if (panel.Children.Count > 0) panel.Children.Add(Divider());
        panel.Children.Add(host);
    }

    void AppActionButtons(StackPanel actions, FlowRecord flow, ContentDialog dialog)
    {
        if (!string.IsNullOrEmpty(flow.App))
        {
            // The lock is read once when the dialog is built. A lock change while the dialog is
            // open does not change what the button does.
            var locked = AppFilterLocked;
            var showOnlyApp = ActionButton("\uECCD", Strings.Get("requester.domain.showOnlyApp"));
            // Relies on ActionButton putting a StackPanel in Content, so the premium tag sits
            // beside the label.
            if (locked && showOnlyApp.Content is StackPanel premiumPanel)
            {
                premiumPanel.Children.Add(PremiumUi.Tag());
            }
            showOnlyApp.Click += (_, _) =>
            {
                if (locked)
                {
                    // Only sets the flag; ShowActionsAsync opens the paywall after Hide has closed
                    // this dialog.
                    _paywallAfterDialog = true;
                }
                else
                {
                    ViewModel.ShowOnlyApp(flow.App);
                }
                dialog.Hide();
            };
            actions.Children.Add(showOnlyApp);
        }
    }

    // Everything known about one connection, laid out like Settings rather than a dump.
    static StackPanel DetailsPanel(FlowRecord flow, FlowKind kind)
    {
        // Each row pairs a string resource key for the label with literal value text. A row is
        // added only when its value is present.
        var rows = new List<(string Key, string Value)>();
        if (!string.IsNullOrEmpty(flow.App)) rows.Add(("requester.what.labelApp", flow.App));
        var domain = FlowInfo.Domain(flow);
        if (domain is not null) rows.Add(("requester.what.labelDomain", domain));
        var address = FlowInfo.Address(flow);
        if (address is not null) rows.Add(("requester.details.destination", address));
        if (!string.IsNullOrEmpty(flow.Proto)) rows.Add(("requester.details.protocol", flow.Proto.ToUpperInvariant()));
        if (!string.IsNullOrEmpty(flow.Strategy)) rows.Add(("requester.details.route", flow.Strategy));
        // "system" shows a localized label, a label DnsProvider recognizes shows as "Name · KIND",
        // and anything else shows the raw label.
        if (!string.IsNullOrEmpty(flow.ResolvedBy))
            rows.Add(("requester.details.upstream", flow.ResolvedBy == "system"
                ? Strings.Get("requester.details.upstreamSystem")
                : DnsProvider.FromUpstreamLabel(flow.ResolvedBy) is { } provider
                    ? $"{provider.Name} · {provider.Kind.ToUpperInvariant()}" : flow.ResolvedBy));
        // Blocked flows show the plugin's localized name if PluginCatalog knows it, else the raw
        // plugin value, or a generic rule text when there is no plugin.
        if (kind == FlowKind.Blocked)
            rows.Add(("requester.details.block", !string.IsNullOrEmpty(flow.Plugin) ? PluginCatalog.NameKey(flow.Plugin) is { } name ? Strings.Get(name) : flow.Plugin : Strings.Get("requester.details.blockRule")));
        // Traffic appears only when the total is above zero, as up and down arrows with each
        // direction formatted.
        if (FlowInfo.TotalBytes(flow) > 0)
            rows.Add(("common.traffic", "\u2191 " + FlowInfo.FormatBytes(flow.BytesUp) + " / \u2193 " + FlowInfo.FormatBytes(flow.BytesDown)));
        var clock = FlowInfo.Clock(flow.TStart, "dd.MM.yyyy HH:mm");
        // An empty clock string leaves out the time row.
        if (clock.Length > 0) rows.Add(("requester.details.when", clock));

        var host = new StackPanel { Spacing = 8 };
        host.Children.Add(Body(Strings.Get("requester.details.title"), "BodyStrongTextBlockStyle"));
        for (var index = 0; index < rows.Count; index++)
        {
            // Dividers go between rows only, so a single row has none.
            if (index > 0) host.Children.Add(Divider());
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(Body(Strings.Get(rows[index].Key), "StrongBodyTextBlockStyle"));
            var value = Body(rows[index].Value, "BodyTextBlockStyle");
            value.TextAlignment = TextAlignment.Right;
            value.HorizontalAlignment = HorizontalAlignment.Right;
            value.IsTextSelectionEnabled = true;
            // File names and domains read left to right even inside an RTL layout.
            value.TextReadingOrder = Microsoft.UI.Xaml.TextReadingOrder.DetectFromContent;
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            host.Children.Add(row);
        }
        return host;
    }

    /// <summary>
    /// Looks the style up by key in the application resources and always wraps the text.
    /// </summary>
    static TextBlock Body(string text, string style)
        => new() { Text = text, Style = (Style)Application.Current.Resources[style], TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A rounded card with 16 pixels of padding. Callers such as the rejection warning override its
    /// padding and border afterwards.
    /// </summary>
    static Border Card(UIElement content) => new()
    {
        Style = (Style)Application.Current.Resources["CardBorderStyle"],
        CornerRadius = new CornerRadius(20),
        Padding = new Thickness(16),
        Child = content,
    };

    static Microsoft.UI.Xaml.Shapes.Rectangle Divider() => new() { Style = (Style)Application.Current.Resources["DividerRectangleStyle"] };

    /// <summary>
    /// Array order sets the order of the rule picker, and Default comes first. Title and hint are
    /// resource keys, resolved in Choice.
    /// </summary>
    static readonly (DomainRule Rule, string Title, string Hint)[] RuleChoices =
    {
        (DomainRule.Default, "domain.rule.default", "domain.rule.defaultNote"),
        (DomainRule.Bypass, "domain.section.bypass", "domain.rule.bypassNote"),
        (DomainRule.Allow, "domain.section.allow", "domain.rule.allowNote"),
        (DomainRule.Block, "domain.section.block", "domain.rule.blockNote"),
    };

    /// <summary>
    /// A small pill whose colours and label text all come from the flow kind.
    /// </summary>
    static Border StatusTag(FlowKind kind) => new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2, 8, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Background = ThemeBrushes.GetBackground(kind),
        Child = new TextBlock
        {
            Text = Strings.Get(FlowInfo.LabelKey(kind)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrushes.GetForeground(kind),
        },
    };

    /// <summary>
    /// The name is set for automation because the content is an icon-and-text panel. Callers may
    /// append to that panel, as the premium tag does.
    /// </summary>
    static Button ActionButton(string glyph, string text)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
        content.Children.Add(new TextBlock { Text = text });
        var button = new Button
        {
            Content = content,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 7, 14, 7),
            BorderThickness = new Thickness(0),
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["UtilityPillBackground"],
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["StrongTextBrush"],
        };
        AutomationProperties.SetName(button, text);
        return button;
    }

    // One choice in the rule picker: title and what it means, in one row.
    static Button Choice(string title, string hint, bool selected, bool enabled, Action onSelect)
    {
        // The row holds a status mark in an auto-width column and the title and hint in the rest.
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var mark = UiFactory.CreateStatusIcon(selected);
        mark.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(mark);
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Body(Strings.Get(title), "StrongBodyTextBlockStyle"));
        text.Children.Add(Body(Strings.Get(hint), "Caption"));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // The title is passed along with the row, and the button is disabled rather than hidden
        // when the choice is unavailable.
        var button = UiFactory.CreatePlainButton(row, Strings.Get(title));
        button.IsEnabled = enabled;
        // Only the selected choice reports a status to automation; the others report an empty
        // string.
        AutomationProperties.SetItemStatus(button, selected ? Strings.Get("domain.rule.selected") : string.Empty);
        button.Click += (_, _) => onSelect();
        return button;
    }
}
