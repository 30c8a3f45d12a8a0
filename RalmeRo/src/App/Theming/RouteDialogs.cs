/*
 * Builds and runs a modal dialog that creates, edits or deletes one routing rule, then tells the
 * caller whether saving was blocked by the routing lock. ShowRouteDialogAsync builds the controls
 * and keeps the rule's apps in a local list, which RenderApps redraws through BuildAppRow.
 * RefreshSeenAppsAsync fills the running and seen lists in the background. PopulateAppMenu
 * rebuilds the add-app menu from those lists each time it opens, and PickAppAsync is the fallback
 * for choosing a file. On save, the domain text is split, each entry is normalized locally or
 * checked by the service, duplicates are dropped, and the result is written with the cleaned apps
 * through SaveRule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using RalmeRo.Contracts;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Domains;
using RalmeRo.App.Services.Routing;
using RalmeRo.App.Views;

namespace App.Theming;

/// <summary>
/// The split-tunnel rule editor. A rule is some domains plus a destination
/// (one selected proxy, or the local network), and optionally Windows apps.
///
/// Apps are picked through a small menu of what is running now or was seen
/// in recent traffic, or from a file.
/// </summary>
internal static class RouteDialogs
{
    /// <summary>
    /// Returns a semibold, soft-coloured label for a localized key; it is used for each section
    /// heading.
    /// </summary>
    static TextBlock Caption(string key)
    {
        var caption = PremiumUi.Text(Strings.Get(key), PremiumUi.TextSoft, false);
        caption.FontWeight = FontWeights.SemiBold;
        return caption;
    }

    /// <summary>
    /// Returns true only when Save was pressed while routing was locked. It returns false when
    /// there is no XamlRoot or app, and after a save, delete or cancel. A null existing means a new
    /// rule, which also leaves the Delete button without text.
    /// </summary>
    public static async Task<bool> ShowRouteDialogAsync(FrameworkElement anchor, RouteRule? existing)
    {
        // Without a XamlRoot the ContentDialog cannot be shown, so the method returns false before
        // building anything.
        if (anchor.XamlRoot is null || global::RalmeRo.App.App.Current is not { } app)
        {
            return false;
        }
        var settings = app.Settings;

        var dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot,
            RequestedTheme = anchor.ActualTheme,
            FlowDirection = AppLanguage.FlowDirection,
            Title = Strings.Get(existing is null ? "domains.new" : "domains.edit"),
            PrimaryButtonText = Strings.Get("common.save"),
            CloseButtonText = Strings.Get("common.cancel"),
            SecondaryButtonText = existing is null ? Some.Empty : Strings.Get("common.delete"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Caps the dialog width through the resource key that the ContentDialog template reads for
        // its maximum width.
        dialog.Resources["ContentDialogMaxWidth"] = 480.0;
        // Give the dialog's buttons the app's surface and text colours.
        foreach (var name in new[] { "PrimaryButton", "SecondaryButton", "CloseButton" })
        {
            dialog.Resources["Background" + name] = PremiumUi.Brush(PremiumUi.Surface);
            dialog.Resources["Foreground" + name] = PremiumUi.Brush("GmOnSurface");
            dialog.Resources["BorderBrush" + name] = PremiumUi.Brush(PremiumUi.Surface);
        }

        string? selected = null;
        var target = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        target.Items.Add(new ComboBoxItem { Content = Strings.Get("settings.outbound_direct"), Tag = Some.Direct });
        foreach (var proxy in settings.Proxies)
        {
            target.Items.Add(new ComboBoxItem { Content = proxy.Name, Tag = proxy.Id });
        }
        // If an existing rule's Outbound matches no current proxy, the combo falls back to the
        // direct item, so a rule pointing at a removed proxy opens as direct. That fallback also
        // lets First below always find a match, because the direct item is always added.
        selected = existing is not null && settings.Proxies.Any(proxy => proxy.Id == existing.Outbound)
            ? existing.Outbound
            : Some.Direct;
        target.SelectedItem = target.Items.OfType<ComboBoxItem>().First(item => (string?)item.Tag == selected);
        AutomationProperties.SetName(target, Strings.Get("domains.target"));
        var directHelp = PremiumUi.Text(Strings.Get("domains.direct_help"), PremiumUi.TextSoft, true);
        // Shows the direct-route help only while the direct item is selected. It is called once
        // right away so the initial state is correct before any SelectionChanged fires.
        void SyncDirectHelp()
        {
            directHelp.Visibility = (target.SelectedItem as ComboBoxItem)?.Tag as string == Some.Direct
                ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        target.SelectionChanged += (_, _) => SyncDirectHelp();
        SyncDirectHelp();

        var domains = new TextBox
        {
            Style = UiFactory.LoadStyle("TextControlBox"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 140,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            Text = existing is null ? Some.Empty : string.Join(Some.Lf, existing.Domains),
            PlaceholderText = Strings.Get("domains.hint"),
        };
        AutomationProperties.SetName(domains, Strings.Get("domains.field"));
        var error = UiFactory.CreateSubtleText(Some.Empty);
        error.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        // APPS --------------------------------------------------------------
        var apps = new List<string>(existing?.Apps ?? []);
        var appList = new StackPanel { Spacing = 2 };

        // Rebuilds every row from apps. Each row's remove callback deletes its id and redraws, so
        // the panel always mirrors the list.
        void RenderApps()
        {
            appList.Children.Clear();
            foreach (var id in apps)
            {
                appList.Children.Add(BuildAppRow(id, () =>
                {
                    apps.Remove(id);
                    RenderApps();
                }));
            }
        }
        RenderApps();

        // Adds only when no case-insensitive match exists, so adding the same path again with
        // different casing does nothing. A successful add also hides any earlier error, such as
        // the empty-rule message.
        void AddApp(string id)
        {
            if (!apps.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                apps.Add(id);
                RenderApps();
                error.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }

        // Filled in the background; the menu shows whatever has arrived when it opens.
        var seen = new List<string>();
        var running = new List<string>();
        // Not awaited: the dialog opens at once, and the lists fill as each scan completes.
        _ = RefreshSeenAppsAsync(app.Service, seen, running);

        var pickMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        // Maps each app item currently in the menu to its id so catalog updates can relabel it.
        // PopulateAppMenu clears it on every rebuild, so only live items are tracked.
        var shown = new Dictionary<MenuFlyoutItem, string>();

        // When the catalog changes, this refreshes the names of the visible menu items and fills
        // in any missing icons. It then redraws the app rows, which also read their names and
        // icons from the catalog.
        EventHandler catalogChanged = (_, _) =>
        {
            foreach (var (item, id) in shown)
            {
                item.Text = AppCatalog.Name(id);
                if (item.Icon is null && AppCatalog.Icon(id) is { } icon)
                {
                    item.Icon = new ImageIcon { Source = icon };
                }
            }
            RenderApps();
        };
        AppCatalog.Changed += catalogChanged;
        // Unsubscribes when the dialog closes so the static event stops holding this dialog's
        // closures.
        dialog.Closed += (_, _) => AppCatalog.Changed -= catalogChanged;
        // The menu is rebuilt on every opening, so apps already chosen drop out and newly arrived
        // scan results appear.
        pickMenu.Opening += (_, _) => PopulateAppMenu(pickMenu, shown, running, seen, apps, AddApp);

        var add = UiFactory.CreateIconTextButton(Strings.Get("domains.apps_add"), Glyphs.ChevronUp);
        add.Flyout = pickMenu;

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(Caption("domains.target"));
        content.Children.Add(target);
        content.Children.Add(directHelp);
        content.Children.Add(Caption("domains.field"));
        content.Children.Add(domains);
        content.Children.Add(PremiumUi.Text(Strings.Get("domains.hint"), PremiumUi.TextSoft, true));
        content.Children.Add(PremiumUi.Text(Strings.Get("domains.wildcards"), PremiumUi.TextSoft, true));
        var appsCaption = Caption("domains.apps");
        appsCaption.Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0);
        content.Children.Add(appsCaption);
        content.Children.Add(PremiumUi.Text(Strings.Get("domains.apps_hint"), PremiumUi.TextSoft, true));
        content.Children.Add(appList);
        content.Children.Add(add);
        content.Children.Add(error);
        dialog.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Set when Save is pressed while routing is locked. That click returns without cancelling,
        // so the dialog closes with nothing saved and the method returns true.
        var paywall = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            if (app.Routing.Locked)
            {
                paywall = true;
                return;
            }
            // The deferral keeps the dialog open while service checks are awaited. The finally
            // completes it on every path, including cancels and exceptions.
            var deferral = args.GetDeferral();
            try
            {
                // FIELD -----------------------------------------------------
                var list = new List<string>();
                foreach (var entry in DomainEntries.SplitEntries(domains.Text))
                {
                    string? normalized;
                    string reason;
                    // Entries that IsPattern rejects are normalized locally, and the rest are sent
                    // to the service to be checked. On either path, a null normalized value marks
                    // the entry as invalid.
                    if (!DomainEntries.IsPattern(entry))
                    {
                        normalized = AppSettings.NormalizeDomain(entry);
                        reason = Strings.Get("domains.wildcard_ok");
                    }
                    else
                    {
                        var check = await app.Service.CheckDomainEntryAsync(entry);
                        normalized = check.Entry;
                        reason = check.Error is { } problem ? Strings.Format("domains.error", problem)
                            : Strings.Get("domains.example");
                    }
                    // Stops at the first bad entry, shows it with its reason, and cancels the
                    // close so the user can correct it; later entries are not checked.
                    if (normalized is null)
                    {
                        error.Text = entry + Some.Sep + reason;
                        error.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                    // Duplicates are compared after normalization with ordinal comparison, so two
                    // lines that normalize to the same string are kept once.
                    if (!list.Contains(normalized, StringComparer.Ordinal))
                    {
                        list.Add(normalized);
                    }
                }

                var cleaned = RouteConfig.CleanApps(apps);
                // A rule needs at least one domain or one app; otherwise the dialog stays open and
                // shows the empty error.
                if (list.Count == 0 && cleaned.Count == 0)
                {
                    error.Text = Strings.Get("domains.empty");
                    error.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                settings.SaveRule(new RouteRule
                {
                    Id = existing?.Id ?? RouteConfig.NewRuleId(),
                    Domains = list,
                    Apps = cleaned,
                    Outbound = (target.SelectedItem as ComboBoxItem)?.Tag as string ?? Some.Direct,
                });
                // Logged as an app rule whenever any app remains after cleaning, even if domains
                // are set too.
                Analytics.Log("route_saved", ("kind", cleaned.Count > 0 ? "app" : "domain"));
            }
            finally
            {
                deferral.Complete();
            }
        };
        // Deletes only when editing an existing rule; the dialog then closes without saving.
        dialog.SecondaryButtonClick += (_, _) =>
        {
            if (existing is not null)
            {
                settings.DeleteRule(existing.Id);
            }
        };

        // Marks the analytics screen as the editor while the dialog is up, then restores the
        // previous screen afterwards, even if showing throws.
        var previousScreen = Analytics.CurrentScreen;
        Analytics.Screen("domains.edit", false);
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            if (previousScreen is not null)
            {
                Analytics.Screen(previousScreen, false);
            }
        }
        return paywall;
    }

    /// <summary>Apps with a visible window now, then those seen in recent flows.</summary>
    internal static async Task RefreshSeenAppsAsync(ServiceClient service, List<string> seen, List<string> running)
    {
        // Any failure of the window scan is ignored, which leaves running empty.
        try
        {
            running.AddRange(await Task.Run(() => ProcessWindowScanner.GetVisibleAppPaths()));
        }
        catch (Exception) { }

        try
        {
            if (await service.GetFlowsAsync(0, 1000) is FlowsMessage { Page: { } page })
            {
                // Walks the page from its last flow to its first and keeps each app once, at its
                // first position in that order. Empty values, the direct marker and this process
                // itself are skipped, and matching ignores case.
                foreach (var flow in Enumerable.Reverse(page.Flows))
                {
                    var app = flow.App;
                    if (app is { Length: > 0 } && app != Connections.Direct
                        && !ProcessWindowScanner.IsCurrentProcess(app)
                        && !seen.Contains(app, StringComparer.OrdinalIgnoreCase))
                    {
                        seen.Add(app);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException) { }

        // Looks up every collected id once and discards the result, so only the lookup's effect
        // inside AppCatalog matters.
        foreach (var id in running.Concat(seen))
        {
            AppCatalog.Name(id);
        }
    }

    /// <summary>
    /// Clears the menu and refills it, recording each app item in shown. Running apps come first,
    /// then recently seen apps that are not running, and ids already chosen are left out of both. A
    /// disabled placeholder appears when both sections are empty, and the file-pick item is always
    /// last.
    /// </summary>
    internal static void PopulateAppMenu(MenuFlyout menu, Dictionary<MenuFlyoutItem, string> shown,
        List<string> running, List<string> seen, IEnumerable<string> chosen, Action<string> add)
    {
        menu.Items.Clear();
        shown.Clear();

        void Section(string key, IEnumerable<string> ids)
        {
            // Sorted by display name in the current culture, ignoring case, rather than by path.
            var list = ids
                .Where(id => !chosen.Contains(id, StringComparer.OrdinalIgnoreCase))
                .OrderBy(AppCatalog.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (list.Count == 0)
            {
                return;
            }
            // A separator goes only between sections, never above the first one.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
            }
            menu.Items.Add(new MenuFlyoutItem { Text = Strings.Get(key), IsEnabled = false });
            foreach (var id in list)
            {
                var item = new MenuFlyoutItem { Text = AppCatalog.Name(id) };
                ToolTipService.SetToolTip(item, id);
                var icon = AppCatalog.Icon(id);
                if (icon is not null)
                {
                    item.Icon = new ImageIcon { Source = icon };
                }
                item.Click += (_, _) => add(id);
                menu.Items.Add(item);
                // Recorded so the catalog-change handler in the dialog can later update this
                // item's text and icon.
                shown[item] = id;
            }
        }

        Section("domains.apps_running", running);
        Section("domains.apps_recent",
            seen.Where(id => !running.Contains(id, StringComparer.OrdinalIgnoreCase)));
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new MenuFlyoutItem
            {
                Text = Strings.Get("domains.apps_none"),
                IsEnabled = false,
            });
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        var pick = new MenuFlyoutItem
        {
            Text = Strings.Get("domains.apps_pick"),
            Icon = new FontIcon { Glyph = Glyphs.FolderOpen },
        };
        // A cancelled or failed pick yields null and adds nothing.
        pick.Click += async (_, _) =>
        {
            if (await PickAppAsync() is { } picked)
            {
                add(picked);
            }
        };
        menu.Items.Add(pick);
    }

    /// <summary>One row per application: icon, name, path and a remove button.</summary>
    internal static Grid BuildAppRow(string id, Action remove)
    {
        // Three columns: the icon at fixed size, the name and path stretching to fill, and the
        // remove button at its natural width.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Falls back to a generic application glyph in the accent colour when the catalog has no
        // icon for the id.
        FrameworkElement icon = AppCatalog.Icon(id) is { } image
            ? new Image { Source = image, Width = 20, Height = 20 }
            : new FontIcon { Glyph = Glyphs.Application, FontSize = 18, Foreground = PremiumUi.Brush(PremiumUi.Accent) };
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var text = new StackPanel { Spacing = 0 };
        var name = PremiumUi.Text(AppCatalog.Name(id), PremiumUi.TextMain, false);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(name);
        // The full path is trimmed with an ellipsis and shown whole in a tooltip.
        var path = PremiumUi.Text(id, PremiumUi.TextSoft, false);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(path, id);
        text.Children.Add(path);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var removeButton = UiFactory.CreateIconButton(Glyphs.Cancel,
            Strings.Format("domains.apps_remove", AppCatalog.Name(id)), 12, PremiumUi.Accent);
        removeButton.Click += (_, _) => remove();
        Grid.SetColumn(removeButton, 2);
        grid.Children.Add(removeButton);

        return grid;
    }

    /// <summary>
    /// Returns the full path of one chosen executable. It returns null when the user cancels, the
    /// path is empty, or the picker or path resolution throws one of the caught exceptions.
    /// </summary>
    static async Task<string?> PickAppAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
        };
        picker.FileTypeFilter.Add(Some.Exe);
        // In a desktop app the picker must be tied to a window handle before it is shown; the
        // app's handle is used, or 0 when there is no current app.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, global::RalmeRo.App.App.Current?.WindowHandle ?? 0);
        try
        {
            return (await picker.PickSingleFileAsync())?.Path is { Length: > 0 } path ? Path.GetFullPath(path) : null;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
