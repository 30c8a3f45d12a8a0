using RalmeRo.App.Services;
using RalmeRo.App.Services.Account;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using ResourceKeys = Resources2.ResourceKeys;

namespace RalmeRo.App.Views;

// The paywall — one dialog used everywhere. What the user sees depends on
// where they stand: the plan list with the account controls when they are not
// premium, the plan's state when they are.
public sealed class PaywallDialog
{
    // ContentDialog throws when a second one is shown before the first is
    // dismissed. One open at a time: the caller that arrives second is turned
    // away.
    private static bool s_open;

    private readonly AccountService _account;
    private readonly string _source;
    private readonly ContentDialog _dialog;
    private readonly bool _wasPremium;

    // Delivered by the server so a new plan appears without an app update.
    // null until it has been fetched.
    private IReadOnlyList<string>? _packages;

    // The fetch failed (no connectivity, a revoked key) — the "no plans" screen
    // is shown instead of the loading line, so a failure has a way out.
    private bool _loadFailed;

    // The result of the last restore, shown under the account controls.
    // Silence after pressing a button reads as a button that doesn't work.
    private string? _note;
    private TextBlock? _footerLine;

    // The screen in place before this one opened, so it can be put back.
    private string? _screenBefore;

    private string _selected = ResourceKeys.FX();

    private PaywallDialog(XamlRoot xamlRoot, ElementTheme theme, AccountService account, string source)
    {
        _account   = account;
        _source    = source;
        _wasPremium = account.IsPremium;
        _dialog    = new ContentDialog
        {
            XamlRoot     = xamlRoot,
            RequestedTheme = theme,
            FlowDirection = AppLanguage.FlowDirection,
            CloseButtonText = Strings.Get("Common_Close"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Fixed, not MinWidth: this dialog is wider than the others, and a
        // MinWidth would leave it free to grow into the window.
        _dialog.Resources["ContentDialogMaxWidth"] = 520d;

        // The accent and its layer over the surface are repainted on this
        // dialog alone, so the change stays local.
        foreach (var key in new[] { "Primary", "Primary2", "LowPrimary" })
        {
            _dialog.Resources["TextFillColor" + key] = PremiumUi.Brush(ResourceKeys.dy());
            _dialog.Resources["AccentFillColor" + key] = PremiumUi.Brush(ResourceKeys.EZ());
            _dialog.Resources["AccentTextFillColor" + key] = PremiumUi.Brush(ResourceKeys.dy());
        }

        _dialog.PrimaryButtonClick += OnPrimaryClick;
    }

    private async void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling keeps the dialog open while checkout, plan change or the manage page runs.
        // The dialog is closed only by OnAccountChanged, once a user who was not premium becomes
        // premium, or by the close button.
        args.Cancel = true;

        if (_account.IsPremium)
        {
            if (_account.CanChangePlan)
                await _account.OpenChangePlanAsync();
            else
                await Launcher.LaunchUriAsync(_account.ManageUri);
        }
        else
        {
            await _account.OpenCheckoutAsync(_selected, _source);
        }
    }

    public static async Task ShowAsync(XamlRoot? root, ElementTheme theme, string source = PremiumGate.SourceNav)
    {
        // The check and the set of s_open have no await between them, so on the UI thread two
        // callers cannot both pass. A missing root or account returns quietly without logging
        // anything.
        if (s_open || root is null || App.Current?.Account is not { } account)
            return;
        s_open = true;

        var dialog = new PaywallDialog(root, theme, account, source);
        try
        {
            await dialog.RunAsync();
        }
        // The XAML root is gone — the window closed while a sign-in or a store
        // sheet was in flight — and WinUI throws where showing a dialog with no
        // host window. Nothing is open any more; there is nothing to show this
        // on.
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        { }
        finally
        {
            // This is cleared in finally so a throw or the swallowed host error cannot leave every
            // later paywall turned away.
            s_open = false;
        }
    }

    private async Task RunAsync()
    {
        // Which screen was open before this one came up. Analytics keeps a
        // single current screen, so it is put back when the paywall closes.
        _screenBefore = Analytics.CurrentScreen;
        Analytics.Screen(ResourceKeys.RW(), false);
        Analytics.Log(ResourceKeys.RZ(), ("Source", _source));
        _account.Changed += OnAccountChanged;
        Build();
        // This is not awaited, so the dialog opens at once with the loading line.
        // LoadPackagesAsync calls Build again when the fetch ends, whether it succeeded or failed.
        _ = LoadPackagesAsync();
        try
        {
            await _dialog.ShowAsync();
        }
        finally
        {
            // The handler is detached before the close is logged, so an account change that
            // arrives after close no longer rebuilds a dialog that is gone.
            _account.Changed -= OnAccountChanged;
            Analytics.Log(ResourceKeys.Rz(), ("Source", _source),
                ("Converted", _wasPremium == false && _account.IsPremium ? ResourceKeys.Fm() : ResourceKeys.FM()));
            if (_screenBefore is not null)
                Analytics.Screen(_screenBefore, false);
        }
    }

    private async Task LoadPackagesAsync()
    {
        // When the account is not configured, _packages stays null and _loadFailed stays false.
        // Build returns before it reaches the plan list, so the loading line never shows.
        if (!_account.IsConfigured)
            return;
        try
        {
            // Ids that PremiumUi.PlanName does not name are dropped before sorting, so an unknown
            // plan from the server is never offered.
            _packages = (await _account.GetPackagesAsync())
                .Where(id => PremiumUi.PlanName(id) is not null)
                .OrderBy(RevenueCatClient.PlanOrder)
                .ToList();
            // This keeps the default selection when it is among the fetched plans, and otherwise
            // falls back to the first plan in order. With an empty list the selection is left as
            // it is, and the "no plans" screen is shown.
            if (_packages.Count > 0 && !_packages.Contains(_selected))
                _selected = _packages[0];
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException
            or System.Text.Json.JsonException)
        {
            _loadFailed = true;
        }
        // This runs after a success and after a caught failure. Any other exception escapes the
        // task that was discarded, and Build is not reached.
        Build();

    }

    private void OnAccountChanged(object? sender, EventArgs e)
    {
        // Only a change from not premium to premium closes the dialog. A user who opened it as
        // premium stays on the plan screen, which is rebuilt in place.
        if (!_wasPremium && _account.IsPremium)
        {
            _dialog.Hide();
            return;
        }
        Build();
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        await _account.SignInAsync(ResourceKeys.Ef());
    }

    private async void OnSecondarySignIn(object sender, RoutedEventArgs e)
    {
        await _account.SignInAsync(ResourceKeys.Pi());
    }

    private void OnCancelSignIn(object sender, RoutedEventArgs e)
    {
        _account.CancelSignIn();
    }

    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        // Any result not listed here, including one added later, shows the generic failure text.
        _note = Strings.Get((await _account.RestoreAsync(ResourceKeys.RW())) switch
        {
            RestoreResult.Restored => "Restore_Done",
            RestoreResult.Nothing => "Restore_Nothing",
            RestoreResult.SignedOut => "Account_SignInHint",
            RestoreResult.NotConfigured => "Account_NotConfigured",
            _ => "Restore_Failed",
        });
        Build();
    }

    /// <summary>
    /// Build rebuilds the whole content on each call and replaces _dialog.Content. Any state that
    /// must survive a rebuild, such as the selection, the note and the fetched plans, lives in
    /// fields and not in controls.
    /// </summary>
    private void Build()
    {
        var language = AppLanguage.Current.Tag;
        var body = new StackPanel { Spacing = 14, MinWidth = 380 };

        body.Children.Add(PremiumUi.AppMark(64));
        var title = PremiumUi.Text(Strings.Get(_account.IsPremium ? "Premium_UpgradeTitle" : "Premium_PaywallTitle"), ResourceKeys.FG(), center: true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextAlignment = TextAlignment.Center;
        body.Children.Add(title);
        if (_account.IsPremium)
        {
            var status = PremiumUi.Text(PremiumUi.StatusText(_account), ResourceKeys.eD(), center: true);
            status.HorizontalAlignment = HorizontalAlignment.Center;
            body.Children.Add(status);
            PremiumUi.AddPlanDetails(body, _account);

            // On the premium screen the primary button text follows the same order as
            // OnPrimaryClick. It reads "change plan" when CanChangePlan is true, otherwise
            // "manage".
            _dialog.PrimaryButtonText = _account.CanChangePlan ? Strings.Get("Account_ChangePlan")
                : PremiumUi.ShowsManage(_account) ? Strings.Get("Premium_Manage")
                : ResourceKeys.Ew();
            _dialog.SecondaryButtonText = ResourceKeys.Ew();

            // The premium screen has no plan list, sign-in controls or links, so it returns here.
            _dialog.Content = Scroll(body);
            return;
        }

        var intro = PremiumUi.Text(Strings.Get(ResourceKeys.Fy()), ResourceKeys.EA(), center: true);
        intro.HorizontalAlignment = HorizontalAlignment.Center;
        intro.TextAlignment = TextAlignment.Center;
        body.Children.Add(intro);

        // The benefits sit in a panel of their own, each led by a small
        // rounded icon chip.
        var benefitIcons = new[]
        {
            ("", "Premium_Benefit1"),
            ("", "Premium_Benefit2"),
            ("", "Premium_Benefit3"),
            ("", "Premium_Benefit4"),
        };
        var benefits = new StackPanel { Spacing = 12 };
        foreach (var (glyph, key) in benefitIcons)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new Border
            {
                Style = (Style)Application.Current.Resources[ResourceKeys.dv()],
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new FontIcon
                {
                    Glyph = glyph,
                    Style = (Style)Application.Current.Resources[ResourceKeys.dw()],
                    FontSize = 14,
                },
            });
            var text = PremiumUi.Text(Strings.Get(key), ResourceKeys.dY(), center: true);
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            benefits.Children.Add(row);
        }
        body.Children.Add(AccountPanel(benefits));

        if (!_account.IsConfigured)
        {
            body.Children.Add(PremiumUi.Text(Strings.Get("Account_NotConfigured"), ResourceKeys.eD(), center: true));
            // An account that is not configured gets no plan list and no checkout.
            _dialog.PrimaryButtonText = ResourceKeys.Ew();
            _dialog.Content = Scroll(body);
            return;
        }

        var plans = new StackPanel { Spacing = 4 };

        // A blank box here reads to the user as an empty plan list.
        if (_packages is null && !_loadFailed)
        {
            plans.Children.Add(PremiumUi.Text(Strings.Get("Premium_PlansLoading"), ResourceKeys.EA(), center: true));
        }
        else if (_packages is null or { Count: 0 })
        {
            plans.Children.Add(PremiumUi.Text(Strings.Get("Premium_NoPlans"), ResourceKeys.EA(), center: true));
        }
        else
        {
            var rest = new StackPanel { Spacing = 4 };
            foreach (var id in _packages)
            {
                var type   = RevenueCatClient.PackageType(id);
                var yearly = type == ResourceKeys.fE()
                          || type == ResourceKeys.fe();

                var option = new StackPanel { Spacing = 1 };
                option.Children.Add(PremiumUi.Text(PremiumUi.PlanName(id), yearly ? ResourceKeys.dY() : ResourceKeys.eD(), center: true));
                option.Children.Add(PremiumUi.Text(Strings.Get(type == ResourceKeys.fe() ? "Premium_LifetimePriceNote" : "Premium_PriceNote"), ResourceKeys.Ee(), center: true));

                var radio = new RadioButton
                {
                    GroupName = "Plan",
                    Content = option,
                    IsChecked = id == _selected,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 0, 0, 0),
                    MinWidth = 0,
                };
                radio.Checked += (_, _) =>
                {
                    // This guard prevents a duplicate log when the same plan fires Checked again.
                    if (_selected != id)
                    {
                        _selected = id;
                        Analytics.Log(ResourceKeys.RY(), (ResourceKeys.Ry(), type), ("Source", _source));
                        // Only the footer changes on a plan switch. A full Build here would
                        // rebuild the radio under the user's pointer.
                        UpdateFooter();
                    }
                };

                (yearly ? plans : rest).Children.Add(radio);
            }
            if (rest.Children.Count > 0)
            {
                var selectedType = RevenueCatClient.PackageType(_selected);
                plans.Children.Add(new Expander
                {
                    Header = Strings.Get("Premium_OtherPlans"),
                    Content = rest,
                    IsExpanded = selectedType != ResourceKeys.fE()
                              && selectedType != ResourceKeys.fe(),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 4, 0, 0),
                });
            }
        }

        body.Children.Add(AccountPanel(plans));

        body.Children.Add(PremiumUi.Text(Strings.Get("Premium_CheckoutNote"), ResourceKeys.eD(), center: true));
        var perk = Strings.Get("Premium_Paywall");
        if (_packages?.Any(id => RevenueCatClient.PackageType(id) == ResourceKeys.fe()) == true)
            perk = perk + " " + Strings.Get("Premium_ActiveUntilExpiry");
        body.Children.Add(PremiumUi.Text(perk, ResourceKeys.Ee(), center: true));

        if (!_account.IsSignedIn)
        {
            var accountControls = new StackPanel { Spacing = 8 };
            accountControls.Children.Add(PremiumUi.Text(Strings.Get(_account.IsSigningIn ? "Premium_SigningIn" : "Account_SignInHint"), ResourceKeys.dY(), center: true));
            if (_account.IsSigningIn)
            {
                // A sign-in that can't be cancelled lasts as long as the
                // browser does.
                var cancel = PremiumUi.Soft(Strings.Get("Common_Cancel"));
                cancel.Click += OnCancelSignIn;
                accountControls.Children.Add(cancel);
            }
            else
            {
                var signIn = PremiumUi.Soft(Strings.Get("Account_SignIn"), accentGlyph: ResourceKeys.EC());
                signIn.Click += OnSignIn;
                var secondSignIn = PremiumUi.Soft(Strings.Get(ResourceKeys.ED()), accentGlyph: ResourceKeys.Ed());
                secondSignIn.Click += OnSecondarySignIn;
                accountControls.Children.Add(signIn);
                accountControls.Children.Add(secondSignIn);
            }
            body.Children.Add(AccountPanel(accountControls));
        }

        if (_note is not null)
        {
            var note = PremiumUi.Text(_note, ResourceKeys.dY(), center: true);
            note.Foreground = PremiumUi.Brush(ResourceKeys.dy());
            body.Children.Add(note);
        }

        // The footer line is kept in a field so that UpdateFooter can change its text on a plan
        // switch without a rebuild.
        _footerLine = PremiumUi.Text(ResourceKeys.Ew(), ResourceKeys.Ee(), center: true);
        UpdateFooter();
        body.Children.Add(_footerLine);

        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        var restoreLink = PremiumUi.Link(Strings.Get("Account_Restore"));
        restoreLink.Click += OnRestore;
        links.Children.Add(restoreLink);
        links.Children.Add(PremiumUi.Link(Strings.Get("Premium_Terms"), WebLinks.Terms(language)));
        links.Children.Add(PremiumUi.Link(Strings.Get("Premium_Privacy"), WebLinks.Privacy(language)));
        body.Children.Add(links);

        _dialog.PrimaryButtonText = Strings.Get("Premium_Subscribe");
        _dialog.SecondaryButtonText = ResourceKeys.Ew();

        _dialog.Content = Scroll(body);
    }

    // The column's bounds are sized off the XamlRoot, floored at a readable
    // minimum for a small window.
    private ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        MaxHeight = Math.Max(240, (_dialog.XamlRoot?.Size.Height ?? 800) - 240),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Padding = new Thickness(0, 0, 14, 0),
    };

    private void UpdateFooter()
    {
        // This is null before the first Build. In that case the text is set when Build creates the
        // line.
        if (_footerLine is not null)
            _footerLine.Text = Strings.Get(
                RevenueCatClient.PackageType(_selected) == ResourceKeys.fe()
                 ? "Premium_WeeklyNote"
                 : "Premium_CancelledNote");
    }

    private static Border AccountPanel(UIElement content) => new()
    {
        Style = (Style)Application.Current.Resources["MacosPanelStyle"],
        CornerRadius = new CornerRadius(18),
        Padding = new Thickness(14),
        Child = content,
    };
}
