using RalmeRo.App.Services;
using Microsoft.UI.Dispatching;
using RalmeRo.Contracts;
using System.Runtime.InteropServices;
using RalmeRo.App.Services.Plugins;
using ResourceKeys = Resources2.ResourceKeys;

namespace App.Theming;

/// <summary>
/// Turns core events into toasts and toast activations into app navigation: an
/// unreachable-host toast opens Inspect on that host, its second button opens the route page.
/// </summary>
internal sealed class CoreEventNotifier
{
    /// <summary>
    /// Kept alongside the resource keys; the event type is matched against ResourceKeys values
    /// below, not against these constants.
    /// </summary>
    private const string TypeUnreachable = "unreachable";
    private const string TypeBlocked = "blocked";
    // Unreachable alerts have their own switch, independent of the blocked-connection
    // toasts, so changing one does not enable or disable the other.
    private readonly AppSettings _settings;
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Set only by RegisterActivationHandler; until then, or if registration fails, no toast is
    /// shown at all.
    /// </summary>
    private bool _registered;

    /// <summary>Rate-limits "blocked" toasts per host.</summary>
    private readonly BlockedToastLimiter _blockedToasts = new();

    /// <summary>
    /// The service subscription is never removed, so this notifier lives as long as the service
    /// client.
    /// </summary>
    public CoreEventNotifier(ServiceClient service, AppSettings settings, DispatcherQueue ui)
    {
        _settings = settings;
        _ui = ui;
        service.CoreEventReceived += OnCoreEventReceived;
    }

    /// <summary>
    /// Registers the toast activator and starts listening for toast activations.
    /// </summary>
    public void RegisterActivationHandler()
    {
        // Subscribed before registering so an activation raised during registration is not lost.
        ToastActivation.Activated += OnToastActivated;
        _registered = ToastActivation.RegisterActivator(
            Strings.Get(ResourceKeys.ac()),
            Path.Combine(AppContext.BaseDirectory, ResourceKeys.aD(), ResourceKeys.ad()));
    }

    /// <summary>Moves a core event from the service onto the UI thread.</summary>
    private void OnCoreEventReceived(object? _, CoreEvent ev) =>
        _ui.TryEnqueue(() => OnCoreEvent(ev));

    /// <summary>Shows a toast when the service reports something worth telling the user about.</summary>
    private void OnCoreEvent(CoreEvent ev)
    {
        // Blocked events are routed first because they have their own switch and rate limit; the
        // unreachable alert setting does not apply to them.
        if (ev.Type == ResourceKeys.hs()) { OnBlocked(ev); return; }
        if (ev.Type != ResourceKeys.Id() || ev.Host is not { Length: > 0 } host
                || !_settings.AlertsUnreachable || !_registered) return;

        try
        {
            // The body click and the first button carry the same arguments, so both open Inspect
            // on the host; the second button omits the host and selects the route view.
            var args = ToastActivation.BuildQueryString(
                [(ResourceKeys.ie(), ResourceKeys.Id()), (ResourceKeys.iF(), ResourceKeys.@if()), (ResourceKeys.iG(), host)]);
            // The tag is cut to 64 characters, so a long host still yields a valid tag, and a
            // repeat alert for the same host replaces the earlier toast instead of stacking.
            ToastActivation.ShowToast(
                Strings.Format(ResourceKeys.ig(), host),
                Strings.Get(ResourceKeys.iH()),
                args,
                [
                    (Strings.Get(ResourceKeys.ih()), args),
                    (Strings.Get(ResourceKeys.iI()), ToastActivation.BuildQueryString(
                        [(ResourceKeys.ie(), ResourceKeys.Id()), (ResourceKeys.iF(), ResourceKeys.aK())])),
                ],
                host.Length <= 64 ? host : host[..64],
                ResourceKeys.Id());
            Analytics.Log(ResourceKeys.ii(), (ResourceKeys.ie(), ResourceKeys.Id()));
        }
        // A toast is a convenience; never let a notification failure disturb the live-event stream.
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        { }
    }

    /// <summary>
    /// Posts a blocked-connection toast when the event asks for one (<c>ev.Notify</c>).
    /// Rate-limited per host and de-duplicated by the per-host tag, so a chatty app never
    /// floods the action center. The title carries the host and the responding plugin only.
    /// </summary>
    private void OnBlocked(CoreEvent ev)
    {
        // The limiter is consulted last, so a slot is spent only for events that would really show
        // a toast.
        if (ev.Host is not { Length: > 0 } host || !_registered
                || ev.Notify != true
                || !_blockedToasts.TryAcquire(host, DateTimeOffset.UtcNow)) return;

        var key = PluginCatalog.NameKey(ev.Plugin);
        // Falls back to the raw plugin name when the catalog has no display key, and to the empty
        // fallback when the event names none.
        var plugin = key is null ? ev.Plugin ?? ResourceKeys.Ew() : Strings.Get(key);
        try
        {
            ToastActivation.ShowToast(
                Strings.Get(ResourceKeys.iJ()),
                Strings.Format(ResourceKeys.ij(), host, plugin),
                // Activating it only brings up the main window.
                ToastActivation.BuildQueryString([(ResourceKeys.ie(), ResourceKeys.hs())]),
                [],
                host.Length <= 64 ? host : host[..64],
                ResourceKeys.hs());
        }
        catch (Exception ex) when (ex is COMException or ArgumentException
            or InvalidOperationException or FormatException)
        { }
    }

    /// <summary>Moves a toast activation onto the UI thread.</summary>
    private void OnToastActivated(string args) =>
        _ui.TryEnqueue(() => HandleActivation(args));

    /// <summary>
    /// Handles a toast activation: surfaces the app, then for an unreachable-host toast
    /// opens the route page or Inspect on the host.
    /// </summary>
    private static void HandleActivation(string args)
    {
        // Activations can arrive while the app is shutting down; with no current app there is
        // nothing to surface.
        if (RalmeRo.App.App.Current is not { } app) return;

        var query = ToastActivation.ParseQuery(args);
        query.TryGetValue(ResourceKeys.ie(), out var action);
        query.TryGetValue(ResourceKeys.iF(), out var view);
        query.TryGetValue(ResourceKeys.iG(), out var host);

        // Every activation brings the window forward, even for blocked toasts or unknown
        // arguments; only unreachable toasts navigate further.
        app.ShowMainWindow();
        if (action != ResourceKeys.Id()) return;

        // The logged view is normalised to one of two values, so malformed activation arguments
        // never reach analytics verbatim.
        Analytics.Log(ResourceKeys.iK(), (ResourceKeys.ie(), ResourceKeys.Id()),
            (ResourceKeys.iF(), view == ResourceKeys.aK() ? ResourceKeys.aK() : ResourceKeys.@if()));
        if (view == ResourceKeys.aK())
        {
            app.ShowRoutePage();
            return;
        }
        if (host is { Length: > 0 })
            app.ShowInspect(host);
    }
}
