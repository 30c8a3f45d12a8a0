using System.Runtime.InteropServices;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Routing;
using Microsoft.UI.Xaml;

namespace App.Theming;

internal static class RouteDialogGuard
{
    static bool s_open;

    // Only one popup / flyout at a time - stacking them produces overlapping,
    // illegible UI. In-flight one wins, the duplicate request is dropped.
    public static async Task GuardedShow(Func<Task> show)
    {
        if (s_open) return;
        // Set before the first await and cleared in finally, so a show that throws never leaves
        // the guard stuck open.
        s_open = true;
        try
        { try { await show(); } catch (Exception ex) when (ex is InvalidOperationException or COMException) { } }
        finally { s_open = false; }
    }

    // A locked route selection leads to the paywall instead of the editor.
    public static async Task ShowNewProxyEditorAsync(FrameworkElement anchor)
    {
        RouteSelection selection = RalmeRo.App.App.Current?.Routing;
        // With no app or routing selection, nothing opens at all.
        if (selection is null) return;
        if (selection.Locked)
        {
            await UiFactory.ShowPaywall(anchor);
            return;
        }
        await GuardedShow(() => ProxyEditorDialog.ShowProxyEditorAsync(anchor, null, null));
    }

    /// <summary>
    /// An existing profile goes in the second argument and the third stays null.
    /// </summary>
    public static Task ShowForProfile(FrameworkElement anchor, ProxyProfile profile) => GuardedShow(() => ProxyEditorDialog.ShowProxyEditorAsync(anchor, profile, null));

    /// <summary>
    /// Profile and secrets travel together as a pair in the third argument, with the second left
    /// null.
    /// </summary>
    public static Task ShowForProfileWithSecrets(FrameworkElement anchor, ProxyProfile profile, ProxySecrets secrets) => GuardedShow(() => ProxyEditorDialog.ShowProxyEditorAsync(anchor, null, (profile, secrets)));

    // A selection that is refused leads to the paywall.
    public static async Task SelectRouteAsync(FrameworkElement anchor, string id)
    {
        RouteSelection selection = RalmeRo.App.App.Current?.Routing;
        // Select returning false means the choice was refused; without a selection nothing happens
        // and no paywall shows.
        if (selection is not null && !selection.Select(id)) await UiFactory.ShowPaywall(anchor);
    }
}
