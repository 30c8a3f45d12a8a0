/*
 * Builds the rules page: one clickable row each for the allow, hosts and block lists, plus a
 * per-app bypass row, all on the same accent-tinted button shape with a live item count. The
 * counts live in TextBlocks that the rows hand back through an out parameter, and
 * RefreshRuleCounts rewrites them from the settings view model. The page listens to list and
 * settings changes only while it is loaded. When the view model reports that an apply reached the
 * running engine, a short "Applied" toast is shown and announced to assistive technology.
 */
using System.Collections.Specialized;
using App.Native;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Resources2;
using Windows.UI;

namespace RalmeRo.App.Views
{
    public sealed partial class RulesPage : Page
    {
        /// <summary>How long the "Applied" toast stays visible.</summary>
        private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(1.6);

        /// <summary>
        /// Count label for each list row, filled by BuildRuleRows and read by RefreshRuleCounts.
        /// </summary>
        private readonly Dictionary<RuleList, TextBlock> _ruleCounts = new();
        /// <summary>
        /// Stays null until CreateBlockedAppsRow runs; RefreshRuleCounts skips it while null.
        /// </summary>
        private TextBlock? _blockedAppsCount;
        /// <summary>
        /// Bumped on every apply so that an older toast timer can tell it has been superseded.
        /// </summary>
        private int _toastGeneration;

        public RulesPage()
        {
            // Throws if there is no current App or it has no SettingsPageModel, because the rows
            // below read the view model's settings.
            ViewModel = App.Current?.SettingsPageModel ?? throw new InvalidOperationException(ResourceKeys.Eq());
            InitializeComponent();

            var settings = ViewModel.Settings;
            DesyncEditor.Help = ResourceKeys.Ew();
            DesyncEditor.Items = settings.DesyncList;

            ModeTitleRow.Children.Add(UiFactory.CreateFlyoutButton(
                Strings.Get(ResourceKeys.hG()), Strings.Get(ResourceKeys.hg())));

            // This runs before BuildRuleRows, so _blockedAppsCount is already set when
            // BuildRuleRows calls RefreshRuleCounts.
            AppsRows.Children.Add(CreateBlockedAppsRow());

            BuildRuleRows();
            // Handlers are added on load and removed on unload, so reloading the page does not
            // stack duplicate subscriptions.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            void OnLoaded(object sender, RoutedEventArgs e)
            {
                ViewModel.AppliedToRunningEngine += OnAppliedToRunningEngine;
                // Keep the badges in step with the lists whatever changes them.
                settings.BlockList.CollectionChanged += OnAnyRuleListChanged;
                settings.AllowList.CollectionChanged += OnAnyRuleListChanged;
                settings.PropertyChanged += OnAnyRuleListChanged;
                // Catches any changes made while the page was unloaded and not listening.
                RefreshRuleCounts();
            }

            void OnUnloaded(object sender, RoutedEventArgs e)
            {
                ViewModel.AppliedToRunningEngine -= OnAppliedToRunningEngine;
                settings.BlockList.CollectionChanged -= OnAnyRuleListChanged;
                settings.AllowList.CollectionChanged -= OnAnyRuleListChanged;
                settings.PropertyChanged -= OnAnyRuleListChanged;
            }
        }

        public SettingsViewModel ViewModel { get; }

        private static bool IsDark =>
            Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark;

        /// <summary>
        /// Overloaded by event type so the same name serves both CollectionChanged and
        /// PropertyChanged.
        /// </summary>
        private void OnAnyRuleListChanged(object sender, NotifyCollectionChangedEventArgs e) => RefreshRuleCounts();

        private void OnAnyRuleListChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the two property names given by these resource keys trigger a refresh; other
            // settings changes are ignored.
            if (e.PropertyName == ResourceKeys.ed() || e.PropertyName == ResourceKeys.hH())
            {
                RefreshRuleCounts();
            }
        }

        private void BuildRuleRows()
        {
            (RuleList List, string SubtitleKey, string HelpKey)[] rows =
            {
                (RuleList.Allow, ResourceKeys.hh(), ResourceKeys.En()),
                (RuleList.Hosts, ResourceKeys.hI(), ResourceKeys.eG()),
                (RuleList.Block, ResourceKeys.hi(), ResourceKeys.Eo()),
            };
            // The array order (Allow, Hosts, Block) is the order in which the rows appear.
            foreach (var (list, subtitleKey, helpKey) in rows)
            {
                var row = CreateRuleSectionRow(HostRuleHelpers.ListColor(list), HostRuleHelpers.CreateListDot(list, 10),
                    HostRuleHelpers.ListName(list), Strings.Get(subtitleKey), Strings.Get(helpKey), out var count);
                // Each iteration has its own list variable, so each row opens the editor for its
                // own list.
                row.Click += (_, _) => App.Current?.ShowRulesEditor(list);
                // Keyed by list, so if a list appeared twice, only its last row's label would be
                // refreshed.
                _ruleCounts[list] = count;
                RuleRows.Children.Add(row);
            }

            RefreshRuleCounts();
        }

        /// <summary>Per-app bypass row; it opens the blocked-apps dialog.</summary>
        private Button CreateBlockedAppsRow()
        {
            var accent = HostRuleHelpers.BlockColor;
            var glyph = new FontIcon
            {
                Glyph = ResourceKeys.hJ(), FontSize = 14,
                Foreground = new SolidColorBrush(accent),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The null help argument means this row gets no tooltip or help text.
            var row = CreateRuleSectionRow(accent, glyph,
                Strings.Get(ResourceKeys.hj()), Strings.Get(ResourceKeys.hK()), null, out var count);
            _blockedAppsCount = count;
            row.Click += ShowBlockedAppsModal;
            return row;
        }

        private async void ShowBlockedAppsModal(object sender, RoutedEventArgs e)
        {
            await BlockedAppsDialog.ShowBlockedAppsDialog(this);
        }

        /// <summary>One trigger shape for every rule-set row: icon, title and
        /// subtitle, item count and chevron on a wash of the accent. The row
        /// is a Button, so it is keyboard focusable.</summary>
        private static Button CreateRuleSectionRow(
            Color accent, FrameworkElement glyph,
            string title, string subtitle, string? help, out TextBlock count)
        {
            // The wash is stronger in dark theme so it stays visible; the value is read once when
            // the row is built.
            var tileWashOpacity = IsDark ? 0.14 : 0.08;
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // No column is set, so the glyph takes the default column 0, the Auto-width icon slot.
            grid.Children.Add(glyph); // Grid.Column 0

            var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            var titleText = PremiumUi.Text(title, ResourceKeys.dY(), true);
            titleText.FontWeight = FontWeights.SemiBold;
            texts.Children.Add(titleText);
            texts.Children.Add(PremiumUi.Text(subtitle, ResourceKeys.Ee(), true));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            // Initial text only; RefreshRuleCounts replaces it with the real number.
            count = PremiumUi.Text(ResourceKeys.Ew(), ResourceKeys.EA(), false);
            count.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(count, 2);
            grid.Children.Add(count);

            var chevron = new FontIcon
            {
                Glyph = ResourceKeys.HG(), FontSize = 12,
                Foreground = PremiumUi.Brush(ResourceKeys.ea()),
                VerticalAlignment = VerticalAlignment.Center,
                MirroredWhenRightToLeft = true,
            };
            Grid.SetColumn(chevron, 3);
            grid.Children.Add(chevron);

            var body = new Border
            {
                Child = grid,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 8, 10, 8),
                MinHeight = 48,
                Background = new SolidColorBrush(accent) { Opacity = tileWashOpacity },
            };

            var button = UiFactory.CreatePlainButton(body, title);
            // Zero padding lets the Border fill the button, and the button's corner radius matches
            // the Border's 14.
            button.Padding = new Thickness(0);
            button.CornerRadius = new CornerRadius(14);
            // Help is optional, so a row given none gets neither a tooltip nor automation help
            // text.
            if (help is not null)
            {
                ToolTipService.SetToolTip(button, help);
                AutomationProperties.SetHelpText(button, help);
            }
            return button;
        }

        private void RefreshRuleCounts()
        {
            var settings = ViewModel.Settings;
            foreach (var (list, count) in _ruleCounts)
            {
                // The default branch covers Block and any other RuleList value.
                var n = list switch
                {
                    RuleList.Allow => settings.AllowList.Count,
                    RuleList.Hosts => settings.Hosts.Count,
                    _ => settings.BlockList.Count
                };
                SetRuleCount(count, n);
            }

            // The blocked-apps row counts settings.BlockedApps rather than a rule list, so it is
            // handled apart from the dictionary.
            if (_blockedAppsCount is { } appsCount)
            {
                SetRuleCount(appsCount, settings.BlockedApps.Count);
            }
        }

        private static void SetRuleCount(TextBlock count, int value)
        {
            // Uses the current culture so digits follow the user's locale.
            count.Text = value.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // The count is the row's item status; the row is the Border's parent.
            if (count.Parent is FrameworkElement { Parent: Border { Parent: Button row } })
            {
                // Only when the label sits in the grid, Border and Button nesting built by
                // CreateRuleSectionRow; otherwise only the text changes.
                AutomationProperties.SetItemStatus(row, count.Text);
            }
        }

        /// <summary>Shows the "Applied" toast and announces it. Each apply
        /// restarts it, so chained changes keep it visible until they stop.
        /// It waits 300ms after fading out before it collapses.</summary>
        private async void OnAppliedToRunningEngine(object? sender, EventArgs e)
        {
            // The continuations resume on the UI thread, so this counter is read and written from
            // one thread only.
            var generation = ++_toastGeneration;
            AppliedToast.Visibility = Visibility.Visible;
            AppliedToast.Opacity = 1;
            var message = Strings.Get(ResourceKeys.hq());
            // Reuses the page's automation peer if one exists and creates one otherwise; a null
            // peer skips the announcement.
            var peer = FrameworkElementAutomationPeer.FromElement(this)
                       ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.MostRecent,
                message, ResourceKeys.hq());
            // Example: applies at 0s and 1s give generations 1 and 2; the first wakes at 1.6s,
            // sees 2 and returns, and the second fades at 2.6s.
            await Task.Delay(ToastDuration);
            if (generation != _toastGeneration)
            {
                return;
            }

            // Setting opacity to 0 starts the fade, and the element stays laid out until it is
            // collapsed below.
            AppliedToast.Opacity = 0;
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            // Checked again because an apply during the 300ms fade has already set the toast back
            // to visible at full opacity.
            if (generation == _toastGeneration)
            {
                AppliedToast.Visibility = Visibility.Collapsed;
            }
        }
    }
}
