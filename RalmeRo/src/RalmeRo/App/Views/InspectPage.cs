/*
 * Hosts a page that takes its view model from the running app, runs the view model's command when
 * Enter is pressed, and styles two comparison cards by whether each case opens. The page listens
 * for view model changes only while loaded, and each relevant change restyles both cards together.
 */
using System;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.System;

namespace RalmeRo.App.Views;

public sealed partial class InspectPage : Page
{
    public InspectPage()
    {
        // Construction throws if the app or its Inspect view model is absent, so ViewModel is
        // never null afterwards.
        ViewModel = App.Current?.Inspect
            ?? throw new InvalidOperationException(Resources2.ResourceKeys.Eq());
        this.InitializeComponent();

        // Subscribing on Loaded and unsubscribing on Unloaded ties the handler to the page's time
        // in the visual tree, and the first restyle picks up state set before loading.
        Loaded += (_, _) =>
        {
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            UpdateComparisonStyle();
        };

        Unloaded += (_, _) => ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    public InspectViewModel ViewModel { get; }

    private void OnUrlKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter is left unhandled when the command cannot run, so the key keeps routing.
        if (e.Key != VirtualKey.Enter || !ViewModel.RunCommand.CanExecute(null))
            return;

        e.Handled = true;
        ViewModel.RunCommand.Execute(null);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only these two property names trigger a restyle; other changes are ignored.
        if (args.PropertyName == Resources2.ResourceKeys.eS() || args.PropertyName == Resources2.ResourceKeys.es())
            UpdateComparisonStyle();
    }

    private void UpdateComparisonStyle()
    {
        ApplyStyle(BeforeCard, BeforeTagBorder, BeforeTagText, ViewModel.OpensWithout);
        ApplyStyle(AfterCard, AfterTagBorder, AfterTagText, ViewModel.OpensWith);
    }

    private static void ApplyStyle(Border card, Border tagBorder, TextBlock tagText, bool opens)
    {
        card.Style = (Style)Application.Current.Resources[opens ? Resources2.ResourceKeys.et() : Resources2.ResourceKeys.eT()];
        var accent = opens ? ThemePalette.MintDeepColor : ThemePalette.DangerColor;
        // The tag background is the accent at 14% opacity, while the text uses the full-strength
        // brush.
        tagBorder.Background = new SolidColorBrush(accent) { Opacity = 0.14 };
        tagText.Foreground = opens ? ThemePalette.MintDeep : ThemePalette.Danger;
    }
}
