using System.ComponentModel;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using RalmeRo.App.Services;
using RalmeRo.App.ViewModels;

namespace App.Theming;

/// <summary>
/// The notification-area icon. A click on it or on its balloon shows the window; its menu shows the
/// window, turns protection on or off, picks the route, sets protection at startup and opening at
/// login, rates the app where the build names a store, upgrades while routes are locked, and quits.
/// The icon library runs the icon and its menu on a thread of its own, so every action is handed to
/// the UI thread.
/// </summary>
internal sealed class TrayController : IDisposable
{
    private readonly HomeViewModel _home;
    private readonly StartupViewModel _startup;
    private readonly RouteSelection _routing;
    private readonly Action _show, _upgrade, _quit;
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly System.Drawing.Icon _image = new(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
    private readonly TrayIconWithContextMenu _icon = new("RalmeRo");

    public TrayController(HomeViewModel home, StartupViewModel startup, RouteSelection routing, Action show, Action upgrade, Action quit)
    {
        (_home, _startup, _routing, _show, _upgrade, _quit) = (home, startup, routing, show, upgrade, quit);
        _icon.Icon = _image.Handle;
        _icon.MessageWindow.MouseEventReceived += OnMouse;
        _home.PropertyChanged += OnChanged;
        _startup.PropertyChanged += OnChanged;
        _routing.Changed += OnRoutingChanged;
        Refresh();
        _icon.Create();
    }

    /// <summary>The Rate item follows the store named by the latest manifest.</summary>
    public void UpdateRateVisibility() => Refresh();

    public void ShowTrayNotification(string text)
    {
        // The icon comes up on its own thread; until it is there no balloon can be shown.
        if (_icon.IsCreated) _icon.ShowNotification(Strings.Get("AppName"), text);
    }

    public void Dispose()
    {
        _icon.MessageWindow.MouseEventReceived -= OnMouse;
        _home.PropertyChanged -= OnChanged;
        _startup.PropertyChanged -= OnChanged;
        _routing.Changed -= OnRoutingChanged;
        _icon.Dispose();
        _image.Dispose();
    }

    private void OnMouse(object? sender, MessageWindow.MouseEventReceivedEventArgs e)
    {
        if (e.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.BalloonToolTipClicked) OnUi(_show);
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private void OnRoutingChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// Builds the menu afresh from the current state and swaps it in whole, so the icon's thread
    /// never reads a menu being changed.
    /// </summary>
    private void Refresh()
    {
        var routes = new PopupSubMenu(Strings.Get("Home_Route_Title"));
        routes.Items.Add(Item(Strings.Get("Home_Route_OffName"), () => _routing.Select(null), check: _routing.InEffect is null));
        foreach (var profile in _routing.Settings.Proxies)
            routes.Items.Add(Item(profile.Name, () => _routing.Select(profile.Id), check: _routing.InEffect?.Id == profile.Id));
        _icon.ContextMenu = new PopupMenu
        {
            Items =
            {
                Item(Strings.Get("tray.open"), _show),
                Item(_home.PowerActionText, () => _home.PowerCommand.Execute(null)),
                routes,
                new PopupMenuSeparator(),
                Item(Strings.Get("Settings.ProtectionAtStartup"), () => _startup.ProtectionAtStartup = !_startup.ProtectionAtStartup,
                    check: _startup.ProtectionAtStartup, enabled: _startup.ProtectionAtStartupKnown),
                Item(Strings.Get("Settings.OpenAtLogin"), () => _startup.OpenAtLogin = !_startup.OpenAtLogin, check: _startup.OpenAtLogin),
                new PopupMenuSeparator(),
                Item(Strings.Get("Review_Rate"), () => _ = AppPrompts.OpenStoreReviewAsync("tray"), visible: AppPrompts.CanRate),
                Item(Strings.Get("Upgrade"), _upgrade, visible: _routing.Locked),
                Item(Strings.Get("tray.quit"), _quit),
            },
        };
        try { _icon.UpdateToolTip(Strings.Get("AppName") + " · " + _home.StateText); }
        catch (InvalidOperationException) { }
    }

    private PopupMenuItem Item(string text, Action action, bool check = false, bool enabled = true, bool visible = true) =>
        new(text, (_, _) => OnUi(action)) { Checked = check, Enabled = enabled, Visible = visible };

    private void OnUi(Action action) => _ui.TryEnqueue(() => action());
}
