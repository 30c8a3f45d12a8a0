/*
 * Builds and shows a modal dialog that lists the apps marked as blocked in the app's settings,
 * with an unblock action on each row and an add button whose flyout offers apps to block. A local
 * refresh function rebuilds the rows, the empty-state text and the add button's enabled state from
 * settings after every change. The pick menu is refilled each time it opens, from the seen and
 * running lists handed to RouteDialogs.RefreshSeenAppsAsync. A handler on the static
 * AppCatalog.Changed event updates the names and icons of the menu items already shown, and it is
 * detached when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalmeRo.App.Services;
using RalmeRo.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;
using App.Theming;

namespace App.Native;

internal static class BlockedAppsDialog
{
    /// <summary>Lets the user pick the apps to block.</summary>
    public static async Task ShowBlockedAppsDialog(FrameworkElement anchor)
    {
        // Without a XamlRoot the dialog has nowhere to attach, so the method returns without
        // showing anything.
        if (anchor.XamlRoot is null)
            return;
        // The settings come from the running app instance, so nothing is shown if there is none.
        if (RalmeRo.App.App.Current is not { } app)
            return;
        var settings = app.Settings;

        var dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot,
            RequestedTheme = anchor.ActualTheme,
            FlowDirection = AppLanguage.FlowDirection,
            Title = Strings.Get(Resources2.ResourceKeys.hj()),
            CloseButtonText = Strings.Get(Resources2.ResourceKeys.FF()),
            DefaultButton = ContentDialogButton.Close,
        };
        // a comfortable width for the app list instead of the cramped narrow dialog
        dialog.Resources[Resources2.ResourceKeys.EW()] = 480d;

        // the picked apps are listed; the + button is disabled once we've hit the limit
        var list = new StackPanel { Spacing = 2 };
        var empty = PremiumUi.Text(Strings.Get(Resources2.ResourceKeys.Re()), Resources2.ResourceKeys.EA(), true);
        var add = UiFactory.CreateIconTextButton(Strings.Get(Resources2.ResourceKeys.RF()), Resources2.ResourceKeys.eH());
        // Rebuilds everything from scratch on each call. It runs once at start, after each
        // unblock, after each block and on every catalogue change.
        void RefreshBlockedApps()
        {
            list.Children.Clear();
            foreach (var id in settings.BlockedApps)
                list.Children.Add(RouteDialogs.BuildAppRow(id, () =>
                {
                    // count the unblock only if a rule was actually removed
                    if (settings.SetAppBlocked(id, false))
                        Analytics.RequesterRule(Resources2.ResourceKeys.ox(), false);
                    // The refresh runs even when no rule was removed, so the rows always match the
                    // current settings.
                    RefreshBlockedApps();
                }));
            empty.Visibility = settings.BlockedApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Once the settings report the list as full, picking stops until an app is unblocked
            // and this refresh runs again.
            add.IsEnabled = !settings.BlockedAppsFull;
        }
        RefreshBlockedApps();

        var seen = new List<string>();
        var running = new List<string>();
        // This call is not awaited, so the dialog may open while these lists are still being
        // filled. The menu reads them again on every opening.
        RouteDialogs.RefreshSeenAppsAsync(app.Service, seen, running);
        var pickMenu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };
        // Maps each menu item built by the pick menu to its app id, so the catalogue handler can
        // find and update it later.
        var shown = new Dictionary<MenuFlyoutItem, string>();
        // the catalogue can fill in names and icons after the picker was built,
        // so the shown items are updated whenever it changes
        AppCatalog.Changed += PopulateMenuItems;
        dialog.Closed += OnDialogClosed;
        // Unsubscribing here stops the static event from holding on to this dialog's closures
        // after it is gone.
        void OnDialogClosed(ContentDialog _, ContentDialogClosedEventArgs __) => AppCatalog.Changed -= PopulateMenuItems;
        void PopulateMenuItems(object? _, EventArgs __)
        {
            foreach (var (item, id) in shown)
            {
                item.Text = AppCatalog.Name(id);
                if (item.Icon is null && AppCatalog.Icon(id) is { } icon)
                    item.Icon = new ImageIcon { Source = icon };
            }
            RefreshBlockedApps();
        }
        pickMenu.Opening += RebuildPickMenu;
        add.Flyout = pickMenu;
        // the pick menu is rebuilt each time it opens
        void RebuildPickMenu(object? _, object __) => RouteDialogs.PopulateAppMenu(pickMenu, shown, running, seen, settings.BlockedApps, BlockApp);
        void BlockApp(string id)
        {
            // Recording and refreshing happen only when the settings report a change; when
            // SetAppBlocked returns false the dialog stays as it is.
            if (settings.SetAppBlocked(id, true))
            {
                Analytics.RequesterRule(Resources2.ResourceKeys.ox(), true);
                RefreshBlockedApps();
            }
        }

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(PremiumUi.Text(Strings.Get(Resources2.ResourceKeys.hK()), Resources2.ResourceKeys.Ee(), true));
        stack.Children.Add(empty);
        stack.Children.Add(list);
        stack.Children.Add(add);
        dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        await dialog.ShowAsync();
    }
}
