/*
 * A user control with a result area and a button that measures proxy latency on demand. On click,
 * it asks the source delegate for a profile and its secrets and builds an outbound route from
 * them. It sends that route to ServiceClient and shows a progress ring while it waits. It then
 * shows either the latency or a failure text. Compact mode uses an icon-only button and a shorter
 * failure text.
 */
using RalmeRo.App.Services;
using RalmeRo.App.Services.Routing;
using RalmeRo.App.Views;
using RalmeRo.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace App.Theming;

sealed class LatencyTestPanel : UserControl
{
    /// <summary>
    /// Called on each test, so every click reads the current profile; a null result makes the click
    /// do nothing.
    /// </summary>
    readonly Func<(ProxyProfile, ProxySecrets)?> _source;
    readonly bool _compact;
    readonly StackPanel _panel = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
    readonly Button _button;
    readonly ContentControl _result = new() { VerticalAlignment = VerticalAlignment.Center, IsTabStop = false };
    /// <summary>
    /// Set before the first await and cleared at the end, so clicks made while a test runs are
    /// ignored.
    /// </summary>
    bool _running;

    public LatencyTestPanel(Func<(ProxyProfile, ProxySecrets)?> source, bool compact)
    {
        _source = source; _compact = compact;
        _button = compact ? UiFactory.CreateIconButton("\uE768", Strings.Get("VpnPingTest"), 16) : UiFactory.CreateIconTextButton(Strings.Get("VpnPingTest"), "\uE768");
        _button.Click += this.OnTestClick;
        _panel.Children.Add(_result);
        _panel.Children.Add(_button);
        Content = _panel;
    }

    async void OnTestClick(object sender, RoutedEventArgs e) => await RunTestAsync();

    // Sends the outbound to the service for a test and shows the measured latency,
    // or a failure note when the test gives no latency.
    async Task RunTestAsync()
    {
        if (_running) return;
        (ProxyProfile, ProxySecrets)? tested = _source();
        if (tested is null) return;
        ServiceClient service = RalmeRo.App.App.Current?.Service;
        // These early returns happen before _running is set, so the button stays enabled and no
        // ring appears.
        if (service is null) return;
        _running = true;
        _button.IsEnabled = false;
        _result.Content = new ProgressRing { Width = 16, Height = 16, IsActive = true };
        int? latency = null;
        // Starts as failed, so a reply of another type, a null Result, or a caught IO or timeout
        // error all end as failure.
        bool failed = true;
        try
        {
            PipeMessage reply = await service.OutboundTestAsync(RouteConfig.Outbound(tested.Value.Item1, tested.Value.Item2));
            if (reply is OutboundTestMessage { Result: { } result })
            {
                latency = RouteConfig.TestLatency(result);
                // A null latency from TestLatency also counts as failure; a result of 42 shows
                // VpnPingMs formatted with 42.
                failed = latency is null;
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException) { }
        Analytics.Log("VpnPingTest", ("result", failed ? "fail" : "ok"));
        string text = failed ? _compact ? Strings.Get("VpnPingFailedShort") : Strings.Get("VpnPingFailed") : Strings.Format("VpnPingMs", latency ?? 0);
        TextBlock block = new()
        {
            Text = text, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(failed ? Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30) : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x00, 0x7A, 0xFF)), VerticalAlignment = VerticalAlignment.Center,
        };
        if (failed && _compact)
        {
            // The short failure text alone does not say what failed; tooltip + name carry the full line.
            ToolTipService.SetToolTip(block, Strings.Get("VpnPingFailed"));
            AutomationProperties.SetName(block, Strings.Get("VpnPingFailed"));
        }
        _result.Content = block;
        _button.IsEnabled = true;
        _running = false;
    }
}
