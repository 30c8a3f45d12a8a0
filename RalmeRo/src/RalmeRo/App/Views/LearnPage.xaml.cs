/*
 * Builds the learn page entirely in code: a back row that returns to the home page, then a
 * centered hero section, then four bordered sections in a fixed order, each headed by Header and
 * filled with diagrams, graphics or tip text. Every piece is appended to Column, so BuildContent
 * runs only after InitializeComponent.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using App.Theming;
using RalmeRo.App.Controls;
using RalmeRo.App.Services;

namespace RalmeRo.App.Views;

public sealed partial class LearnPage : Page
{
    public LearnPage()
    {
        InitializeComponent();
        BuildContent();
    }

    private void BuildContent()
    {
        var backPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var backButton = UiFactory.CreateIconButton("\uE72B", Strings.Get("learnBackA11yName"), 16);
        // Mirroring is applied only when the button's content is a FontIcon, so the glyph flips in
        // right-to-left layouts; any other content is left unchanged.
        if (backButton.Content is FontIcon icon) icon.MirroredWhenRightToLeft = true;
        // The null-conditional call makes the click do nothing when App.Current is null.
        backButton.Click += delegate { App.Current?.ShowHomePage(); };
        backPanel.Children.Add(backButton);
        var backText = PremiumUi.Text(Strings.Get("learnBackText", null), "CaptionSmall", false);
        // Centering vertically lines the caption up with the icon button in the horizontal row.
        backText.VerticalAlignment = VerticalAlignment.Center;
        backPanel.Children.Add(backText);
        Column.Children.Add(backPanel);

        var heroStack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        // The hero graphic is fixed at no more than 260 wide and cannot be zoomed, unlike the
        // section graphics further down, which keep their defaults.
        heroStack.Children.Add(new GraphicView
        {
            Graphic = "MiniPcGuide",
            Zoomable = false,
            MaxWidth = 260,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var heroHeader = Header("learnHero", "Hero");
        // Header builds a horizontal panel with no alignment set, so the hero overrides it here to
        // sit centered under the graphic.
        heroHeader.HorizontalAlignment = HorizontalAlignment.Center;
        heroStack.Children.Add(heroHeader);
        // The hero border takes the Section style directly, while the later sections go through
        // WrapInBorder.
        Column.Children.Add(new Border { Style = UiFactory.LoadStyle("Section"), Child = heroStack });

        var whyStack = new StackPanel { Spacing = 10 };
        whyStack.Children.Add(Header("learnWhy", "Why"));
        whyStack.Children.Add(new RouteFlowDiagram());
        Column.Children.Add(UiFactory.WrapInBorder(whyStack));

        var exceptionStack = new StackPanel { Spacing = 10 };
        exceptionStack.Children.Add(Header("learnException", "Exception"));
        exceptionStack.Children.Add(new HostFlowDiagram());
        exceptionStack.Children.Add(PremiumUi.Text(Strings.Get("learnExceptionTip", null), "BodySmall", true));
        Column.Children.Add(UiFactory.WrapInBorder(exceptionStack));

        var portalStack = new StackPanel { Spacing = 10 };
        portalStack.Children.Add(Header("learnPortal", "Did"));
        portalStack.Children.Add(new GraphicView { Graphic = "PathFix" });
        Column.Children.Add(UiFactory.WrapInBorder(portalStack));

        var detailsStack = new StackPanel { Spacing = 10 };
        detailsStack.Children.Add(Header("learnDetails", "Verify"));
        detailsStack.Children.Add(new GraphicView { Graphic = "SystemDnsAnswers" });
        detailsStack.Children.Add(new GraphicView { Graphic = "WindowsPath" });
        Column.Children.Add(UiFactory.WrapInBorder(detailsStack));
    }

    /// <summary>
    /// Both key and tipKey are resolved through Strings.Get.
    /// </summary>
    private static StackPanel Header(string key, string tipKey)
    {
        // The title is looked up once and reused for both the visible heading and the flyout
        // button.
        var title = Strings.Get(key, null);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var heading = PremiumUi.Text(title, "SubsectionTitle", true);
        heading.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(heading);
        // The info button gets the heading text together with the string looked up by
        // tipKey. Each tipKey is a second lookup key, not displayed text.
        panel.Children.Add(UiFactory.CreateFlyoutButton(title, Strings.Get(tipKey, null)));
        return panel;
    }
}
