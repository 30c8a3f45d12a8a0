/*
 * Runs a four-page first-run walkthrough in a ContentDialog and commits whatever the user set on
 * its third page. It first collects the current values: Scam Shield status from the service with a
 * two-second limit, request recording from settings, and the two startup options. These go into
 * one OnboardingChoices object, which the setup page's toggles then edit. Render swaps the page
 * content on each primary click until the dialog closes. After that the run is marked done and
 * saved, changed settings are applied, and telemetry is logged. A failed Scam Shield enable is
 * kept in a static flag until TakeScamFailed reads and clears it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RalmeRo.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using RalmeRo.App.Views;
using RalmeRo.App.Controls;
using RalmeRo.App.Services.Plugins;
using RalmeRo.Contracts;
using Application = Microsoft.UI.Xaml.Application;

namespace App.Theming;

/// <summary>A short first-run walkthrough of four pages; the third lets the user pick the optional
/// extras (Scam Shield, request recording, protection at startup, open at login).</summary>
internal static class Onboarding
{
    /// <summary>
    /// Drives last-page detection, the page-advance limit and the number of progress dots.
    /// </summary>
    private const int Pages = 4;
    /// <summary>
    /// Zero-based, so the setup page is the third of the four.
    /// </summary>
    private const int SetupPage = 2;
    /// <summary>
    /// Static, so it outlives the dialog; SetScamShieldAsync sets it and TakeScamFailed clears it.
    /// </summary>
    private static bool s_scamFailed;

    /// <summary>
    /// Comparing with true means only an explicit true counts as done.
    /// </summary>
    public static bool IsOnboardingDone(AppState state) => state.Data.OnboardingDone == true;

    /// <summary>
    /// Read-and-clear: only the first caller after a failed enable sees true.
    /// </summary>
    public static bool TakeScamFailed()
    {
        var failed = s_scamFailed;
        s_scamFailed = false;
        return failed;
    }

    public static async Task ShowOnboardingAsync(XamlRoot root, ElementTheme theme, AppState state)
    {
        var app = RalmeRo.App.App.Current;
        var service = app?.Service;
        var scamShieldOn = false;
        // Status is asked for only when connected; otherwise, or on a non-status reply, Scam
        // Shield starts as off.
        if (service is { IsConnected: true })
        {
            try
            {
                // Bounds the wait so the walkthrough opens even if the service is slow;
                // cancellation lands in the filter below.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                if (await service.PluginStatusAsync(PluginIds.Scam, timeout.Token) is PluginStatusMessage current)
                {
                    scamShieldOn = current.Enabled;
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) { }
        }

        // ScamWas is a snapshot, so the service is only called later if the user actually flips
        // the toggle.
        var choices = new OnboardingChoices
        {
            Scam = scamShieldOn,
            ScamWas = scamShieldOn,
            Record = app?.Settings.RequesterLog ?? false,
            Startup = app?.Startup.ProtectionAtStartup ?? false,
            StartupKnown = app?.Startup.ProtectionAtStartupKnown ?? false,
            Login = app?.Startup.OpenAtLogin ?? false,
        };

        // Captured by both Render and the click handler, which share and advance it.
        int page = 0;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = theme,
            FlowDirection = AppLanguage.FlowDirection,
            PrimaryButtonText = Strings.Get("RenameContinue"),
            CloseButtonText = Strings.Get("OnboardingSkip"),
            DefaultButton = ContentDialogButton.Primary,
        };

        dialog.Resources["ContentDialogMaxWidth"] = 520d;
        // Overrides the button brushes for the rest, pointer-over and pressed states before the
        // dialog is shown.
        foreach (var stateSuffix in new[] { "", "PointerOver", "Pressed" })
        {
            dialog.Resources["ContentDialogButtonBackground" + stateSuffix] = PremiumUi.Brush(ThemeTokens.Surface);
            dialog.Resources["ContentDialogButtonForeground" + stateSuffix] = PremiumUi.Brush("GmOnSurface");
            dialog.Resources["ContentDialogButtonBorderBrush" + stateSuffix] = PremiumUi.Brush(ThemeTokens.Surface);
        }

        // Set only when Finish is pressed on the last page; Skip or any other close leaves it
        // false.
        var finished = false;
        void Render()
        {
            // Seen is set on rendering, so skipping on page three or four still applies the
            // presets or edits.
            if (page == SetupPage)
            {
                choices.Seen = true;
            }
            dialog.Content = page == SetupPage ? BuildSetupPage(choices) : BuildPlainPage(page);
            var last = page == Pages - 1;
            dialog.PrimaryButtonText = Strings.Get(last ? "OnboardingFinish" : "RenameContinue");
            // An empty close text makes ContentDialog hide that button, leaving only Finish on the
            // last page.
            dialog.CloseButtonText = last ? "" : Strings.Get("OnboardingSkip");
            // Logged one-based: page index 2 is logged as "3".
            Analytics.Log(TelEvents.InventoryOnboardingViewed, (TelEvents.PageParam, (page + 1).ToString(CultureInfo.InvariantCulture)));
        }
        dialog.PrimaryButtonClick += (_, e) =>
        {
            // Cancelling keeps the dialog open while advancing; on the last page the click is let
            // through and closes it.
            if (page < Pages - 1)
            {
                e.Cancel = true;
                page++;
                Render();
            }
            else
            {
                finished = true;
            }
        };
        Render();
        // Captured before showing so that screen can be restored with focus once the dialog
        // closes.
        var screen = Analytics.CurrentScreen;
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { return; }
        // Marked done whether the user finished or skipped.
        state.Data.OnboardingDone = true;
        state.Save();
        if (choices.Seen && app is not null)
        {
            ApplyChoices(app, choices);
            // ApplyChoices does not cover Scam Shield; it goes through the service, and only when
            // changed.
            if (choices.Scam != choices.ScamWas)
            {
                await SetScamShieldAsync(app.Service, choices.Scam);
            }
        }
        // All four values are logged even when the setup page was never seen, in which case they
        // are the starting values.
        Analytics.Log(TelEvents.InventoryOnboardingCompleted,
            (TelEvents.OutcomeKey, finished ? TelEvents.Disable : TelEvents.Enable),
            (TelEvents.AddonScamShield, OnOff(choices.Scam)),
            (TelEvents.SettingRecord, OnOff(choices.Record)),
            (TelEvents.SettingStartup, OnOff(choices.Startup)),
            (TelEvents.SettingLogin, OnOff(choices.Login)));
        if (screen is not null)
        {
            Analytics.Screen(screen, focus: true);
        }
    }

    private static string OnOff(bool on) => on ? TelEvents.Enable : TelEvents.Disable;

    /// <summary>Commits the choices made on the setup page. Only called when that page was shown, so a
    /// walkthrough skipped before it does not overwrite the user's saved settings.</summary>
    private static void ApplyChoices(RalmeRo.App.App app, OnboardingChoices c)
    {
        // Each setting is written only when it differs from the current one.
        if (app.Settings.RequesterLog != c.Record)
        {
            app.Settings.RequesterLog = c.Record;
        }
        // Protection at startup is written only when its state was known, matching the disabled
        // toggle.
        if (c.StartupKnown && app.Startup.ProtectionAtStartup != c.Startup)
        {
            app.Startup.ProtectionAtStartup = c.Startup;
        }
        if (app.Startup.OpenAtLogin != c.Login)
        {
            app.Startup.OpenAtLogin = c.Login;
        }
    }

    /// <summary>Applies the Scam Shield choice and checks the reply; a failed enable is remembered.</summary>
    private static async Task SetScamShieldAsync(ServiceClient? client, bool on)
    {
        // Stays false when the call throws or the reply is not a PluginStatusMessage.
        var succeeded = false;
        try
        {
            var status = await client!.PluginSetAsync(PluginIds.Scam, on);
            if (status is PluginStatusMessage applied)
            {
                // An enable counts only if reported enabled with a successful compile; a disable
                // counts if reported not enabled. For example, on=true with Enabled true but a
                // failed compile is a failure.
                succeeded = on
                    ? (applied.Enabled && PluginState.CompileSucceeded(applied.Compile))
                    : !applied.Enabled;
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or InvalidOperationException) { }
        // Only a confirmed change is logged.
        if (succeeded)
        {
            Analytics.Log(TelEvents.PluginEvent, (TelEvents.PluginIdentifier,
                PluginCatalog.AnalyticsName(PluginIds.Scam) ?? TelEvents.AddonScamShield),
                (TelEvents.State, on ? TelEvents.Enable : TelEvents.Disable));
        }
        else if (on)
        {
            s_scamFailed = true;
        }
    }

    // Setup page: the four optional extras, preset to their current values.
    private static StackPanel BuildSetupPage(OnboardingChoices c)
    {
        // Same MinHeight as the plain pages, so the dialog keeps its height while paging.
        var panel = new StackPanel { Spacing = 12, MinHeight = 380 };
        var title = PremiumUi.Text(Strings.Get("OnboardingSetupTitle"), ThemeTokens.TextStrong, true);
        title.FontSize = 20;
        panel.Children.Add(title);
        panel.Children.Add(PremiumUi.Text(Strings.Get("OnboardingSetupLead"), ThemeTokens.TextMuted, true));
        // Each toggle writes straight into the shared choices; nothing is applied until the dialog
        // closes.
        panel.Children.Add(Toggle("OnboardingScamShield", "OnboardingScamShieldBody", c.Scam, v => c.Scam = v, enabled: true));
        panel.Children.Add(Toggle("Settings_RecordRequests", "Settings_RecordRequestsBody", c.Record, v => c.Record = v, enabled: true));
        // When the startup state is unknown the switch is shown but cannot be changed.
        panel.Children.Add(Toggle("OnboardingProtectionStartup", "OnboardingProtectionStartupBody", c.Startup, v => c.Startup = v, enabled: c.StartupKnown));
        panel.Children.Add(Toggle("SettingsOpenAtLogin", "SettingsOpenAtLoginBody", c.Login, v => c.Login = v, enabled: true));
        panel.Children.Add(PremiumUi.Text(Strings.Get("OnboardingSetupReplay"), ThemeTokens.TextDim, true));
        panel.Children.Add(Dots(SetupPage));
        return panel;
    }

    /// <summary>
    /// Builds one labelled switch row: text stretches in the first column, the switch sits in an
    /// auto-width second column.
    /// </summary>
    private static Grid Toggle(string nameKey, string bodyKey, bool on, Action<bool> changed, bool enabled = true)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 2 };
        var title = Strings.Get(nameKey);
        text.Children.Add(PremiumUi.Text(title, ThemeTokens.TextDim, true));
        text.Children.Add(PremiumUi.Text(Strings.Get(bodyKey), ThemeTokens.TextDim, true));
        grid.Children.Add(text);
        // Empty on/off content hides the switch's own labels, so the row title is set as its
        // automation name.
        var toggle = new ToggleSwitch { IsOn = on, IsEnabled = enabled, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(toggle, title);
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    // Pages 1, 2 and 4: a graphic beside its explanation.
    private static StackPanel BuildPlainPage(int index)
    {
        var panel = new StackPanel { Spacing = 14, MinHeight = 380 };
        // Index 0 and 1 have their own graphics; any other index, in practice 3, gets the closing
        // graphic.
        var graphic = index switch { 0 => OnboardingGraphics.Onboarding_Menu, 1 => OnboardingGraphics.Onboarding_Connect, _ => OnboardingGraphics.Onboarding_Done };
        // The last page's graphic is held narrower, at 240 instead of 460.
        panel.Children.Add(new GraphicView { Graphic = graphic, Zoomable = false, MaxHeight = 200, MaxWidth = index == 3 ? 240 : 460, HorizontalAlignment = HorizontalAlignment.Center });
        var titleKey = index switch { 0 => "OnboardingTrayTitle", 1 => "OnboardingTogglesTitle", _ => "OnboardingReadyTitle" };
        var title = PremiumUi.Text(Strings.Get(titleKey), ThemeTokens.TextStrong, true);
        title.FontSize = 20;
        panel.Children.Add(title);
        // Page two explains with two glyph rows instead of one lead paragraph.
        if (index == 1)
        {
            panel.Children.Add(Row(OnboardingGraphics.ShowPlugins, ThemeTokens.Surface, Strings.Get("OnboardingTogglesGreen")));
            panel.Children.Add(Row(OnboardingGraphics.GraphicRefresh, UiColors.TextMuted, Strings.Get("OnboardingTogglesRestart")));
        }
        else
        {
            // Reached for index 0 and 3, so anything but 0 takes the closing text.
            var lead = Strings.Get(index == 0 ? "OnboardingTrayBody" : "OnboardingReadyBody");
            panel.Children.Add(PremiumUi.Text(lead, ThemeTokens.TextMuted, true));
        }
        panel.Children.Add(Dots(index));
        return panel;
    }

    /// <summary>An inline glyph-and-text line.</summary>
    private static Grid Row(string glyph, string color, string text)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The top margin nudges the glyph down to line up with the first text line.
        grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16, Foreground = PremiumUi.Brush(color), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        var label = PremiumUi.Text(text, ThemeTokens.TextMuted, true);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>
    /// Draws one dot per page, with the current one as a wider 18-unit pill in the accent color.
    /// </summary>
    private static StackPanel Dots(int current)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        for (var i = 0; i < Pages; i++)
        {
            row.Children.Add(new Ellipse { Width = i == current ? 18 : 7, Height = 7, Fill = PremiumUi.Brush(i == current ? ThemeTokens.IconAccentBlue : ThemeTokens.Track) });
        }
        // Gives screen readers a position such as "3 / 4" for current index 2.
        AutomationProperties.SetName(row, $"{current + 1} / {Pages}");
        return row;
    }

    /// <summary>What the user chose on the walkthrough's setup page, committed once at the end.</summary>
    private sealed class OnboardingChoices
    {
        /// <summary>
        /// Scam, Record, Startup and Login are edited by the toggles; ScamWas and StartupKnown are
        /// init-only snapshots from before the dialog.
        /// </summary>
        public bool Scam { get; set; }
        public bool ScamWas { get; init; }
        public bool Record { get; set; }
        public bool Startup { get; set; }
        public bool StartupKnown { get; init; }
        public bool Login { get; set; }
        /// <summary>
        /// Set once the setup page has been rendered; it gates whether any choice is committed.
        /// </summary>
        public bool Seen { get; set; }
    }
}
