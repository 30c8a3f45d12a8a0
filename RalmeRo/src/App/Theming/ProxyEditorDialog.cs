/*
 * Builds and runs a modal editor for one routing profile, either an ordinary proxy or a tunnel
 * kind, and saves it through the app settings. The constructor creates every input row once.
 * ShowProxyEditorAsync then calls Apply to fill the fields from an existing profile, an imported
 * one or defaults for a new profile, before the dialog is shown. After that, each kind or
 * transport switch only changes field state and then calls Refresh, which shows or collapses rows;
 * nothing is rebuilt. DraftCore reads the current field values, plus the values kept outside the
 * fields, into a ProfileDraft. Both OnSave and the latency test pass that draft to
 * RouteConfig.Validate, and any error keys are shown in the same list. The shared state is
 * _currentKind, _transport, _autoPort, _id and the hidden keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Routing;
using RalmeRo.App.Views;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace App.Theming;

// A proxy or WireGuard peer, edited in one place. The protocol and transport switch in place.
internal sealed class ProxyEditorDialog
{
    /// <summary>
    /// These tag values live on the transport radio buttons and are stored in _transport. Refresh
    /// shows the WebSocket path and host rows only when _transport equals TransportWebSocket, and
    /// _transport starts as TCP.
    /// </summary>
    const string TransportTcp = "tcp";
    const string TransportWebSocket = "websocket";

    /// <summary>
    /// An existing profile takes precedence over an imported one; with neither, the dialog starts
    /// as Socks5 with automatics, so the default port and UDP setting are filled in. The returned
    /// task completes when the dialog closes, and any saving has already happened in OnSave by
    /// then.
    /// </summary>
    public static async Task ShowProxyEditorAsync(
        FrameworkElement anchor, ProxyProfile? existing = null,
        (ProxyProfile Profile, ProxySecrets Secrets)? imported = null)
    {
        // Nothing is shown when the anchor is not in a live XAML tree or the app has no settings,
        // because the dialog needs both a XamlRoot and settings.Secrets.
        if (anchor.XamlRoot is null || RalmeRo.App.App.Current?.Settings is not { } settings) return;
        var dialog = new ProxyEditorDialog(anchor, existing);
        if (existing is not null)
        {
            // Secrets are looked up by the profile Id, and keepProfileId makes a save overwrite
            // that same entry.
            dialog.Apply(existing, settings.Secrets.Get(existing.Id), keepProfileId: true);
        }
        else if (imported is { } from)
        {
            // An imported profile keeps the fresh Id from the constructor, so saving adds a new
            // entry instead of reusing the Id the import carried.
            dialog.Apply(from.Profile, from.Secrets, keepProfileId: false);
        }
        else
        {
            dialog.Apply(ProxyKind.Socks5, applyAutomatics: true);
        }
        // The current screen name is restored in finally, so analytics return to the caller's
        // screen even if ShowAsync throws. When no screen was set before, none is re-reported.
        var previousScreen = Analytics.CurrentScreen;
        Analytics.Screen("profile");
        try
        {
            await dialog._dialog.ShowAsync();
        }
        finally
        {
            if (previousScreen is not null) Analytics.Screen(previousScreen);
        }
    }

    /// <summary>
    /// Holds one text line per validation error key. ReportErrors replaces its contents, and
    /// Apply(profile, …) clears it.
    /// </summary>
    readonly StackPanel _errors = new() { Spacing = 4 };
    readonly ProxyProfile? _existing;
    readonly ContentDialog _dialog;
    readonly TextBox _name = Field();
    readonly TextBlock _importError;
    readonly FrameworkElement _importRow;
    /// <summary>
    /// Refresh toggles these row groups as a whole. The VLESS, SNI, WebSocket, method, user,
    /// password, UDP and DPI rows are also members of _proxyRows, so they are collapsed for tunnel
    /// kinds before their own visibility rules apply.
    /// </summary>
    readonly FrameworkElement[] _proxyRows;
    readonly FrameworkElement _methodRow, _userRow;
    readonly StackPanel _passwordRow;
    readonly FrameworkElement _udpRow;
    readonly List<RadioButton> _kindButtons = [];
    readonly TextBox _host = Field(), _port = Field(), _username = Field();
    readonly PasswordBox _password = new();
    readonly ComboBox _method = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly ToggleSwitch _udp = new(), _dpi = new();
    readonly FrameworkElement _dpiRow;
    // WireGuard.
    readonly FrameworkElement[] _wireGuardRows;
    readonly TextBox _addresses = Field(), _endpoint = Field();
    readonly TextBlock _peerKeyText = new();
    readonly TextBox _mtu = Field(), _keepalive = Field();
    // VLESS.
    readonly PasswordBox _uuid = new();
    readonly FrameworkElement[] _vlessRows;
    readonly List<RadioButton> _transportButtons = [];
    readonly ToggleSwitch _tls = new();
    readonly TextBox _sni = Field();
    readonly FrameworkElement _sniRow;
    readonly TextBox _wsPath = Field(), _wsHost = Field();
    readonly FrameworkElement[] _wsRows;
    readonly TextBlock _amneziaParams = new();
    readonly FrameworkElement _amneziaRow;
    /// <summary>
    /// Starts as the existing profile's Id or a new one. Only Apply with keepProfileId replaces it,
    /// and DraftCore stamps it on every draft.
    /// </summary>
    string _id;
    /// <summary>
    /// Has no input field. It is shown only in shortened form in _peerKeyText and is passed back
    /// unchanged through DraftCore.
    /// </summary>
    string _peerKey = "";
    string _transport = TransportTcp;
    /// <summary>
    /// Written only at the start of Apply(kind, …). The radio handlers compare against it, so
    /// setting IsChecked from code does not trigger a second Apply.
    /// </summary>
    ProxyKind _currentKind;
    // The port the switch last wrote, so changing it again does not look like the user's own port.
    string? _autoPort;
    // Invisible, but written back instead of dropped: a round-trip through this dialog must not throw away
    // the quality an imported link asked for.
    string? _privateKey, _presharedKey;
    /// <summary>
    /// Kept as loaded and written back unchanged. Whether it is null decides if the Amnezia block
    /// is visible for tunnel kinds.
    /// </summary>
    System.Text.Json.Nodes.JsonObject? _amnezia;
    /// <summary>
    /// Set by the delete confirmation so that OnSave returns early and a deleted profile is not
    /// written back.
    /// </summary>
    bool _deleted;

    ProxyEditorDialog(FrameworkElement anchor, ProxyProfile? existing)
    {
        _existing = existing;
        _id = existing?.Id ?? RouteConfig.NewProfileId();
        _dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot,
            RequestedTheme = anchor.ActualTheme,
            FlowDirection = AppLanguage.FlowDirection,
            PrimaryButtonText = Strings.Get("action_save"),
            CloseButtonText = Strings.Get("action_cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Widens the dialog by overriding the resource that caps ContentDialog width.
        _dialog.Resources["ContentDialogMaxWidth"] = 540d;
        // The default button is drawn with the accent button style, so overriding these keys for
        // the normal, pointer-over and pressed states recolours the Save button in each state.
        foreach (var state in new[] { "", "PointerOver", "Pressed" })
        {
            _dialog.Resources["AccentButtonBackground" + state] = PremiumUi.Brush("AccentBrush");
            _dialog.Resources["AccentButtonForeground" + state] = PremiumUi.Brush("TextMintBrush");
            _dialog.Resources["AccentButtonBorderBrush" + state] = PremiumUi.Brush("AccentBrush");
        }
        _dialog.PrimaryButtonClick += OnSave;
        foreach (var method in ProxyKinds.ShadowsocksMethods)
        {
            _method.Items.Add(method);
        }
        // Preselects the first method so DraftCore always has a value; Apply falls back to that
        // same first entry for unknown methods.
        _method.SelectedIndex = 0;
        // A numeric input scope only changes the touch keyboard and does not restrict typing;
        // RouteConfig.Validate is what rejects bad numbers.
        _port.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } };
        _mtu.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } };
        _keepalive.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } };
        _addresses.AcceptsReturn = true;
        _addresses.TextWrapping = TextWrapping.Wrap;
        foreach (var field in new Control[] { _password, _uuid })
        {
            field.CornerRadius = new(16);
            field.Padding = new(12, 10, 12, 10);
            field.Background = PremiumUi.Brush("SurfaceSoftBrush");
            field.BorderThickness = new(0);
        }
        _uuid.PlaceholderText = "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx";
        // TLS starts on. Its Toggled handler calls Refresh because the TLS state decides whether
        // the SNI and DPI rows are shown.
        _tls.OffContent = _tls.OnContent = "";
        _tls.IsOn = true;
        _tls.Toggled += OnChanged;
        _wsPath.Text = "/";
        _amneziaParams.FontFamily = new("Consolas");
        _amneziaParams.FontSize = 12;
        _amneziaParams.TextWrapping = TextWrapping.Wrap;
        _amneziaParams.IsTextSelectionEnabled = true;
        _amneziaParams.Foreground = PremiumUi.Brush("SecondaryForegroundBrush");
        _udp.OffContent = _udp.OnContent = "";
        _dpi.OffContent = _dpi.OnContent = "";
        _dpi.IsOn = true;
        _peerKeyText.FontFamily = new("Consolas");
        _peerKeyText.IsTextSelectionEnabled = true;
        _peerKeyText.Foreground = PremiumUi.Brush("SecondaryForegroundBrush");
        _peerKeyText.Padding = new(12, 10, 12, 10);

        var kindRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var kind in ProxyKinds.ProxyRouteKinds)
        {
            var button = new RadioButton { Content = ProxyKinds.Label(kind), Tag = kind, GroupName = "GreenTunnelRouteKind", MinWidth = 0, Padding = new(8, 0, 12, 0) };
            // Apply sets _currentKind before checking the matching button. For example,
            // Apply(Shadowsocks) checks the Shadowsocks button, its Checked handler sees kind
            // equal to _currentKind and does nothing, so there is no recursion.
            button.Checked += (_, _) => { if (kind != _currentKind) Apply(kind, applyAutomatics: true); };
            _kindButtons.Add(button);
            kindRow.Children.Add(button);
        }

        var transportRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var (value, text) in new (string Value, string Text)[]
        {
            (TransportTcp, "TCP"),
            (TransportWebSocket, "WebSocket"),
        })
        {
            var button = new RadioButton { Content = text, Tag = value, GroupName = "GreenTunnelTransport", MinWidth = 0, Padding = new(8, 0, 12, 0) };
            // Works the same way as the kind buttons: when Refresh syncs IsChecked to _transport,
            // the handler finds the value unchanged and skips a second Refresh.
            button.Checked += (_, _) => { if (value != _transport) { _transport = value; Refresh(); } };
            _transportButtons.Add(button);
            transportRow.Children.Add(button);
        }

        _importError = UiFactory.CreateSubtleText("");
        _importError.Visibility = Visibility.Collapsed;
        var importButton = PremiumUi.Soft(Strings.Get("settings_routing_import"));
        // A successful import goes to OnImported and a failure to ReportError, which shows the
        // message under the import button.
        importButton.Flyout = ProxyImportMenus.BuildImportMenu(importButton, false, OnImported, ReportError);
        ToolTipService.SetToolTip(importButton, ProxyImportMenus.GetToggleLabel(false));
        var importRow = new StackPanel { Spacing = 6 };
        importRow.Children.Add(importButton);
        importRow.Children.Add(_importError);
        _importRow = importRow;

        _methodRow = Labeled("settings_routing_field_method", _method);
        _userRow = Labeled("settings_routing_field_username", _username);
        _passwordRow = Labeled("settings_routing_field_password", _password);
        _udpRow = Row("settings_routing_field_udp", "settings_routing_field_udp_hint", _udp);
        _dpiRow = Row("settings_safety_generic_dpi_desync", "settings_safety_generic_dpi_pad", _dpi);
        _sniRow = Labeled("settings_routing_field_sni", _sni);
        _wsRows = [Labeled("settings_routing_field_ws_path", _wsPath), Labeled("settings_routing_field_ws_host", _wsHost)];

        _vlessRows = [Labeled("settings_routing_field_uuid", _uuid), Labeled("settings_routing_field_transport", transportRow),
            Row("settings_routing_field_tls", "settings_routing_field_tls_hint", _tls)];
        // The order here is the on-screen order. The spreads place the three VLESS rows after the
        // password row and the WebSocket rows after SNI.
        _proxyRows =
        [
            Labeled("settings_routing_kind", kindRow),
            Labeled("settings_routing_field_host", _host),
            Labeled("settings_routing_field_port", _port),
            _methodRow, _userRow, _passwordRow, .. _vlessRows, _sniRow, .. _wsRows, _udpRow, _dpiRow,
        ];

        // MTU and keepalive share one row in two equal star columns; keepalive is moved to the
        // second column.
        var keys = new Grid { ColumnSpacing = 12 };
        keys.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        keys.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var keepalive = Labeled("settings_tunnel_wg_keepalive", _keepalive);
        Grid.SetColumn(keepalive, 1);
        keys.Children.Add(Labeled("settings_routing_field_mtu", _mtu));
        keys.Children.Add(keepalive);

        var amneziaNote = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        amneziaNote.Children.Add(new FontIcon { Glyph = "", FontSize = 13, Foreground = PremiumUi.Brush("SecondaryForegroundBrush") });
        amneziaNote.Children.Add(PremiumUi.Text(Strings.Get("settings_routing_amnezia_hint"), "SecondaryForeground", true));
        var amnezia = new StackPanel { Spacing = 6 };
        const string amneziaMark = "settings_routing_badge_amnezia";
        var badgeText = Strings.Get(amneziaMark);
        var amneziaBadge = new Border
        {
            CornerRadius = new(9), Padding = new(8, 2, 8, 2), Background = PremiumUi.Brush("AccentBrush"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = badgeText, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = PremiumUi.Brush("TextMintBrush"), TextWrapping = TextWrapping.NoWrap },
        };
        // The badge is a Border holding text, so the same text is set as its automation name to
        // make screen readers announce it.
        AutomationProperties.SetName(amneziaBadge, badgeText);
        amnezia.Children.Add(amneziaBadge);
        amnezia.Children.Add(PremiumUi.Text(Strings.Get("settings_routing_amnezia_summary"), "SecondaryForeground", true));
        amnezia.Children.Add(_amneziaParams);
        _amneziaRow = amnezia;

        _wireGuardRows =
        [
            Labeled("settings_routing_field_addresses", _addresses),
            Labeled("settings_routing_field_endpoint", _endpoint),
            Labeled("settings_routing_field_public_key", new Border
            {
                Background = PremiumUi.Brush("SurfaceSoftBrush"),
                CornerRadius = new(16),
                Child = _peerKeyText,
            }),
            keys, _amneziaRow, amneziaNote,
        ];

        // Every row is added once, and later only visibility changes. Values typed into rows that
        // are now hidden therefore survive a kind switch and still reach DraftCore.
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(_importRow);
        body.Children.Add(_errors);
        body.Children.Add(Labeled("settings_routing_field_name", _name));
        foreach (var row in _proxyRows)
        {
            body.Children.Add(row);
        }
        foreach (var row in _wireGuardRows)
        {
            body.Children.Add(row);
        }
        body.Children.Add(Footer());

        var safetyNote = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        safetyNote.Children.Add(new FontIcon { Glyph = "", FontSize = 12, Foreground = PremiumUi.Brush("SecondaryForegroundBrush") });
        safetyNote.Children.Add(PremiumUi.Text(Strings.Get("settings_routing_safety_hint"), "SecondaryForeground", true));
        body.Children.Add(safetyNote);
        _dialog.Content = body;
    }

    bool IsTunnel => ProxyKinds.IsTunnel(_currentKind);

    /// <summary>
    /// The left column holds the latency test, and the right column holds a delete button that
    /// exists only when editing an existing profile.
    /// </summary>
    Grid Footer()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var latencyTest = new LatencyTestPanel(() =>
        {
            // Builds and validates the draft the same way OnSave does, so the test runs against
            // the profile that would be saved. It returns null, with the errors shown, when
            // validation fails.
            var draft = DraftCore();
            var profile = RouteConfig.Validate(draft, out var errors);
            ReportErrors(errors);
            return profile is null ? null : (profile, draft.Secrets);
        }, false) { HorizontalAlignment = HorizontalAlignment.Left };
        grid.Children.Add(latencyTest);
        if (_existing is not null)
        {
            var flyout = new Flyout
            {
                Content = new Button
                {
                    Content = Strings.Get("action_delete"),
                    Background = PremiumUi.Brush("DestructiveBrush"),
                    Foreground = PremiumUi.Brush("TextMintBrush"),
                    CornerRadius = new(14),
                }
            };
            var confirm = (Button)flyout.Content;
            confirm.Click += (_, _) =>
            {
                // The flag is set before the dialog is hidden, so OnSave cannot save the profile
                // again after Routing.Delete has removed it.
                flyout.Hide();
                _deleted = true;
                RalmeRo.App.App.Current?.Routing.Delete(_existing.Id);
                _dialog.Hide();
            };
            var delete = new Button { Content = Strings.Get("action_delete"), Foreground = PremiumUi.Brush("DestructiveBrush"), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new(0) };
            delete.Flyout = flyout;
            Grid.SetColumn(delete, 1);
            grid.Children.Add(delete);
        }
        return grid;
    }

    /// <summary>
    /// Converts the profile and its secrets to a ProfileDraft and copies every field, then calls
    /// Apply(kind) without automatics. Refresh then runs with the loaded transport, TLS and Amnezia
    /// values, and the loaded port is not overwritten.
    /// </summary>
    void Apply(ProxyProfile profile, ProxySecrets secrets, bool keepProfileId)
    {
        if (keepProfileId)
        {
            // When keepProfileId is true, the dialog's Id is replaced by the profile's, so a save
            // overwrites that entry. Otherwise the Id from the constructor is kept.
            _id = profile.Id;
        }
        var draft = ProfileDraft.From(profile, secrets);
        _name.Text = draft.Name;
        _host.Text = draft.Host;
        _username.Text = draft.Username;
        _password.Password = draft.Password;
        // A method not in the known list falls back to the first entry instead of leaving the
        // combo box empty.
        _method.SelectedItem = ProxyKinds.ShadowsocksMethods.Contains(draft.Method) ? draft.Method : ProxyKinds.ShadowsocksMethods[0];
        _addresses.Text = draft.Addresses;
        _endpoint.Text = draft.Endpoint;
        _peerKey = draft.PeerPublicKey;
        _mtu.Text = draft.Mtu;
        _keepalive.Text = draft.Keepalive;
        _privateKey = draft.PrivateKey;
        _presharedKey = draft.PresharedKey;
        _amnezia = draft.Amnezia;
        _uuid.Password = draft.Uuid;
        _transport = draft.Transport;
        _tls.IsOn = draft.Tls;
        _sni.Text = draft.Sni;
        _wsPath.Text = draft.WsPath;
        _wsHost.Text = draft.WsHost;
        Apply(draft.Kind, applyAutomatics: false);
        _udp.IsOn = draft.Udp;
        _dpi.IsOn = draft.Dpi;
        _port.Text = draft.Port;
        // Clearing _autoPort marks a loaded port as the user's own. For example, an imported port
        // 8443 stays when the kind is switched later, because it neither is empty nor matches
        // _autoPort.
        _autoPort = null;
        _errors.Children.Clear();
    }

    // Everything a protocol changes, in one pass so a switch and an import draw the same thing.
    void Apply(ProxyKind kind, bool applyAutomatics)
    {
        _currentKind = kind;
        foreach (var button in _kindButtons)
        {
            var selected = button.Tag is ProxyKind tag && tag == kind;
            // IsChecked is nullable, so Equals compares it with the bool safely. It is written
            // only when it differs, which avoids raising extra Checked events.
            if (!Equals(button.IsChecked, selected)) button.IsChecked = selected;
        }
        if (applyAutomatics)
        {
            if (_port.Text.Length == 0 || _port.Text == _autoPort)
            {
                _autoPort = ProxyKinds.DefaultPort(kind).ToString(CultureInfo.InvariantCulture);
                _port.Text = _autoPort;
            }
            _udp.IsOn = ProxyKinds.DefaultUdp(kind);
        }
        Refresh();
    }

    /// <summary>
    /// The title depends on whether a profile is being edited and, for new profiles, on the tunnel
    /// kind. The import row appears only for new non-tunnel profiles.
    /// </summary>
    void Refresh()
    {
        _dialog.Title = Strings.Get(_existing is not null ? "settings_routing_edit" : IsTunnel ? "settings_routing_new_wg" : "settings_routing_new");
        _importRow.Visibility = Show(_existing is null && !IsTunnel);
        foreach (var row in _proxyRows) row.Visibility = Show(!IsTunnel);
        foreach (var row in _wireGuardRows) row.Visibility = Show(IsTunnel);
        if (IsTunnel)
        {
            _amneziaRow.Visibility = Show(_amnezia is not null);
            _amneziaParams.Text = ProxyKinds.AmneziaSummary(_amnezia);
            // The parameter text is collapsed when AmneziaSummary returns an empty string, even
            // though the surrounding block stays visible.
            _amneziaParams.Visibility = Show(_amneziaParams.Text.Length > 0);
        }
        else
        {
            var vless = _currentKind == ProxyKind.Vless;
            // SNI is shown only for VLESS with TLS on. The same condition also shows the DPI row
            // even when the kind has no DPI switch of its own.
            var reality = vless && _tls.IsOn;
            foreach (var button in _transportButtons)
            {
                var selected = button.Tag as string == _transport;
                if (!Equals(button.IsChecked, selected)) button.IsChecked = selected;
            }
            foreach (var row in _vlessRows) row.Visibility = Show(vless);
            _sniRow.Visibility = Show(reality);
            foreach (var row in _wsRows) row.Visibility = Show(vless && _transport == TransportWebSocket);
            _methodRow.Visibility = Show(_currentKind == ProxyKind.Shadowsocks);
            // Username is hidden for Shadowsocks and VLESS, and the password is hidden only for
            // VLESS, which uses the UUID field instead.
            _userRow.Visibility = Show(_currentKind != ProxyKind.Shadowsocks && _currentKind != ProxyKind.Vless);
            _passwordRow.Visibility = Show(!vless);
            var passwordLabel = Strings.Get(_currentKind == ProxyKind.Shadowsocks ? "settings_routing_field_method_secret" : "settings_routing_field_password");
            ((TextBlock)_passwordRow.Children[0]).Text = passwordLabel;
            AutomationProperties.SetName(_password, passwordLabel);
            _udpRow.Visibility = Show(ProxyKinds.HasUdpSwitch(_currentKind));
            _dpiRow.Visibility = Show(ProxyKinds.HasDpiSwitch(_currentKind) || reality);
        }
        // Runs for every kind, so the shortened peer key always follows the latest Apply.
        _peerKeyText.Text = RouteConfig.ShortenKey(_peerKey);
    }

    static Microsoft.UI.Xaml.Visibility Show(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Reads every field whatever its visibility, along with the hidden key and Amnezia values. If
    /// no method is selected, the first known method is used.
    /// </summary>
    ProfileDraft DraftCore() => new()
    {
        Id = _id,
        Name = _name.Text,
        Kind = _currentKind,
        Host = _host.Text,
        Port = _port.Text,
        Username = _username.Text,
        Password = _password.Password,
        Method = _method.SelectedItem as string ?? ProxyKinds.ShadowsocksMethods[0],
        Udp = _udp.IsOn,
        Dpi = _dpi.IsOn,
        Addresses = _addresses.Text,
        Endpoint = _endpoint.Text,
        PeerPublicKey = _peerKey,
        Mtu = _mtu.Text,
        Keepalive = _keepalive.Text,
        PrivateKey = _privateKey,
        PresharedKey = _presharedKey,
        Uuid = _uuid.Password,
        Transport = _transport,
        Tls = _tls.IsOn,
        Sni = _sni.Text,
        WsPath = _wsPath.Text,
        WsHost = _wsHost.Text,
        Amnezia = _amnezia,
    };

    /// <summary>
    /// The keys are string resource keys, and an empty list clears the previous errors.
    /// </summary>
    void ReportErrors(IReadOnlyList<string> keys)
    {
        _errors.Children.Clear();
        foreach (var key in keys)
        {
            _errors.Children.Add(UiFactory.CreateSubtleText(Strings.Get(key)));
        }
    }

    /// <summary>
    /// Setting args.Cancel keeps the dialog open after failed validation, and StartBringIntoView
    /// scrolls the error list into view. After a delete, or without a running app, the handler
    /// returns and nothing is saved.
    /// </summary>
    void OnSave(ContentDialog _, ContentDialogButtonClickEventArgs args)
    {
        if (_deleted || RalmeRo.App.App.Current is not { } app) return;
        var draft = DraftCore();
        var profile = RouteConfig.Validate(draft, out var errors);
        ReportErrors(errors);
        if (profile is null)
        {
            args.Cancel = true;
            _errors.StartBringIntoView();
            return;
        }
        // The profile and its secrets are saved together, and the saved kind is logged.
        app.Settings.SaveProxy(profile, draft.Secrets);
        Analytics.Log("proxy_configured", ("kind", profile.Kind));
    }

    /// <summary>
    /// Spell check and text prediction are off because these fields hold hosts, ports, addresses
    /// and keys rather than prose.
    /// </summary>
    static TextBox Field() => new()
    {
        Style = UiFactory.LoadStyle("SettingsPromptTextBoxStyle"),
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
    };

    /// <summary>
    /// The label is always the first child, which Refresh relies on. The content gets the label
    /// text as its automation name.
    /// </summary>
    static StackPanel Labeled(string labelKey, FrameworkElement content)
    {
        var panel = new StackPanel { Spacing = 6 };
        var label = PremiumUi.Text(Strings.Get(labelKey), "SecondaryForeground", false);
        label.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(label);
        AutomationProperties.SetName(content, Strings.Get(labelKey));
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>
    /// The title sits next to an info button that opens the body text. The toggle sits in an
    /// auto-width right column, and its automation name is the title.
    /// </summary>
    static Grid Row(string titleKey, string bodyKey, ToggleSwitch toggle)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(PremiumUi.Text(Strings.Get(titleKey), "Foreground", false));
        text.Children.Add(UiFactory.CreateFlyoutButton(Strings.Get(titleKey), Strings.Get(bodyKey)));
        grid.Children.Add(text);
        toggle.MinWidth = 0;
        toggle.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetName(toggle, Strings.Get(titleKey));
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    /// <summary>
    /// Attached only to the TLS toggle's Toggled event.
    /// </summary>
    void OnChanged(object _, RoutedEventArgs _2) => Refresh();

    /// <summary>
    /// The third argument is not used. Importing into an open dialog never takes over the imported
    /// Id, and it also clears an earlier import error.
    /// </summary>
    void OnImported(ProxyProfile profile, ProxySecrets secrets, string _)
    {
        _importError.Visibility = Visibility.Collapsed;
        Apply(profile, secrets, keepProfileId: false);
    }

    /// <summary>
    /// Shows the localized message for the key under the import button until the next successful
    /// import hides it.
    /// </summary>
    void ReportError(string key)
    {
        _importError.Text = Strings.Get(key);
        _importError.Visibility = Visibility.Visible;
    }
}
