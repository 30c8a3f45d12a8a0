/*
 * Keeps the home page's visual state and idle pulse animation in step with the shared home view
 * model. OnLoaded subscribes to the view model, the settings and the main window's visibility
 * events, and OnUnloaded detaches the same handlers; each handler funnels into UpdateState or
 * RefreshPulse. RefreshPulse weighs the loaded flag, an idle state, window visibility and the
 * system animation setting, and starts or stops the IdlePulse storyboard only when that outcome
 * changes. The click handlers switch to other tabs or pages.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;
using RalmeRo.App.Services;
using RalmeRo.App.ViewModels;

namespace RalmeRo.App.Views
{
    public sealed partial class HomePage : Page
    {
        public HomePage()
        {
            // Construction throws when no app instance is running, so ViewModel is never null
            // afterwards.
            ViewModel = App.Current?.Home
                ?? throw new InvalidOperationException("App is not running");
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public HomeViewModel ViewModel { get; }

        private bool _loaded;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.PropertyChanged += OnVMPropertyChanged;
            // The first state is applied without transitions so the page appears already in place.
            UpdateState(animated: false);
            var settings = App.Current?.Settings;
            if (settings != null) settings.PropertyChanged += OnSettingsChanged;
            UpdateDebugChip();
            var win = App.Current?.MainWindowInstance;
            if (win != null)
            {
                win.VisibilityChanged += OnWindowVisibilityChanged;
                win.AppWindow.Changed += OnAppWindowChanged;
            }
            // Both flags are set before RefreshPulse, which reads them; visibility is seeded from
            // the app because window events before loading were not observed.
            _loaded = true;
            _windowShown = App.Current?.IsWindowVisible ?? false;
            RefreshPulse();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the flag first makes RefreshPulse treat the page as not idle, stopping a
            // running storyboard and resetting the scale and ring.
            _loaded = false;
            RefreshPulse();
            var win = App.Current?.MainWindowInstance;
            if (win != null)
            {
                win.VisibilityChanged -= OnWindowVisibilityChanged;
                win.AppWindow.Changed -= OnAppWindowChanged;
            }
            ViewModel.PropertyChanged -= OnVMPropertyChanged;
            var settings = App.Current?.Settings;
            if (settings != null) settings.PropertyChanged -= OnSettingsChanged;
        }

        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppSettings.DebugLog)) UpdateDebugChip();
        }

        private void UpdateDebugChip()
        {
            DebugLogChip.Visibility = App.Current?.Settings.DebugLog == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDebugLogClick(object sender, RoutedEventArgs e)
        {
            // The diagnostics request is made before the tab switch.
            SettingsPage.RequestDiagnostics();
            App.Current?.MainWindowInstance?.ShowTab("settings");
        }

        private void OnVMPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var name = e.PropertyName;
            if (name == nameof(HomeViewModel.State) || name == nameof(HomeViewModel.Condition))
                UpdateState(animated: true);
        }

        private void UpdateState(bool animated)
        {
            // Maps view model state to a named visual state, e.g. On with a non-null Condition
            // gives "OnCondition", Stopping gives "Busy", and Paused or Off fall through to "Off".
            string visual = ViewModel.State switch
            {
                HomeState.On => ViewModel.Condition != null ? "OnCondition" : "On",
                HomeState.Connecting or HomeState.Stopping => "Busy",
                HomeState.Error or HomeState.ServiceUnavailable => "Error",
                _ => "Off",
            };
            VisualStateManager.GoToState(this, visual, animated);
            RefreshPulse();
        }

        private bool _pulsing;
        private bool _windowShown;

        private void OnWindowVisibilityChanged(object sender, WindowVisibilityChangedEventArgs e)
        {
            _windowShown = e.Visible;
            RefreshPulse();
        }

        private void OnAppWindowChanged(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs e)
        {
            if (e.DidVisibilityChange)
            {
                _windowShown = sender.IsVisible;
                RefreshPulse();
            }
        }

        /// <summary>
        /// Example: state Error, page loaded, window hidden gives show false, so the pulse stops
        /// and the static scale and ring reset to 1.0 and 0.0.
        /// </summary>
        private void RefreshPulse()
        {
            // Paused counts as idle here even though UpdateState draws it as "Off".
            bool idle = _loaded && ViewModel.State switch
            {
                HomeState.Off or HomeState.Paused or HomeState.Error => true,
                _ => false,
            };
            bool show = idle && _windowShown && AnimationsEnabled();
            var pulse = (Storyboard)Resources["IdlePulse"];
            // _pulsing records whether Begin was last called, so the storyboard is started or
            // stopped only on a change.
            if (show && !_pulsing) pulse.Begin();
            else if (!show && _pulsing) pulse.Stop();
            _pulsing = show;
            if (!show)
            {
                // With animations turned off, an idle page shows a static cue instead: scale 1.06
                // and ring opacity 0.45.
                bool attention = idle && !AnimationsEnabled();
                AttentionScale.ScaleX = AttentionScale.ScaleY = attention ? 1.06 : 1.0;
                AttentionRing.Opacity = attention ? 0.45 : 0.0;
            }
        }

        private static bool AnimationsEnabled()
        {
            // If UISettings cannot be created or read, animations are treated as enabled.
            try { return new UISettings().AnimationsEnabled; }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException || e is InvalidCastException) { return true; }
        }

        private void OnSpeedClick(object sender, RoutedEventArgs e)
            => App.Current?.ShowLearnPage();

        private void OnWarningClick(object sender, RoutedEventArgs e)
            => App.Current?.MainWindowInstance?.ShowTab("requester");

        private void GoSettings(object sender, RoutedEventArgs e)
            => App.Current?.MainWindowInstance?.ShowTab("settings");
    }
}
