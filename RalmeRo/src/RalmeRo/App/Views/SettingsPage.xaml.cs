/*
 * Code-behind for the settings page. It takes its view model from the running app, fills the
 * language and pause combo boxes, and runs a debug-log section whose switch, status text and
 * action buttons follow the settings and the home state. Handlers on prompts, the view model, the
 * settings and the home object are attached on Loaded and detached on Unloaded. While the page is
 * loaded, a two-second dispatcher timer refreshes the debug-log status. Guard flags keep changes
 * made by code from being taken as user choices. Results appear in dialogs or in a short toast
 * that also raises an accessibility notification.
 */
using System.ComponentModel;
using System.Globalization;
using App.Native;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Diagnostics;
using RalmeRo.App.ViewModels;
using RalmeRo.Contracts;
using Resources2;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.Views;

public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; }

    /// <summary>
    /// Created on the first OnShown and reused by later loads of the same page instance; OnHidden
    /// stops it but keeps the instance.
    /// </summary>
    private DispatcherQueueTimer? _diagnosticsTimer;
    /// <summary>
    /// True only while SetDebugSwitch assigns the switch, so the Toggled event raised by that
    /// assignment is ignored by OnDebugLogChanged.
    /// </summary>
    private bool _settingDebugSwitch;
    /// <summary>
    /// Set while FillLanguages adds items and picks the initial index, so OnLanguageChanged does
    /// not save or prompt for that selection.
    /// </summary>
    private bool _fillingLanguages;
    /// <summary>
    /// Set while FillPause populates PauseBox, so OnPauseChanged does not write the initial index
    /// back to the settings.
    /// </summary>
    private bool _fillingPause;
    private static readonly TimeSpan DiagnosticsRefresh = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(1.6);
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes; FormatByteSize shows it as 8 using the megabyte format,
    /// in both the status text and the consent dialog.
    /// </summary>
    private const long DebugLogCapBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Static so a request made before this page exists still applies; OnShown clears it after
    /// scrolling once, so later visits do not jump again.
    /// </summary>
    private static bool s_focusDiagnostics;
    /// <summary>
    /// Bumped by every toast; a pending hide only proceeds if no newer toast has started since.
    /// </summary>
    private int _toastGeneration;

    /// <summary>Diagnostics sits at the bottom of Settings, below the fold. The
    /// pipe-error toast may promise "open Settings → Diagnostics"; honoring that
    /// means landing on the card itself — not just on the page.</summary>
    public static void RequestDiagnostics() => s_focusDiagnostics = true;

    /// <summary>
    /// Throws when there is no current app or no settings model, so every member below can rely on
    /// ViewModel being set.
    /// </summary>
    public SettingsPage()
    {
        var viewModel = App.Current?.SettingsPageModel;
        if (viewModel == null) throw new InvalidOperationException(ResourceKeys.Eq());
        ViewModel = viewModel;
        InitializeComponent();
        // Captured once so Unloaded detaches from the same settings object that Loaded attached
        // to.
        var settings = ViewModel.Settings;
        FillLanguages();
        FillPause();
        InitDebugLogSection();

        // Each Loaded subscription has a matching removal in Unloaded, so repeated navigation does
        // not stack duplicate handlers.
        Loaded += (_, _) =>
        {
            UpdateRateButton();
            var prompts = App.Current?.Prompts;
            if (prompts != null) prompts.ManifestChanged += OnManifestChanged;
            ViewModel.AppliedToRunningEngine += OnSettingsApplied;
            ViewModel.Startup.Refresh();
            settings.PropertyChanged += OnSettingChanged;
            OnShown();
        };
        Unloaded += (_, _) =>
        {
            var prompts = App.Current?.Prompts;
            if (prompts != null) prompts.ManifestChanged -= OnManifestChanged;
            ViewModel.AppliedToRunningEngine -= OnSettingsApplied;
            settings.PropertyChanged -= OnSettingChanged;
            OnHidden();
        };
    }

    /// <summary>
    /// Sets the switch through the guard so building the page does not open the consent dialog.
    /// </summary>
    private void InitDebugLogSection()
    {
        SetDebugSwitch(ViewModel.Settings.DebugLog);
        DebugLogSendHelp.Text = Strings.Format(ResourceKeys.hN(), ResourceKeys.hn());
        UpdateDebugLogState();
    }

    private void OnShown()
    {
        // The setting may have changed while the page was unloaded, so the switch and status are
        // resynced on each show.
        SetDebugSwitch(ViewModel.Settings.DebugLog);
        UpdateDebugLogState();
        var home = App.Current?.Home;
        if (home != null) home.PropertyChanged += OnHomeStateChanged;
        _diagnosticsTimer ??= CreateDiagnosticsTimer();
        _diagnosticsTimer.Start();

        if (s_focusDiagnostics)
        {
            s_focusDiagnostics = false;
            // A ratio of 0.1 places the card about a tenth of the way down the viewport instead of
            // at the very top edge.
            DiagnosticsCard.StartBringIntoView(
                new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0.1 });
        }
    }

    private void OnHidden()
    {
        _diagnosticsTimer?.Stop();
        var home = App.Current?.Home;
        if (home != null) home.PropertyChanged -= OnHomeStateChanged;
    }

    private DispatcherQueueTimer CreateDiagnosticsTimer()
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = DiagnosticsRefresh;
        timer.Tick += OnDiagnosticsTick;
        return timer;
    }

    private void OnDiagnosticsTick(DispatcherQueueTimer sender, object args)
    {
        UpdateDebugLogState();
    }

    private void OnHomeStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the property named by ResourceKeys.Er() affects the debug-log status; every other
        // home property change is ignored.
        if (e.PropertyName == ResourceKeys.Er()) UpdateDebugLogState();
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == ResourceKeys.ER())
        {
            SetDebugSwitch(ViewModel.Settings.DebugLog);
            UpdateDebugLogState();
        }
    }

    private void UpdateDebugLogState()
    {
        // Three cases. Enabled while Home.IsOn is false shows a fixed message. Enabled while it is
        // true shows the current log size against the cap. Disabled hides the status.
        var enabled = ViewModel.Settings.DebugLog;
        var protecting = App.Current?.Home.IsOn ?? false;
        var path = Identifiers.DebugLogPath;

        if (enabled && !protecting)
        {
            DebugLogStatus.Text = Strings.Get(ResourceKeys.hO());
            DebugLogStatus.Visibility = Visibility.Visible;
        }
        else if (enabled)
        {
            DebugLogStatus.Text = Strings.Format(ResourceKeys.ho(),
                FormatByteSize(DebugLogFiles.TotalSize(path)), FormatByteSize(DebugLogCapBytes));
            DebugLogStatus.Visibility = Visibility.Visible;
        }
        else
        {
            DebugLogStatus.Visibility = Visibility.Collapsed;
        }

        // Depends only on whether log files exist, not on the switch, so logs can still be sent or
        // cleared after logging is turned off.
        DebugLogActions.Visibility = DebugLogFiles.Exists(path) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Values of 1,048,576 bytes or more use the first format with a fractional megabyte count,
    /// e.g. 3,145,728 → 3.0. Smaller values round up to whole kilobytes, e.g. 1,500 → Ceiling(1.46)
    /// = 2, and 0 → 0.
    /// </summary>
    internal static string FormatByteSize(long bytes)
    {
        var culture = CultureInfo.CurrentUICulture;
        if (bytes >= 1048576d)
            return string.Format(culture, ResourceKeys.hP(), bytes / 1048576d);
        return string.Format(culture, ResourceKeys.hp(), Math.Ceiling(bytes / 1024d));
    }

    private void FillLanguages()
    {
        _fillingLanguages = true;
        // Index 0 is the system-resolved entry; item i + 1 corresponds to AppLanguage.All[i].
        LanguageBox.Items.Add(Strings.Format(ResourceKeys.hQ(), AppLanguage.SystemResolved.Name));
        foreach (var language in AppLanguage.All)
        {
            LanguageBox.Items.Add(new ComboBoxItem
            {
                Content = language.Name,
                FlowDirection = language.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            });
        }

        var choice = AppLanguage.ReadChoice();
        // If the saved choice is not in AppLanguage.All, IndexOf returns -1 and the +1 lands on
        // index 0, the system entry.
        LanguageBox.SelectedIndex = choice == null ? 0 : AppLanguage.All.ToList().IndexOf(choice) + 1;
        _fillingLanguages = false;
    }

    private async void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingLanguages || LanguageBox.SelectedIndex < 0) return;

        // Index 0 maps to null, meaning follow the system language.
        var choice = LanguageBox.SelectedIndex == 0 ? null : AppLanguage.All[LanguageBox.SelectedIndex - 1];
        if (choice == AppLanguage.ReadChoice()) return;

        AppLanguage.Save(choice);
        Analytics.Log(ResourceKeys.SB(), (ResourceKeys.iV(), choice?.Tag ?? ResourceKeys.Sb()));
        // When the newly saved choice equals the language already in use, nothing needs a restart,
        // so no dialog is shown.
        if (choice == AppLanguage.Selected) return;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Strings.Get(ResourceKeys.SC()),
            Content = Strings.Get(ResourceKeys.Sc()),
            PrimaryButtonText = Strings.Get(ResourceKeys.SD()),
            CloseButtonText = Strings.Get(ResourceKeys.Sd()),
            DefaultButton = ContentDialogButton.Primary,
            FlowDirection = AppLanguage.FlowDirection
        };
        // Restart happens only on the primary button; otherwise the saved choice waits for the
        // next launch.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            App.Current?.RestartForLanguage();
    }

    private void FillPause()
    {
        _fillingPause = true;
        foreach (var minutes in AppSettings.PauseChoices)
            PauseBox.Items.Add(AppSettings.PauseChoiceText(minutes));
        // If the stored minutes are not among PauseChoices this yields -1, leaving nothing
        // selected rather than a wrong entry.
        PauseBox.SelectedIndex = AppSettings.PauseChoices.ToList().IndexOf(ViewModel.Settings.PauseMinutes);
        _fillingPause = false;
    }

    private void OnPauseChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index (no selection) is skipped so it is never used to index PauseChoices.
        if (!_fillingPause && PauseBox.SelectedIndex >= 0)
            ViewModel.Settings.PauseMinutes = AppSettings.PauseChoices[PauseBox.SelectedIndex];
    }

    private async void OnShowOnboarding(object sender, RoutedEventArgs e)
    {
        var window = App.Current?.MainWindowInstance;
        if (window == null) return;
        await window.ShowOnboardingAsync();
    }

    private void OnSettingsApplied(object? sender, EventArgs e)
    {
        ShowAppliedToast(ResourceKeys.hq());
    }

    private async void OnSupportEmail(object sender, RoutedEventArgs e)
    {
        var app = App.Current;
        if (app == null) return;

        Analytics.Log(ResourceKeys.SA(), (ResourceKeys.le(), ResourceKeys.aA()));
        await SupportEmail.OpenAsync(ViewModel.Settings, app.Home, OnSupportAddressCopied);
    }

    private async void OnMoreApps(object sender, RoutedEventArgs e)
    {
        await MoreAppsDialog.ShowAsync(XamlRoot, ActualTheme);
    }

    private void OnManifestChanged(object? sender, EventArgs e)
    {
        UpdateRateButton();
    }

    private void UpdateRateButton()
    {
        RateButton.Visibility = AppPrompts.CanRate ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnRate(object sender, RoutedEventArgs e)
    {
        await AppPrompts.OpenStoreReviewAsync(ResourceKeys.aA());
    }

    private void OnShare(object sender, RoutedEventArgs e)
    {
        ShareSheet.Share(ResourceKeys.aA(), OnShared);
    }

    private void OnSupportAddressCopied()
    {
        ShowAppliedToast(ResourceKeys.hr());
    }

    private void OnShared()
    {
        ShowAppliedToast(ResourceKeys.hS());
    }

    private async void ShowAppliedToast(string key)
    {
        // Example: toast A starts with generation 1, then toast B starts a second later with
        // generation 2. When A's 1.6 s delay ends the numbers differ, so A returns and B stays
        // visible for its own full duration.
        var generation = ++_toastGeneration;
        ToastText.Text = Strings.Get(key);
        AppliedToast.Visibility = Visibility.Visible;
        AppliedToast.Opacity = 1;

        // Falls back to creating a peer when none exists yet, so screen readers still get the
        // announcement. MostRecent lets a newer notification replace queued ones.
        var peer = FrameworkElementAutomationPeer.FromElement(this) ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.MostRecent, Strings.Get(key), key);

        await Task.Delay(ToastDuration);
        if (generation != _toastGeneration) return;

        AppliedToast.Opacity = 0;
        // Waits 300 ms after setting opacity to zero before collapsing; a newer toast started in
        // that window keeps the element visible.
        await Task.Delay(TimeSpan.FromMilliseconds(300));
        if (generation == _toastGeneration) AppliedToast.Visibility = Visibility.Collapsed;
    }

    private async void OnCheckForUpdates(object sender, RoutedEventArgs e)
    {
        var prompts = App.Current?.Prompts;
        if (prompts == null) return;

        // Disabled for the whole check so repeated clicks cannot start overlapping requests;
        // finally re-enables it even if the check throws.
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatus.Text = Strings.Get(ResourceKeys.rY());
        try
        {
            UpdateStatus.Text = await prompts.CheckNowAsync();
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private async void OnSendDebugLog(object sender, RoutedEventArgs e)
    {
        var app = App.Current;
        if (app == null) return;

        DebugLogSendButton.IsEnabled = false;
        try
        {
            var result = await DebugLogSender.SendAsync(ViewModel.Settings, app.Home, app.Account.IsPremium);
            // Results other than the three listed map to null, and no dialog is shown for them.
            string? message = result switch
            {
                DebugLogSendResult.Empty => Strings.Get(ResourceKeys.SE()),
                DebugLogSendResult.Saved => Strings.Format(ResourceKeys.Se(), DebugLogSender.SavedPath, ResourceKeys.hn()),
                DebugLogSendResult.Failed => Strings.Get(ResourceKeys.SF()),
                _ => null
            };
            if (message == null || XamlRoot == null) return;

            var dialog = HostDialogs.CreateDialog(this, Strings.Get(ResourceKeys.Sf()));
            dialog.Content = PremiumUi.Text(message, ResourceKeys.eD(), true);
            dialog.CloseButtonText = Strings.Get(ResourceKeys.SG());
            dialog.DefaultButton = ContentDialogButton.Close;
            await dialog.ShowAsync();
        }
        finally
        {
            DebugLogSendButton.IsEnabled = true;
            // Sending can change what is on disk, so the status and action visibility are
            // recomputed whatever the outcome.
            UpdateDebugLogState();
        }
    }

    private async void OnClearDebugLog(object sender, RoutedEventArgs e)
    {
        var app = App.Current;
        if (app == null || XamlRoot == null) return;

        var confirmation = HostDialogs.CreateDialog(this, Strings.Get(ResourceKeys.ry()));
        confirmation.Content = PremiumUi.Text(Strings.Get(ResourceKeys.rZ()), ResourceKeys.eD(), true);
        confirmation.PrimaryButtonText = Strings.Get(ResourceKeys.Hx());
        confirmation.CloseButtonText = Strings.Get(ResourceKeys.EB());
        // Defaulting to Close means pressing Enter cancels instead of deleting.
        confirmation.DefaultButton = ContentDialogButton.Close;
        if ((await confirmation.ShowAsync()) != ContentDialogResult.Primary) return;

        DebugLogClearButton.IsEnabled = false;
        try
        {
            // The success toast appears only when the service reply reports Deleted; I/O errors
            // and timeouts are swallowed and leave the page as it was.
            if (await app.Service.ClearDebugLogAsync() is DebugLogClearedMessage { Deleted: true })
                ShowAppliedToast(ResourceKeys.rz());
        }
        catch (Exception exception) when (exception is IOException or TimeoutException) { }
        finally
        {
            DebugLogClearButton.IsEnabled = true;
            UpdateDebugLogState();
        }
    }

    private async void OnDebugLogChanged(object sender, RoutedEventArgs e)
    {
        if (_settingDebugSwitch) return;

        var settings = ViewModel.Settings;
        // Turning off needs no consent: the setting is cleared and logged only if it was actually
        // on.
        if (!DebugLogSwitch.IsOn)
        {
            if (settings.DebugLog)
            {
                settings.DebugLog = false;
                Analytics.Log(ResourceKeys.Sa(), (ResourceKeys.KM(), ResourceKeys.FM()));
            }

            UpdateDebugLogState();
            return;
        }
        // Already enabled with the switch on means the switch is just catching up with the
        // setting, so nothing is asked.
        if (settings.DebugLog) return;

        // The switch has already flipped on by the time this event fires: put it back
        // until the user has actually read the consent dialog.
        SetDebugSwitch(false);
        if (await ConfirmDebugLogAsync())
        {
            settings.DebugLog = true;
            SetDebugSwitch(true);
            Analytics.Log(ResourceKeys.Sa(), (ResourceKeys.KM(), ResourceKeys.Fm()));
        }

        UpdateDebugLogState();
    }

    /// <summary>
    /// Two-step consent: the first dialog states the size cap, the second asks for explicit
    /// confirmation. Cancelling either one, or having no XamlRoot, returns false.
    /// </summary>
    private async Task<bool> ConfirmDebugLogAsync()
    {
        if (XamlRoot == null) return false;

        var dialog = HostDialogs.CreateDialog(this, Strings.Get(ResourceKeys.rV()));
        dialog.Content = PremiumUi.Text(Strings.Format(ResourceKeys.rv(), FormatByteSize(DebugLogCapBytes)), ResourceKeys.eD(), true);
        dialog.PrimaryButtonText = Strings.Get(ResourceKeys.rW());
        dialog.CloseButtonText = Strings.Get(ResourceKeys.EB());
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;

        var confirmation = HostDialogs.CreateDialog(this, Strings.Get(ResourceKeys.rw()));
        confirmation.Content = PremiumUi.Text(Strings.Get(ResourceKeys.rX()), ResourceKeys.eD(), true);
        confirmation.PrimaryButtonText = Strings.Get(ResourceKeys.rx());
        confirmation.CloseButtonText = Strings.Get(ResourceKeys.EB());
        // The final confirmation defaults to Close, and its primary button gets a custom
        // background with white text.
        confirmation.DefaultButton = ContentDialogButton.Close;
        var primaryStyle = new Style(typeof(Button));
        primaryStyle.Setters.Add(new Setter(Control.BackgroundProperty, PremiumUi.Brush(ResourceKeys.dZ())));
        primaryStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.White)));
        confirmation.PrimaryButtonStyle = primaryStyle;
        return await confirmation.ShowAsync() == ContentDialogResult.Primary;
    }

    private void SetDebugSwitch(bool isOn)
    {
        // The flag is true only for the duration of the assignment, so a Toggled event raised by
        // it is ignored.
        _settingDebugSwitch = true;
        DebugLogSwitch.IsOn = isOn;
        _settingDebugSwitch = false;
    }
}
