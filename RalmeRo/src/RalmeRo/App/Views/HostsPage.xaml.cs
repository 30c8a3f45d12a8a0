/*
 * Builds the hosts page entirely in code from the host list in the app settings, and redraws it
 * when the settings report a change to Hosts. OnNavigatedTo subscribes to the settings and builds,
 * and OnNavigatedFrom unsubscribes. Build clears the page and recreates a header with a count
 * badge, an editor card and an info row. The card holds either an empty-state prompt or an action
 * bar, a limit warning and one row per host. Each row offers edit, an enable toggle and delete.
 * Toggling writes through the settings while _toggling blocks the rebuild and dims the row in
 * place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using App.Native;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RalmeRo.App.Views;

public sealed partial class HostsPage : Page
{
    /// <summary>
    /// Upper bound on hosts. When the count reaches it (for example 99 of 99), the badge turns
    /// caution-coloured, the add button is disabled and a warning is shown.
    /// </summary>
    private const int MaxHosts = 99;

    private AppSettings? _settings;
    /// <summary>
    /// Kept across builds rather than recreated, so Build must detach it from its previous parent
    /// before adding it to a new editor.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 2 };
    // Text column per host, so the toggle can dim its own row without the over-limit banner
    // being rebuilt with it.
    private readonly Dictionary<string, FrameworkElement> _texts = [];
    /// <summary>
    /// True only while a toggle is writing to the settings; OnSettingsChanged ignores Hosts changes
    /// raised during that window.
    /// </summary>
    private bool _toggling;

    public HostsPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Settings can be null, in which case the page builds as if there were no hosts and never
        // subscribes.
        _settings = App.Current?.Settings;
        if (_settings is not null)
            _settings.PropertyChanged += OnSettingsChanged;
        Build();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Removes the handler added in OnNavigatedTo so the settings object stops calling Build on
        // a page that is no longer shown.
        if (_settings is not null)
            _settings.PropertyChanged -= OnSettingsChanged;
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Hosts changes trigger a full rebuild, and not those caused by this page's own
        // toggle.
        if (e.PropertyName == nameof(AppSettings.Hosts) && !_toggling)
            Build();
    }

    private void Announce(string text)
    {
        // Reuses the page's automation peer or creates one. MostRecent lets a newer notification
        // supersede a pending one, and "Hosts_Saved" is the activity id screen readers group it
        // under.
        var peer = FrameworkElementAutomationPeer.FromElement(this)
                   ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.MostRecent,
            text,
            "Hosts_Saved");
    }

    private void Build()
    {
        Column.Children.Clear();
        (_rows.Parent as Panel)?.Children.Remove(_rows);
        _rows.Children.Clear();
        _texts.Clear();

        // With no settings the list is empty, so count is 0 and the empty prompt is shown.
        var hosts = _settings?.Hosts ?? [];
        var count = hosts.Count;
        var atLimit = count >= MaxHosts;

        Border? badge = null;
        // The badge only appears when there is at least one host; for 5 hosts the text is
        // Hosts_Count formatted with 5 and 99.
        if (count > 0)
        {
            var countText = Strings.Format("Hosts_Count", count, MaxHosts);
            badge = new Border
            {
                Style = UiFactory.LoadStyle("StatusPillStyle"),
                Background = PremiumUi.Brush("AccentFillColorSecondaryBrush"),
                Child = new TextBlock
                {
                    Text = countText,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = PremiumUi.Brush(atLimit ? "SystemFillColorCautionBrush" : "TextFillColorSecondaryBrush"),
                },
            };
            AutomationProperties.SetName(badge, countText);
        }

        Column.Children.Add(HostRuleHelpers.CreateListHeader(RuleList.Hosts, badge));

        var editor = new StackPanel { Spacing = 12 };
        editor.Children.Add(PremiumUi.Text(Strings.Get("Hosts_Editor"), 14, semibold: true));

        // An empty list shows the prompt instead of the action bar, dividers and rows.
        if (count == 0)
        {
            editor.Children.Add(BuildEmptyPrompt());
        }
        else
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

            var addButton = PremiumUi.Pill(Strings.Get("Hosts_Add"), accent: true,
                tooltip: "Hosts_AddDescription");
            // Blocks new hosts once the limit is reached; existing rows can still be edited.
            addButton.IsEnabled = !atLimit;
            addButton.Click += OnAddClick;
            actions.Children.Add(addButton);

            actions.Children.Add(CreateMoreMenu());

            var exportButton = UiFactory.CreateIconTextButton(Strings.Get("Hosts_Export"), "");
            actions.Children.Add(exportButton);
            editor.Children.Add(actions);

            var saved = HostRuleHelpers.CreateIconTextRow("", Strings.Get("Hosts_Saved"));
            saved.Visibility = Visibility.Collapsed;
            editor.Children.Add(saved);

            // Local handler so it can capture this build's saved row. It shows the row and
            // announces only when the export reports success, then hides it again after four
            // seconds.
            async void OnSaveClickedAsync(object _, RoutedEventArgs __)
            {
                if (await HostsDialogHelpers.ExportHostsAsync())
                {
                    saved.Visibility = Visibility.Visible;
                    Announce(Strings.Get("Hosts_Saved"));
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4));
                    saved.Visibility = Visibility.Collapsed;
                }
            }

            exportButton.Click += OnSaveClickedAsync;

            if (atLimit)
                editor.Children.Add(HostRuleHelpers.CreateWarningText(Strings.Format("Hosts_LimitReached", MaxHosts)));

            editor.Children.Add(PremiumUi.Divider());
            // Dividers go between rows only, so n hosts produce n minus 1 dividers.
            for (var i = 0; i < hosts.Count; i++)
            {
                if (i > 0) _rows.Children.Add(PremiumUi.Divider());
                _rows.Children.Add(BuildRow(hosts[i]));
            }
            editor.Children.Add(_rows);
        }
        Column.Children.Add(UiFactory.WrapInBorder(editor));

        Column.Children.Add(HostRuleHelpers.CreateIconTextRow("", Strings.Get("Hosts_Info")));
    }

    /// <summary>
    /// Empty-state panel. Its add button needs no limit check because it is only built when the
    /// count is zero.
    /// </summary>
    private StackPanel BuildEmptyPrompt()
    {
        var panel = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 12, 0, 8),
        };

        var icon = UiFactory.CreateIconBadge("", 44, false);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(icon);

        var message = PremiumUi.Text(Strings.Get("Hosts_Empty"), 13, semibold: true);
        message.TextAlignment = TextAlignment.Center;
        message.MaxWidth = 360;
        panel.Children.Add(message);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };

        var add = PremiumUi.Pill(Strings.Get("Hosts_Add"), accent: true,
            tooltip: "Hosts_AddDescription");
        add.Click += OnEmptyAddClick;
        actions.Children.Add(add);

        actions.Children.Add(CreateMoreMenu());

        panel.Children.Add(actions);
        return panel;
    }

    private Button CreateMoreMenu()
    {
        var more = UiFactory.CreateIconTextButton(Strings.Get("More_Menu"), "");
        more.Flyout = HostsDialogHelpers.CreateContextMenu(this);
        return more;
    }

    /// <summary>
    /// Three columns: the star column holds the clickable text for editing, and the two auto
    /// columns hold the toggle and the delete button.
    /// </summary>
    private Grid BuildRow(HostEntry entry)
    {
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Disabled hosts are drawn at 45% opacity; the toggle handler applies the same values.
        var text = new StackPanel { Spacing = 1, Opacity = entry.Enabled ? 1 : 0.45 };
        var name = PremiumUi.Text(entry.Name, 14);
        name.FontWeight = FontWeights.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.TextReadingOrder = TextReadingOrder.DetectFromContent;
        text.Children.Add(name);
        var ips = PremiumUi.Text(Strings.Get("Hosts_IpsPrefix") + string.Join(Strings.Get("Hosts_IpSeparator"), entry.Ips), 12);
        ips.TextTrimming = TextTrimming.CharacterEllipsis;
        ips.TextReadingOrder = TextReadingOrder.DetectFromContent;
        text.Children.Add(ips);
        _texts[entry.Name] = text;

        var editRow = UiFactory.CreatePlainButton(text, entry.Name);
        ToolTipService.SetToolTip(editRow, Strings.Get("Hosts_Edit"));
        // Edits the entry object captured when this row was built.
        editRow.Click += async (_, _) => await HostDialogs.EditHostAsync(this, entry);
        var menu = new MenuFlyout();
        var edit = new MenuFlyoutItem
        {
            Text = Strings.Get("Hosts_Edit"),
            Icon = new FontIcon { Glyph = "" },
        };
        edit.Click += async (_, _) => await HostDialogs.EditHostAsync(this, entry);
        var delete = new MenuFlyoutItem
        {
            Text = Strings.Get("Hosts_Delete"),
            Icon = new FontIcon { Glyph = "" },
        };
        // The context-menu delete removes the host by name with no confirmation, unlike the
        // confirm button in the third column.
        delete.Click += (_, _) => _settings?.DeleteHost(entry.Name);
        menu.Items.Add(edit);
        menu.Items.Add(delete);
        editRow.ContextFlyout = menu;
        grid.Children.Add(editRow);

        var toggle = new ToggleSwitch
        {
            IsOn = entry.Enabled,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The switch's default On colour is the fixed blue; override the pair to accent.
        toggle.Resources["ToggleSwitchFillOn"] = Application.Current.Resources["AccentFillColorDefaultBrush"];
        toggle.Resources["ToggleSwitchFillOnPointerOver"] = Application.Current.Resources["AccentFillColorDefaultBrush"];
        toggle.Resources["ToggleSwitchFillOff"] = Application.Current.Resources["TextFillColorSecondaryBrush"];
        AutomationProperties.SetName(toggle, entry.Name);
        toggle.Toggled += (_, _) =>
        {
            // Set before the write and reset in finally, so an exception from SetHostEnabled
            // cannot leave later Hosts changes ignored.
            _toggling = true;
            try { _settings?.SetHostEnabled(entry.Name, toggle.IsOn); }
            finally { _toggling = false; }
            // _toggling suppressed the rebuild, and the dim is the toggle's whole point.
            if (_texts.TryGetValue(entry.Name, out var t))
                t.Opacity = toggle.IsOn ? 1 : 0.45;
        };
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);

        // The same by-name delete as the menu item, but routed through a confirm button.
        var deleteButton = UiFactory.CreateConfirmButton(Strings.Get("Hosts_Delete"), () => _settings?.DeleteHost(entry.Name));
        // The accessible name joins the delete label, a status prefix and the host name so screen
        // readers can tell the rows' delete buttons apart.
        AutomationProperties.SetName(deleteButton, Strings.Get("Hosts_Delete") + Strings.Get("Hosts_StatusPrefix") + entry.Name);
        Grid.SetColumn(deleteButton, 2);
        grid.Children.Add(deleteButton);

        return grid;
    }

    private async void OnAddClick(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog for a new host rather than an existing one.
        await HostDialogs.EditHostAsync(this, null);
    }

    private async void OnEmptyAddClick(object sender, RoutedEventArgs e)
    {
        // Same new-host dialog, wired to the empty-state prompt's add button.
        await HostDialogs.EditHostAsync(this, null);
    }
}
