/*
 * A page that shows and controls the plugin identified by PluginIds.Scam through a switch, an
 * update button, a status line, source and licence links, and a retry row. It loads state from the
 * service client when the page loads and after a reconnect, and status events pushed by the client
 * replace that state on the UI thread. SetAsync and UpdateAsync set _busy, render, await the
 * client, store the returned state and decide whether to offer a retry. Render works out every
 * control's appearance from _state and the busy flags, so it runs after each change to them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using App.Theming;
using RalmeRo.Contracts;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Plugins;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.Views;

public sealed partial class PluginsPage
{
    /// <summary>
    /// Client events are queued onto this dispatcher before they touch _state or controls.
    /// </summary>
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// When this is null, the page never gets state and the actions return early.
    /// </summary>
    private readonly ServiceClient? _client = App.Current?.Service;
    private PluginState? _state;
    private bool _busy;
    private bool _turningOn;
    /// <summary>
    /// The action the retry button runs. It is set after a failed turn-on or update and cleared
    /// when a new attempt starts.
    /// </summary>
    private Func<Task>? _retry;
    /// <summary>
    /// Set while Render assigns ScamSwitch.IsOn, so that the assignment is not handled as a user
    /// toggle.
    /// </summary>
    private bool _syncing;

    public PluginsPage()
    {
        this.InitializeComponent();
        _ui = DispatcherQueue.GetForCurrentThread();
        if (_client is not null) {
            _client.PluginStatusChanged += OnStatusChanged;
            _client.ConnectionChanged += OnConnectionChanged;
        }
        Loaded += OnLoaded;
        // When this returns true, the retry row appears at once, with turning the plugin on as its
        // action.
        if (Onboarding.TakeScamFailed()) _retry = TurnOnAsync;
        Render();
    }

    private async Task LoadAsync()
    {
        // Without a connection the state is cleared, so Render disables the switch.
        if (_client is null || !_client.IsConnected) {
            _state = null;
            Render();
            return;
        }
        try {
            var message = (await _client.PluginStatusAsync(PluginIds.Scam)) as PluginStatusMessage;
            if (message is not null) _state = PluginState.From(message);
        } catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) {
            // keep
        }
        Render();
    }

    private void OnToggled(object sender, RoutedEventArgs e) {
        if (_syncing) return;
        bool on = ScamSwitch.IsOn;
        // A rejected toggle is undone because Render sets IsOn back to the computed value.
        if (_state is null || _busy || on == _state.Enabled) {
            Render();
            return;
        }
        _ = SetAsync(on);
    }

    private void OnUpdateClick(object sender, RoutedEventArgs e) {
        if (_state is { Enabled: true } && !_busy) _ = UpdateAsync();
    }

    private void OnRetryClick(object sender, RoutedEventArgs e) {
        Func<Task>? retry = _retry;
        if (retry is not null && !_busy) _ = retry();
    }

    private async Task SetAsync(bool on)
    {
        if (_client is null) return;
        _busy = true;
        // While the request runs, this makes Render show the switch as on with a spinner.
        _turningOn = on;
        _retry = null;
        Render();
        var changed = false;
        try {
            var message = (await _client.PluginSetAsync(PluginIds.Scam, on)) as PluginStatusMessage;
            if (message is not null) {
                _state = PluginState.From(message);
                // Turning on counts only when the reply is enabled and compiled. For example,
                // enabled=true with a failed compile leaves changed false, so a retry is offered.
                // Turning off only needs enabled=false.
                changed = on ? message.Enabled && PluginState.CompileSucceeded(message.Compile) : !message.Enabled;
            }
        } catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) {
            // keep
        } finally {
            _busy = false;
            _turningOn = false;
        }
        // Only confirmed changes are logged. A failed turn-off sets no retry action.
        if (changed) {
            Analytics.Log(AnalyticsEvents.PluginToggled,
                (AnalyticsParams.Plugin, PluginCatalog.AnalyticsName(PluginIds.Scam) ?? PluginIds.Scam),
                (AnalyticsParams.State, on ? AnalyticsParams.StateOn : AnalyticsParams.StateOff));
        } else if (on) {
            _retry = TurnOnAsync;
        }
        Render();
    }

    private async Task UpdateAsync()
    {
        if (_client is null) return;
        _busy = true;
        _retry = null;
        Render();
        var succeeded = false;
        try {
            var message = (await _client.PluginUpdateAsync(PluginIds.Scam)) as PluginStatusMessage;
            if (message is not null) {
                _state = PluginState.From(message);
                succeeded = PluginState.CompileSucceeded(message.Compile);
            }
        } catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) {
            // keep
        } finally {
            _busy = false;
        }
        // A missing reply or a caught exception also leaves succeeded false, so the retry row
        // re-runs the update.
        if (!succeeded) _retry = UpdateAsync;
        Render();
    }

    private Task TurnOnAsync() => SetAsync(true);

    private void Render()
    {
        PluginState? s = _state;
        bool enabled = s?.Enabled ?? false;
        // The switch shows on as soon as a turn-on starts, before the server confirms it.
        bool on = (_busy && _turningOn) || enabled;
        // Also counts as busy when the server reports that the plugin is updating.
        bool busy = _busy || (s?.Updating ?? false);
        // True when busy while turning on or while disabled. During a turn-off (enabled still
        // true, _turningOn false) it is false, so the switch stays on and the update button stays
        // visible, showing the working text, but disabled.
        bool busyOverride = busy && (_turningOn || !enabled);

        _syncing = true;
        try { ScamSwitch.IsOn = on; } finally { _syncing = false; }
        ScamSwitch.IsEnabled = s is not null && !busy;

        ScamBusyRing.IsActive = busyOverride && on;
        ScamBusyRing.Visibility = busyOverride && on ? Visibility.Visible : Visibility.Collapsed;

        string? status;
        if (busyOverride) {
            status = Strings.Get("PluginsStatusWorking");
        } else {
            var parts = new List<string>(capacity: 2);
            if (s?.Entries is { } entries) parts.Add(Strings.Format("PluginsEntriesFormat", entries.ToString(CultureInfo.CurrentCulture)));
            if (s?.UpdatedAt is { } at) parts.Add(Strings.Format("PluginsUpdatedFormat", FormatUpdated(at)));
            status = parts.Count > 0 ? string.Join(" · ", parts) : null;
        }
        // This reads as (on && status != null) || enabled.
        ScamStatusRow.Visibility = on && status is not null || enabled ? Visibility.Visible : Visibility.Collapsed;
        ScamStatusText.Text = status ?? string.Empty;
        ScamStatusText.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;

        ScamUpdateButton.Visibility = enabled && !busyOverride ? Visibility.Visible : Visibility.Collapsed;
        ScamUpdateButton.Content = Strings.Get(busy ? "PluginsStatusWorking" : "PluginsRefreshButton");
        ScamUpdateButton.IsEnabled = !busy;

        RenderSource(s);

        // The row is hidden while any request is running.
        ScamErrorRow.Visibility = _retry is not null && !_busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderSource(PluginState? s)
    {
        ScamSourceText.Inlines.Clear();
        // The block is hidden when there is no state or none of the four source fields is set.
        if (s is null || (s.SourceName is null && s.Homepage is null && s.License is null && s.ReportUrl is null)) {
            ScamSourceText.Visibility = Visibility.Collapsed;
            return;
        }
        Brush? linkBrush = (Brush?)Application.Current.Resources["TextAccentFillColorPrimaryBrush"];
        var first = true;
        if (s.SourceName is not null || s.Homepage is not null) {
            Separate(ref first);
            ScamSourceText.Inlines.Add(new Run { Text = Strings.Get("PluginsSourceLabel") + ": " });
            // When SourceName is null, the enclosing condition means Homepage is non-null.
            string displayed = s.SourceName ?? s.Homepage!.Host;
            if (s.Homepage is { } homepage) {
                var homepageLink = new Hyperlink { NavigateUri = homepage, Foreground = linkBrush };
                homepageLink.Inlines.Add(new Run { Text = displayed });
                ScamSourceText.Inlines.Add(homepageLink);
            } else ScamSourceText.Inlines.Add(new Run { Text = displayed });
        }
        if (s.License is { } license) {
            Separate(ref first);
            ScamSourceText.Inlines.Add(new Run { Text = Strings.Get("PluginsLicenseLabel") + ": " + license });
        }
        if (s.ReportUrl is { } report) {
            Separate(ref first);
            var reportLink = new Hyperlink { NavigateUri = report, Foreground = linkBrush };
            reportLink.Inlines.Add(new Run { Text = Strings.Get("PluginsReportLink") });
            ScamSourceText.Inlines.Add(reportLink);
        }
        ScamSourceText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Puts " · " before every item except the first.
    /// </summary>
    private void Separate(ref bool first)
    {
        if (!first) ScamSourceText.Inlines.Add(new Run { Text = " · " });
        first = false;
    }

    private static string FormatUpdated(DateTimeOffset value)
    {
        DateTimeOffset local = value.ToLocalTime();
        // Times from today show only the short time ("t"). Older times show date and time ("g").
        return local.Date == DateTimeOffset.Now.Date ? local.ToString("t", CultureInfo.CurrentCulture) : local.ToString("g", CultureInfo.CurrentCulture);
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => _ = LoadAsync();

    private void OnStatusChanged(object? sender, PluginStatusMessage message)
        => _ui.TryEnqueue(() => {
            // Status for other plugins is ignored.
            if (message.Plugin == PluginIds.Scam) {
                _state = PluginState.From(message);
                Render();
            }
        });

    private void OnConnectionChanged(object? sender, bool connected)
        => _ui.TryEnqueue(() => {
            // A reconnect reloads the state, and a disconnect clears it.
            if (connected) _ = LoadAsync();
            else { _state = null; Render(); }
        });
}
