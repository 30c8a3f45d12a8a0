/*
 * Builds the account card entirely in code and rebuilds its whole content each time the account
 * service raises Changed, or after a local action sets a message. The control subscribes to
 * Changed on Loaded and unsubscribes on Unloaded, so updates from the service arrive only while it
 * is in the visual tree. Refresh chooses the signed-in or signed-out layout. Both layouts end with
 * the premium status block, and a message line is appended last. Action handlers clear the local
 * message before calling the service. Restore and delete set their own message and call Refresh
 * directly, because changing that field raises no event.
 */
using System;
using System.Threading.Tasks;
using RalmeRo.App;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Account;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalmeRo.App.Views;

public sealed class AccountSectionView : UserControl
{
    /// <summary>
    /// Holds a string key that Refresh passes through Strings.Get. A non-null account.ErrorKey
    /// overrides it, and each action resets it to null so an earlier outcome does not linger.
    /// </summary>
    string? _note;
    /// <summary>
    /// Created once for the control's lifetime. Refresh replaces only its Child, so the card style
    /// is set a single time.
    /// </summary>
    private readonly Border _card = new() { Style = (Style)Application.Current.Resources["PremiumCardStyle"] };

    public AccountSectionView()
    {
        Content = _card;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Resolved on every access. When App.Current or its Account is null, no handler is attached
    /// and Refresh leaves the card as it was.
    /// </summary>
    private static AccountService? Account => App.Current?.Account;

    /// <summary>
    /// Every Changed event discards and rebuilds the entire body rather than patching individual
    /// elements.
    /// </summary>
    private void OnChanged(object sender, System.EventArgs e) => Refresh();

    private void Refresh()
    {
        if (Account is not { } account) return;
        var body = new StackPanel { Spacing = 12 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(new Border
        {
            Style = (Style)Application.Current.Resources[SharedUi.TintedIconFrameStyle],
            Width = 32, Height = 32, CornerRadius = new CornerRadius(10),
            Child = new FontIcon { Glyph = SharedUi.IconShield, Style = (Style)Application.Current.Resources["IconBadgeIconStyle"] },
        });
        var title = PremiumUi.Text(Strings.Get("Account"), "GmBody", false);
        title.FontSize = 17;
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        body.Children.Add(header);

        // When ErrorKey is "E" and _note is "Purchases restored", only "E" is shown, in the danger
        // brush. _note appears, in the accent brush, only while ErrorKey is null.
        if (account.IsSignedIn) AddSignedIn(body, account); else AddSignedOut(body, account);
        var key = account.ErrorKey ?? _note;
        if (key != null)
        {
            var noteBlock = PremiumUi.Text(Strings.Get(key), "GmBody", true);
            // The colour follows ErrorKey itself, not the chosen key, so a local _note is never
            // drawn in the danger colour.
            noteBlock.Foreground = PremiumUi.Brush(account.ErrorKey != null ? SharedUi.DangerBrush : SharedUi.AccentBrush);
            body.Children.Add(noteBlock);
        }
        _card.Child = body;
    }

    private void AddSignedOut(StackPanel body, AccountService account)
    {
        body.Children.Add(PremiumUi.Text(Strings.Get("Signed out / purge when off"), "GmCaption", true));

        // While a browser sign-in is pending, a spinner, a hint and a cancel button replace the
        // provider buttons.
        if (account.IsSigningIn)
        {
            // Uses three columns: an auto-width spinner, a star-width hint that takes the
            // remaining space, and an auto-width button.
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new ProgressRing { IsActive = true, Width = 20, Height = 20 });
            var hint = PremiumUi.Text(Strings.Get("Waiting for browser sign in"), "GmBody", true);
            hint.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(hint, 1);
            row.Children.Add(hint);
            var cancel = new Button { Content = Strings.Get("Cancel") };
            // Cancelling goes straight to the service. The card is redrawn only if the service
            // raises Changed.
            cancel.Click += (_, _) => account.CancelSignIn();
            Grid.SetColumn(cancel, 2);
            row.Children.Add(cancel);
            body.Children.Add(row);
        }
        else
        {
            var google = PremiumUi.Soft(Strings.Get("Continue with Google"), SharedUi.IconGlobe);
            // Each button passes its provider key to SignInAsync, which clears _note before
            // starting the sign-in.
            google.Click += async (_, _) => await SignInAsync(account, WebKeys.ProviderGoogle);
            var apple = PremiumUi.Soft(Strings.Get("Continue with Apple"), PremiumUi.AppleLogo());
            apple.Click += async (_, _) => await SignInAsync(account, WebKeys.ProviderApple);
            var email = PremiumUi.Soft(Strings.Get("Continue with email"), SharedUi.IconRefresh);
            email.Click += async (_, _) => await SignInAsync(account, WebKeys.ProviderEmail);
            body.Children.Add(google);
            body.Children.Add(apple);
            body.Children.Add(email);
        }
        body.Children.Add(PremiumUi.Text(Strings.Get("Opens your browser, signs in, and returns here."), "GmCaption", true));
        body.Children.Add(PremiumUi.Divider());
        AddPremiumStatus(body, account);
    }

    private void AddSignedIn(StackPanel body, AccountService account)
    {
        var status = account.Account;
        var signed = new StackPanel { Spacing = 2 };
        // Falls back to Uid when Email is empty. Selection is enabled so the identifier can be
        // copied.
        var email = PremiumUi.Text(Strings.Format("Signed in as {0}", status.Email.Length > 0 ? status.Email : status.Uid), "GmBody", true);
        email.IsTextSelectionEnabled = true;
        signed.Children.Add(email);
        // Only the Google and Apple keys map to names. Any other value, including the email
        // provider key, shows the localized "Unknown".
        var provider = status.Provider switch
        {
            WebKeys.ProviderGoogle => "Google",
            WebKeys.ProviderApple => "Apple",
            _ => Strings.Get("Unknown"),
        };
        signed.Children.Add(PremiumUi.Text(Strings.Format("Provider {0}", provider), "GmCaption", true));
        body.Children.Add(signed);
        body.Children.Add(PremiumUi.Divider());

        AddPremiumStatus(body, account);
        body.Children.Add(PremiumUi.Divider());

        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        var signOut = PremiumUi.Link(Strings.Get("Sign out"), null);
        signOut.Click += (_, _) =>
        {
            // Clears _note first so a previous restore or delete message does not remain after
            // signing out.
            _note = null;
            account.SignOut();
        };
        links.Children.Add(signOut);
        var delete = PremiumUi.Link(Strings.Get("Delete account"), null);
        delete.Foreground = PremiumUi.Brush(SharedUi.DangerBrush);
        delete.Click += async (_, _) => await DeleteAccountAsync(account);
        links.Children.Add(delete);
        body.Children.Add(links);
    }

    private void AddPremiumStatus(StackPanel body, AccountService account)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(PremiumUi.Text(Strings.Get("Premium"), "GmBody", true));
        var value = PremiumUi.Text(PremiumUi.StatusText(account), account.IsPremium ? "GmBody" : "GmCaption", true);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.TextAlignment = TextAlignment.Right;
        if (account.IsPremium) value.Foreground = PremiumUi.Brush(SharedUi.AccentBrush);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        body.Children.Add(grid);

        // When the service is not configured, only the status row is shown, with no plan buttons
        // and no restore link.
        if (!account.IsConfigured) return;
        if (account.IsPremium)
        {
            PremiumUi.AddPlanDetails(body, account);
            if (PremiumUi.ShowsManage(account))
            {
                var manage = PremiumUi.Soft(Strings.Get("Manage subscription"), SharedUi.IconGlobe);
                manage.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(account.ManageUri);
                body.Children.Add(manage);
            }
            if (account.CanChangePlan)
            {
                var change = PremiumUi.Soft(Strings.Get("Change plan"), SharedUi.IconCheck);
                change.Click += async (_, _) => await account.OpenChangePlanAsync();
                body.Children.Add(change);
            }
        }
        else if (account.PremiumOffered)
        {
            var upgrade = PremiumUi.Pill(Strings.Get("Upgrade"), true, SharedUi.IconShield);
            upgrade.Click += async (_, _) => await OpenPaywallAsync();
            body.Children.Add(upgrade);
        }
        var restore = PremiumUi.Link(Strings.Get("Restore purchases"), null);
        restore.Click += async (_, _) => await RestoreAsync(account);
        body.Children.Add(restore);
    }

    /// <summary>
    /// Makes no explicit Refresh call, so the card changes only when the service raises Changed.
    /// </summary>
    private async Task SignInAsync(AccountService account, string method)
    {
        _note = null;
        await account.SignInAsync(method);
    }

    private async Task RestoreAsync(AccountService account)
    {
        _note = null;
        var outcome = await account.RestoreAsync(WebKeys.ReferralControl);
        // Each value is a lookup key, not display text. Any outcome not listed, including unknown
        // enum values, falls back to the contact-failure key.
        _note = outcome switch
        {
            RestoreResult.Restored => "Purchases restored",
            RestoreResult.Nothing => "No previous purchase was found",
            RestoreResult.SignedOut => "Sign in to restore purchases",
            RestoreResult.NotConfigured => "Plans are not available right now",
            _ => "Could not contact restore purchases",
        };
        // Needed because assigning _note raises no Changed event. Without this call the outcome
        // message would not appear.
        Refresh();
    }

    private async Task OpenPaywallAsync()
    {
        await PaywallDialog.ShowAsync(XamlRoot, ActualTheme, WebKeys.ReferralControl);
    }

    private async Task DeleteAccountAsync(AccountService account)
    {
        // Without a XamlRoot the dialog has nowhere to show, so the request ends silently.
        if (XamlRoot == null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            FlowDirection = AppLanguage.FlowDirection,
            Title = Strings.Get("Delete your account?"),
            Content = PremiumUi.Text(Strings.Get("Your account and all stored data will be permanently deleted."), "GmCaption", true),
            PrimaryButtonText = Strings.Get("Delete account"),
            CloseButtonText = Strings.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            _note = null;
            var result = await account.DeleteAccountAsync();
            // Only Error and ReauthNeeded are handled here. Any other result ends the handler,
            // leaving any redraw to the service's Changed event.
            if (result == DeleteResult.Error)
            {
                _note = "Could not delete the account. Try again.";
                Refresh();
                return;
            }
            if (result == DeleteResult.ReauthNeeded)
            {
                var confirm = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    FlowDirection = AppLanguage.FlowDirection,
                    Title = Strings.Get("Delete account"),
                    Content = PremiumUi.Text(Strings.Get("Sign in again to confirm account deletion."), "GmCaption", true),
                    PrimaryButtonText = Strings.Get("Sign in again"),
                    CloseButtonText = Strings.Get("Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                };
                if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
                // Re-authenticates with the stored provider, or with the email provider when
                // Account or its Provider is null. The handler ends after this call, so deletion
                // needs another click.
                await account.SignInAsync(account.Account?.Provider ?? WebKeys.ProviderEmail);
            }
        }
        catch (Exception ex) when (ex is System.InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Pairs with the removal in OnUnloaded, so repeated load and unload cycles do not stack
        // duplicate handlers.
        if (Account is { } account) account.Changed += OnChanged;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaches from the instance Account returns now. It matches the subscription only if that
        // instance is unchanged since OnLoaded.
        if (Account is { } account) account.Changed -= OnChanged;
    }
}
