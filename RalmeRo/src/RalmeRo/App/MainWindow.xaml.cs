/*
 * Hosts the app's main window, which is a custom title bar over a NavigationView whose selected
 * item decides which page a content Frame shows. Selection changes go through OnSelectionChanged,
 * which maps the item's tag to a page type with PageFor and records an analytics screen. Item
 * invocations handle the Home, Rules, Premium and Upgrade items, which need extra behaviour. The
 * public Show* methods let other code switch tabs or open sub-pages while a nav item stays
 * selected. Account changes re-run RefreshNav, and closing the window hides it unless the app is
 * quitting.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using RalmeRo.App.Services;
using RalmeRo.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Runtime.InteropServices;
using System.Linq;
using App.Theming;
using Windows.Graphics;
using WinRT;
using WinRT.Interop;
using Hosts = RalmeRo.App.Services.Hosts;

namespace RalmeRo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Window size in device-independent pixels. The constructor multiplies it by the window's DPI
    /// scale, because AppWindow.Resize takes physical pixels. At 144 DPI the scale is 1.5, so the
    /// window becomes 1140x1230.
    /// </summary>
    private const int WidthDip = 760;
    private const int HeightDip = 820;

    /// <summary>
    /// Tags compared with the nav items' Tag strings in ShowTab, PageFor and OnSelectionChanged. A
    /// tag that matches none of them falls back to Home.
    /// </summary>
    private const string RequesterTag = InternalNames.RequesterTag;
    private const string PluginsTag = "plugins";
    private const string AccountTag = "account";
    private const string RulesTag = "rules";
    private const string InspectTag = "inspect";
    private const string SettingsTag = "settings";

    /// <summary>
    /// Set by the Activated handler to whether the last activation state was anything other than
    /// Deactivated.
    /// </summary>
    private bool _isInFront;

    public bool IsInFront
    {
        // The visibility check keeps a hidden window from reporting itself in front when its last
        // activation state was still active.
        get => _isInFront && AppWindow.IsVisible;
        private set => _isInFront = value;
    }

    public bool IsHomeShown => ContentFrame.CurrentSourcePageType == typeof(HomePage);

    /// <summary>
    /// The window's XamlRoot, used as host for dialogs.
    /// </summary>
    public XamlRoot? DialogRoot => RootGrid.XamlRoot;

    /// <summary>
    /// Returns the DPI of the window's HWND, where 96 means 100% scaling.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    public MainWindow()
    {
        InitializeComponent();
        // Apply the active UI language's flow direction.
        // Setting it on RootGrid propagates down through the Frame + every
        // page + every control in the visual tree.
        RootGrid.FlowDirection = AppLanguage.FlowDirection;
        Title = Strings.Get(StringIds.AppName);
        AppTitleText.Text = Title;
        // Content extends into the title bar and AppTitleBar becomes the drag region. The
        // transparent caption button backgrounds let the custom bar show behind them.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        var dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        var scale = dpi / 96.0; // DIP-to-pixel scale
        // Guards against a zero DPI, which would otherwise resize the window to 0x0.
        if (scale <= 0) scale = 1;
        AppWindow.Resize(new SizeInt32((int)(WidthDip * scale), (int)(HeightDip * scale)));

        NavHome.Content = Strings.Get(StringIds.NavHome);
        NavRequester.Content = Strings.Get(StringIds.NavRequester);
        NavRules.Content = Strings.Get(StringIds.NavRules);
        NavInspect.Content = Strings.Get(StringIds.NavInspect);
        NavPlugins.Content = Strings.Get(StringIds.NavPlugins);
        NavAccount.Content = Strings.Get(StringIds.NavAccount);
        NavSettings.Content = Strings.Get(StringIds.NavSettings);

        // Sets the starting tab. The page shown follows the selection change through
        // OnSelectionChanged.
        Nav.SelectedItem = NavHome;

        // The subscription happens only if an account exists at construction. Without an account,
        // RefreshNav collapses both the Premium and Upgrade items.
        if (App.Current?.Account is { } account)
            account.Changed += OnAccountChanged;
        RefreshNav();

        // Hide instead of close, unless the app is quitting.
        AppWindow.Closing += (s, e) =>
        {
            // While the app isn't quitting, the close is cancelled and the window is only hidden.
            // If App.Current is null, the pattern fails and the window closes normally.
            if (App.Current is { IsQuitting: false })
            {
                e.Cancel = true;
                AppWindow.Hide();
            }
        };

        Activated += (s, e) => IsInFront = e.WindowActivationState != WindowActivationState.Deactivated;
    }

    private void OnAccountChanged(object? _, EventArgs e) => RefreshNav();

    /// <summary>
    /// Shows the entitlement-driven nav items: Premium for entitled
    /// users, Upgrade when the server offers it.
    /// </summary>
    private void RefreshNav()
    {
        // Entitled and offered are mutually exclusive. A null account makes both false, so both
        // items collapse.
        var account = App.Current?.Account;
        var entitled = account?.IsPremium == true;
        var offered = !entitled && account?.PremiumOffered == true;
        ApplyNavTitle(NavPremium, NavPremiumText, StringIds.NavPremium, entitled);
        ApplyNavTitle(NavUpgrade, NavUpgradeText, StringIds.Account_Upgrade_UpgradeLabel, offered);
        // The outline pass is queued to run after the current work, so the item that just became
        // visible has a chance to build its visual tree. OnNavPremiumLoaded covers the case where
        // it loads later.
        if (entitled)
            DispatcherQueue.TryEnqueue(RefreshPremiumOutline);
    }

    // Outlines the premium item: the first element in its visual tree whose solid background
    // is one of the theme's badge colors gets a 1px border in the outline brush.
    private void OnNavPremiumLoaded(object s, RoutedEventArgs _) => RefreshPremiumOutline();

    /// <summary>
    /// Colors are compared by value, and resources that aren't SolidColorBrush are dropped by
    /// OfType. The walk returns at the first match, so at most one element is outlined. If nothing
    /// matches, nothing changes, and calling this again reapplies the same values.
    /// </summary>
    private void RefreshPremiumOutline()
    {
        var res = Application.Current.Resources;
        var outline = (Brush)res[InternalNames.ThemeResPremiumOutline];
        var tints = new[] { res[InternalNames.PremiumBadgeFill], res[InternalNames.AccentFill] }
            .OfType<SolidColorBrush>().Select(b => b.Color).ToArray();
        // Descendants yields depth-first pre-order, so the outermost matching element wins over
        // nested ones.
        foreach (var child in Descendants(NavPremium))
        {
            if (child is Grid { Background: SolidColorBrush { Color: var c } } grid && tints.Contains(c))
            {
                grid.BorderBrush = outline;
                grid.BorderThickness = new Thickness(1);
                return;
            }
            if (child is Border { Background: SolidColorBrush { Color: var c2 } } badge && tints.Contains(c2))
            {
                badge.BorderBrush = outline;
                badge.BorderThickness = new Thickness(1);
                return;
            }
            if (child is ContentPresenter { Background: SolidColorBrush { Color: var c3 } } pill && tints.Contains(c3))
            {
                pill.BorderBrush = outline;
                pill.BorderThickness = new Thickness(1);
                return;
            }
        }
    }

    /// <summary>
    /// The walk is lazy and recursive, so a caller that stops enumerating, like
    /// RefreshPremiumOutline's return, skips the rest of the tree.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var nested in Descendants(child))
                yield return nested;
        }
    }

    /// <summary>
    /// The label, accessible name and tooltip are set even when the item is collapsed, so they are
    /// already current when it is shown.
    /// </summary>
    private static void ApplyNavTitle(NavigationViewItem item, TextBlock text, string id, bool visible)
    {
        var label = Strings.Get(id);
        text.Text = label;
        AutomationProperties.SetName(item, label);
        ToolTipService.SetToolTip(item, label);
        item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the Route page, keeping Home selected in the nav.
    /// </summary>
    public void ShowRoutePage()
    {
        // If Home wasn't selected, the selection change can first navigate to HomePage before this
        // call replaces it with RoutePage.
        if (ContentFrame.CurrentSourcePageType == typeof(RoutePage)) return;
        Nav.SelectedItem = NavHome;
        ContentFrame.Navigate(typeof(RoutePage), null,
            new SuppressNavigationTransitionInfo());
        Analytics.Screen(InternalNames.RouteScreen);
    }

    /// <summary>
    /// Shows the Learn page, keeping Home selected in the nav.
    /// </summary>
    public void ShowLearnPage()
    {
        if (ContentFrame.CurrentSourcePageType == typeof(LearnPage)) return;
        Nav.SelectedItem = NavHome;
        ContentFrame.Navigate(typeof(LearnPage), null,
            new SuppressNavigationTransitionInfo());
        Analytics.Screen("home/learn");
    }

    /// <summary>Jump straight to a block list's editor, bypassing the lists page.</summary>
    public void ShowRulesEditor(Hosts.RuleList list)
    {
        Nav.SelectedItem = NavRules;
        // The hosts list opens HostsPage with no parameter. Other lists pass the list value to
        // DomainListPage as its navigation parameter. No analytics screen is recorded here.
        if (list == Hosts.RuleList.Hosts)
            ContentFrame.Navigate(typeof(HostsPage), null, new SuppressNavigationTransitionInfo());
        else
            ContentFrame.Navigate(typeof(DomainListPage), list, new SuppressNavigationTransitionInfo());
    }

    public void ShowRulesPage()
    {
        Nav.SelectedItem = NavRules;
        // Re-selecting Rules from a sub-page such as an editor returns to RulesPage. If RulesPage
        // is already shown, there is no navigation and no analytics entry.
        if (ContentFrame.CurrentSourcePageType != typeof(RulesPage))
        {
            ContentFrame.Navigate(typeof(RulesPage), null,
                new SuppressNavigationTransitionInfo());
            Analytics.Screen("rules");
        }
    }

    /// <summary>Select a nav tab by tag, and navigate to it if it's already selected.</summary>
    public void ShowTab(string tag)
    {
        NavigationViewItem target = tag switch
        {
            InspectTag => NavInspect,
            RequesterTag => NavRequester,
            RulesTag => NavRules,
            PluginsTag => NavPlugins,
            AccountTag => NavAccount,
            SettingsTag => NavSettings,
            _ => NavHome,
        };
        // Selecting an item that is already selected does not change the selection, so Home and
        // Rules are navigated explicitly to leave their sub-pages. For example, ShowTab("rules")
        // while DomainListPage is showing under Rules returns to RulesPage.
        if (target == NavHome && Nav.SelectedItem == NavHome) { ShowHomePage(); return; }
        if (target == NavRules && Nav.SelectedItem == NavRules) { ShowRulesPage(); return; }
        Nav.SelectedItem = target;
    }

    public void PrefillInspect(string host)
    {
        Nav.SelectedItem = NavInspect;
        // The input is prefilled only for a non-empty host while no inspection is running. Unlike
        // ShowInspect, this does not start a run.
        if (host is { Length: > 0 } && App.Current?.Inspect is { IsRunning: false } iv)
        {
            iv.Input = host;
        }
    }

    public void ShowInspect(string host)
    {
        Nav.SelectedItem = NavInspect;
        // The host is written even if it is empty. A run starts only if the command allows it.
        if (App.Current?.Inspect is { IsRunning: false } vm)
        {
            vm.Input = host;
            if (vm.RunCommand.CanExecute(null)) vm.RunCommand.Execute(null);
        }
    }

    public async void ShowOnboardingIfNeeded()
    {
        // Returns early when there is no state or onboarding is already done.
        if (App.Current?.State is not { } state || Onboarding.IsOnboardingDone(state)) return;
        if (!RootGrid.IsLoaded)
        {
            var loaded = new TaskCompletionSource();
            RoutedEventHandler handler = (_, _) => loaded.TrySetResult();
            RootGrid.Loaded += handler;
            // The second IsLoaded check closes the gap where loading finishes between the first
            // check and the subscription. After 5 seconds the wait gives up. ShowOnboardingAsync
            // then does nothing if XamlRoot is still null.
            if (!RootGrid.IsLoaded)
                await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(5)));
            RootGrid.Loaded -= handler;
        }
        await ShowOnboardingAsync();
    }

    public Task ShowOnboardingAsync()
    {
        // Returns a completed task instead of showing anything when there is no XamlRoot or no
        // state.
        if (RootGrid.XamlRoot is not { } xamlRoot || App.Current?.State is not { } state)
            return Task.CompletedTask;
        return Onboarding.ShowOnboardingAsync(xamlRoot, RootGrid.ActualTheme, state);
    }

    public void ShowHomePage()
    {
        if (ContentFrame.CurrentSourcePageType != typeof(HomePage))
        {
            ContentFrame.Navigate(typeof(HomePage), null,
                new SuppressNavigationTransitionInfo());
            Analytics.Screen("home");
        }
    }

    public async Task ShowPaywallAsync(string source)
    {
        // Waits for RootGrid to load in the same way as ShowOnboardingIfNeeded, up to 5 seconds,
        // before the paywall is shown with the caller's source.
        if (!RootGrid.IsLoaded)
        {
            var loaded = new TaskCompletionSource();
            RoutedEventHandler handler = (_, _) => loaded.TrySetResult();
            RootGrid.Loaded += handler;
            if (!RootGrid.IsLoaded)
                await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(5)));
            RootGrid.Loaded -= handler;
        }
        await PaywallDialog.ShowAsync(RootGrid.XamlRoot!, RootGrid.ActualTheme, source);
    }

    private async void OnItemInvoked(NavigationView sender,
        NavigationViewItemInvokedEventArgs args)
    {
        // ItemInvoked also fires when an already selected item is clicked, so Home and Rules
        // clicks return from their sub-pages. Premium redirects the selection to Account. Upgrade
        // opens the paywall without a source.
        if (args.InvokedItemContainer == NavHome)
            ShowHomePage();
        else if (args.InvokedItemContainer == NavRules)
            ShowRulesPage();
        else if (args.InvokedItemContainer == NavPremium)
            Nav.SelectedItem = NavAccount;
        else if (args.InvokedItemContainer == NavUpgrade)
            await PaywallDialog.ShowAsync(RootGrid.XamlRoot!, RootGrid.ActualTheme);
    }

    /// <summary>The page a tab's tag opens.</summary>
    internal static Type PageFor(string? tag) => tag switch
    {
        InspectTag => typeof(InspectPage),
        RequesterTag => typeof(RequesterPage),
        RulesTag => typeof(RulesPage),
        PluginsTag => typeof(PluginsPage),
        AccountTag => typeof(AccountPage),
        SettingsTag => typeof(SettingsPage),
        _ => typeof(HomePage),
    };

    private void OnSelectionChanged(NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        // An item without a string Tag yields null, which PageFor maps to HomePage.
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;

        var targetType = PageFor(tag);
        // Navigation and the analytics entry are skipped when the target page is already showing.
        if (ContentFrame.CurrentSourcePageType != targetType)
        {
            ContentFrame.Navigate(targetType, null, new SuppressNavigationTransitionInfo());
            // Maps the tag to the analytics screen name. Unknown and null tags record "home".
            var screen = tag switch
            {
                InspectTag => InternalNames.InspectScreen,
                RequesterTag => RequesterTag,
                RulesTag => RulesTag,
                PluginsTag => InternalNames.PluginsScreen,
                AccountTag => SettingsTag,
                SettingsTag => SettingsTag,
                _ => "home",
            };
            Analytics.Screen(screen);
        }
    }
}
