/*
 * Shows the application logo above a small website link and switches the logo image to match the
 * element's current theme. The constructor sets no image source; UpdateLogo builds it on Loaded
 * and again on every ActualThemeChanged. It picks the dark asset only when ActualTheme is Dark.
 * LogoHeight reads and writes the image height directly, starting from 26.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalmeRo.App.Services;
using RalmeRo.App.ViewModels;

namespace RalmeRo.App.Controls;

/// <summary>
/// Theme-aware logo with a website link below it.
/// </summary>
public sealed class LogoView : UserControl
{
    private readonly Image _image;
    private readonly HyperlinkButton _website;

    public LogoView()
    {
        _image = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            FlowDirection = FlowDirection.LeftToRight
        };

        _website = new HyperlinkButton
        {
            Content = Strings.Get("Settings.WebsiteText"),
            NavigateUri = SettingsViewModel.WebsiteUri,
            Padding = new Thickness(0),
            MinHeight = 0,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        HorizontalAlignment = HorizontalAlignment.Left;
        // The control is announced under the application title. The image is moved to the raw
        // accessibility view so it is not read out separately.
        AutomationProperties.SetName(this, Strings.Get("App.Title"));
        AutomationProperties.SetAccessibilityView(_image, AccessibilityView.Raw);

        const double LogoHeightDefault = 26;
        _image.Height = LogoHeightDefault;
        // The secondary text brush is looked up once here and does not change afterward.
        _website.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

        var stack = new StackPanel { Spacing = 0 };
        stack.Children.Add(_image);
        stack.Children.Add(_website);
        Content = stack;

        ActualThemeChanged += OnActualThemeChanged;
        Loaded += OnLoaded;
    }

    public double LogoHeight
    {
        get => _image.Height;
        set => _image.Height = value;
    }

    /// <summary>
    /// Each call creates a new BitmapImage. The asset file name is appended directly to the package
    /// root string to form the URI.
    /// </summary>
    private void UpdateLogo()
    {
        // The dark asset is used in dark theme; default and light use the regular one.
        var asset = ActualTheme == ElementTheme.Dark
            ? Assets.LogoDarkFileName
            : Assets.LogoFileName;
        _image.Source = new BitmapImage(new Uri(AppIdentity.PackageRootUri + asset));
    }

    private void OnActualThemeChanged(FrameworkElement sender, object args) => UpdateLogo();
    /// <summary>
    /// Setting the source on Loaded as well as on theme change makes the first image appear even if
    /// the theme never changes.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => UpdateLogo();
}
