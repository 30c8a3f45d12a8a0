using RalmeRo.App.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.Services;

/// Shows the update prompt, the review and share asks, and the automatic paywall.
///
/// The update prompt has three triggers:
///   1. App startup.
///   2. Every 12 hours, while the app stays open.
///   3. The window coming back to the front, when an update found earlier is still pending.
///
/// An optional update already prompted for the manifest's current latest is not offered again
/// by the automatic checks. A manual Check for updates always reports what it finds.
///
/// The window is resolved per use, so the dialogs open on whichever window is current. A
/// passive prompt waits until the window is in front and no dialog or popup is open; a manual
/// check only needs a window and no open dialog.
public sealed class AppPrompts
{
    private readonly AppState _state;
    private readonly HomeViewModel _home;
    private readonly AccountService _account;
    private readonly DispatcherQueue _dispatcher;
    private readonly Func<MainWindow?> _window;
    private readonly DispatcherQueueTimer _timer;
    private readonly TimeSpan _checkInterval = TimeSpan.FromHours(12);

    // Lets the control state settle after a turn-on.
    private readonly TimeSpan _settleDelay = TimeSpan.FromSeconds(2.5);

    private readonly TimeSpan _autoPaywallDelay = TimeSpan.FromSeconds(1);

    private bool _reviewPromptedThisLaunch;
    private bool _sharePromptedThisLaunch;

    // At most one per launch.
    private bool _autoPaywallShownThisLaunch;
    private bool _autoPaywallPending;

    private bool _dialogOpen;

    // An update kind found while no prompt could be shown; offered again when the window
    // comes to the front.
    private UpdateKind _pending;

    public AppPrompts(
        AppState state,
        HomeViewModel home,
        AccountService account,
        DispatcherQueue dispatcher,
        Func<MainWindow?> window)
    {
        _state = state;
        _home = home;
        _account = account;
        _dispatcher = dispatcher;
        _window = window;

        _timer = dispatcher.CreateTimer();
        // The timer repeats every 12 hours for as long as the app runs; startup is covered
        // separately by Start.
        _timer.Interval = _checkInterval;
        _timer.Tick += OnTimerTick;

        _account.Changed += OnAccountStateChanged;
        _home.TurnedOnByUser += OnTurnedOnByUser;
        _home.PropertyChanged += OnHomeStateChanged;
    }

    /// True when the build names a store to rate in.
    public static bool CanRate => UpdateService.StoreProductId.Length > 0;

    /// Raised after every update check.
    public event EventHandler? ManifestChanged;

    public void Start()
    {
        _ = CheckAtStartupAsync();
        _timer.Start();
    }

    private async Task CheckAtStartupAsync()
    {
        await CheckAsync();
        MaybeShowAutoPaywall();
    }

    /// Called by the window when it moves to the front of the desktop. If an update was pinged
    /// while the app sat in the tray, it is offered now instead of sitting unseen there.
    public void OnWindowShown()
    {
        // The prompt is forced because the window has just come to the front, and the manifest is
        // the one from the last fetch.
        if (_pending != UpdateKind.None && UpdateService.Manifest is { } manifest)
            _ = ShowUpdatePromptAsync(manifest, _pending, force: true);
        MaybeShowAutoPaywall();
    }

    /// Checks now, on a user request, and answers with what happened as status-bar text. Always
    /// reports what the check found: kinds already seen or skipped still prompt, because a
    /// manual check can never be mistaken for an automatic ping.
    public async Task<string> CheckNowAsync()
    {
        var manifest = await UpdateService.FetchAsync();
        // Raised even when the fetch fails, so listeners refresh on every check.
        ManifestChanged?.Invoke(this, EventArgs.Empty);
        if (manifest is null)
            return Strings.Get("Status_Key_UpdateUnreachable");

        var kind = UpdateService.Classify(manifest);
        if (kind == UpdateKind.None)
            return Strings.Get("Status_Key_UpdateUpToDate");

        // Forced, so a manual check prompts even when the window is not reported in front and even
        // for an already-prompted optional version.
        await ShowUpdatePromptAsync(manifest, kind, force: true);
        return Strings.Format("Status_Key_UpdateAvailable", manifest.Latest ?? Strings.Get("Fallback_Ellipsis"));
    }

    private async Task CheckAsync()
    {
        var manifest = await UpdateService.FetchAsync();
        ManifestChanged?.Invoke(this, EventArgs.Empty);

        if (manifest is null || UpdateService.Classify(manifest) == UpdateKind.None) return;

        // An optional update whose latest version was already prompted is skipped by automatic
        // checks; required updates prompt on every check.
        if (UpdateService.Classify(manifest) == UpdateKind.Optional
            && _state.Data.UpdatePromptedLatest == manifest.Latest) return;

        // Recorded before showing, so if the prompt cannot open now it waits for the window to
        // come to the front.
        _pending = UpdateService.Classify(manifest);
        await ShowUpdatePromptAsync(manifest, _pending);
    }

    /// Rotates the review rule's day count when a new day starts.
    private void RefreshReviewDayCount()
    {
        // The invariant format keeps the stored day string comparable regardless of the user's
        // culture.
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var (day, days) = ReviewRules.CountDay(_state.Data.ReviewLastDay, _state.Data.ReviewDays, today);
        // Saves only when the day or count actually changes, so repeated turn-ons on the same day
        // write nothing.
        if (day != _state.Data.ReviewLastDay || days != _state.Data.ReviewDays)
        {
            _state.Data.ReviewLastDay = day;
            _state.Data.ReviewDays = days;
            _state.Save();
        }
    }

    public static async Task<bool> OpenStoreReviewAsync(string source)
    {
        var productId = UpdateService.StoreProductId;
        if (productId.Length == 0) return false;

        Analytics.Log("review_open_store",
            ("source", source));

        var escapedId = Uri.EscapeDataString(productId);
        // The review page link is tried first and the product page is the fallback when that
        // launch fails; true is returned either way once a product id exists.
        if (!await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://review/?ProductId=" + escapedId)))
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://pdp/" + escapedId));
        return true;
    }

    /// Feeds an Inspect exercise's two A/B results to the review rule: a decisive bypass means
    /// the product just demonstrated its worth, so a review ask may follow on that experience.
    public void OnInspectResult(bool opensWithout, bool opensWith)
    {
        if (ReviewRules.BypassWorked(opensWithout, opensWith))
            _ = TryShowReviewPromptAsync(ReviewTrigger.Manual);
    }

    private bool IsDialogBlocked(MainWindow? window, XamlRoot? dialogRoot) =>
        _dialogOpen || window is null || dialogRoot is null || !window.IsInFront
            || VisualTreeHelper.GetOpenPopupsForXamlRoot(dialogRoot).Count > 0;

    private ReviewInput BuildReviewInput(ReviewTrigger trigger)
    {
        var window = _window();
        var dialogRoot = window?.DialogRoot;
        // An active home condition also blocks the ask, so a review is never requested while
        // something needs the user's attention.
        var blocked = IsDialogBlocked(window, dialogRoot) || _home.Condition is not null;
        return new ReviewInput(
            UpdateService.ReviewPromptEnabled && CanRate,
            UpdateService.ReviewMinDays,
            UpdateService.ReviewCooldownDays,
            trigger,
            _state.Data.ReviewDays,
            _state.Data.Launches,
            _state.Data.ReviewLastPromptMs,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            _reviewPromptedThisLaunch,
            trigger == ReviewTrigger.Manual || _home.State == HomeState.On,
            blocked);
    }

    private async Task<bool> TryShowReviewPromptAsync(ReviewTrigger trigger)
    {
        var input = BuildReviewInput(trigger);
        var dialogRoot = _window()?.DialogRoot;
        if (!ReviewRules.ShouldPrompt(input) || dialogRoot is null) return false;

        // Cooldown state is saved before the dialog shows, so a crash or a dismissal while it is
        // open still counts as a prompt.
        _reviewPromptedThisLaunch = true;
        _state.Data.ReviewLastPromptMs = input.NowMs;
        _state.Save();
        Analytics.Log("review_prompt", ("trigger", ReviewRules.Param(trigger)));

        var dialog = new ContentDialog
        {
            XamlRoot = dialogRoot,
            Title = Strings.Get("Review_Title"),
            Content = Strings.Get("Review_Body"),
            PrimaryButtonText = Strings.Get("Review_Rate"),
            CloseButtonText = Strings.Get("Review_Later"),
            DefaultButton = ContentDialogButton.Primary,
            FlowDirection = AppLanguage.FlowDirection,
        };

        _dialogOpen = true;
        try
        {
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
                await OpenStoreReviewAsync("rate");
        }
        finally
        {
            _dialogOpen = false;
        }
        return true;
    }

    private async Task TryShowShareSuggestionAsync(bool reviewDue)
    {
        var window = _window();
        var dialogRoot = window?.DialogRoot;
        var input = new ShareInput(
            UpdateService.SharePromptEnabled,
            UpdateService.ShareMinDays,
            UpdateService.ShareCooldownDays,
            UpdateService.ShareMaxShows,
            _state.Data.ReviewDays,
            _state.Data.Launches,
            _state.Data.ShareLastPromptMs,
            _state.Data.ShareShows,
            _state.Data.ReviewLastPromptMs,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            _sharePromptedThisLaunch,
            _reviewPromptedThisLaunch || _autoPaywallShownThisLaunch,
            reviewDue,
            _home.State == HomeState.On && _home.Condition is null,
            IsDialogBlocked(window, dialogRoot) || window is null || !window.IsHomeShown);
        if (!ShareRules.ShouldPrompt(input) || dialogRoot is null) return;

        // Like the review ask, the share ask is recorded before showing, and ShareShows feeds the
        // maximum-shows limit.
        _sharePromptedThisLaunch = true;
        _state.Data.ShareLastPromptMs = input.NowMs;
        _state.Data.ShareShows++;
        _state.Save();
        Analytics.Log("share_prompt", ("trigger", ReviewRules.Param(ReviewTrigger.Auto)));

        var dialog = new ContentDialog
        {
            XamlRoot = dialogRoot,
            Title = Strings.Get("Share_Title"),
            Content = Strings.Get("Share_Body"),
            PrimaryButtonText = Strings.Get("Share_Action"),
            CloseButtonText = Strings.Get("Review_Later"),
            DefaultButton = ContentDialogButton.Primary,
            FlowDirection = AppLanguage.FlowDirection,
        };

        _dialogOpen = true;
        try
        {
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
                ShareSheet.Share("rate",
                    () => App.Current?.Notify(Strings.Get("Copied")));
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    /// Shows the premium paywall on an auto-start campaign when every gate passes, at most once
    /// per launch. Called from each early trigger; the first one that qualifies presents it.
    public void MaybeShowAutoPaywall()
    {
        // The pending flag stops the startup, timer, account and window-shown triggers from each
        // scheduling a paywall within the same one-second window.
        if (_autoPaywallShownThisLaunch || _autoPaywallPending) return;
        _autoPaywallPending = true;
        _ = ShowAutoPaywallAsync();
    }

    private async Task ShowAutoPaywallAsync()
    {
        try
        {
            // The pending flag is cleared even if the delay throws, so a later trigger can still
            // schedule a paywall.
            await Task.Delay(_autoPaywallDelay);
        }
        finally
        {
            _autoPaywallPending = false;
        }

        var window = _window();
        var dialogRoot = window?.DialogRoot;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var start = UpdateService.PaywallAutoStart;
        var input = new AutoPaywallInput(
            _account.PremiumEnabled,
            UpdateService.PaywallAutoEnabled,
            _account.IsConfigured,
            !_account.IsSignedIn || _state.Data.PremiumKnown,
            _account.IsPremium,
            start,
            UpdateService.PaywallAutoEnd,
            UpdateService.PaywallAutoMinLaunches,
            UpdateService.PaywallAutoCooldownHours,
            UpdateService.PaywallAutoMaxShows,
            _state.Data.Launches,
            _state.Data.PaywallAutoLastMs,
            AutoPaywallRules.ShowsInCampaign(_state.Data.PaywallAutoCampaign, _state.Data.PaywallAutoShows, start),
            now,
            _autoPaywallShownThisLaunch,
            IsDialogBlocked(window, dialogRoot)
                || _pending != UpdateKind.None
                || window is null || !window.IsHomeShown);
        // The pending update check blocks the paywall, so a found update is always offered before
        // a campaign offer.
        if (!AutoPaywallRules.ShouldShow(input) || window is null) return;

        _autoPaywallShownThisLaunch = true;
        // Shows counts only within the current campaign: ShowsInCampaign gets the stored campaign
        // start, and storing the new start here resets the count when a campaign with a different
        // start begins.
        _state.Data.PaywallAutoShows = input.Shows + 1;
        _state.Data.PaywallAutoCampaign = start;
        _state.Data.PaywallAutoLastMs = now;
        _state.Save();

        _dialogOpen = true;
        try
        {
            await window.ShowPaywallAsync("Paywall_Auto_Message");
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    /// After a turn-on by the user has settled, asks for a review when due, and otherwise
    /// offers the share suggestion.
    private async void OnTurnedOnByUser(object? sender, EventArgs e)
    {
        // The settle delay lets the home state finish changing after a turn-on; if it is no longer
        // On by then, nothing is asked.
        await Task.Delay(_settleDelay);
        if (_home.State == HomeState.On)
        {
            // Whether a review was due is captured before trying it, so the share rule can keep
            // the share ask from taking a review's slot when the review was blocked.
            var reviewDue = ReviewRules.ShouldPrompt(BuildReviewInput(ReviewTrigger.Auto));
            // The share suggestion is tried only when no review dialog was shown, so one turn-on
            // never produces both asks.
            if (!await TryShowReviewPromptAsync(ReviewTrigger.Auto))
                await TryShowShareSuggestionAsync(reviewDue);
        }
    }

    private void OnAccountStateChanged(object? sender, EventArgs e) =>
        _dispatcher.TryEnqueue(MaybeShowAutoPaywall);

    private void OnHomeStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the transition into "on" counts a day.
        if (e.PropertyName == nameof(HomeViewModel.State) && _home.State == HomeState.On)
            RefreshReviewDayCount();
    }

    private async void OnTimerTick(DispatcherQueueTimer sender, object args)
    {
        await CheckAsync();
        MaybeShowAutoPaywall();
    }

    /// Shows the update dialog on the current window. A passive prompt needs the window to be
    /// in front; a forced one only needs a window. A required update cannot be closed until its
    /// install has started.
    private async Task ShowUpdatePromptAsync(UpdateManifest manifest, UpdateKind kind, bool force = false)
    {
        var window = _window();
        // _dialogOpen keeps a second dialog from opening while one is showing, since only one
        // ContentDialog can be open per XamlRoot. A passive check that bails out here leaves
        // _pending set, so OnWindowShown offers it later.
        if (_dialogOpen || window?.DialogRoot is not { } dialogRoot || (!force && !window.IsInFront))
            return;

        // Cleared only once a dialog is certain to open, so a kind found while the window was
        // hidden stays pending until a prompt really shows.
        _pending = UpdateKind.None;

        if (kind == UpdateKind.Optional)
        {
            _state.Data.UpdatePromptedLatest = manifest.Latest;
            _state.Save();
        }

        var required = kind == UpdateKind.Required;

        var dialog = new ContentDialog
        {
            XamlRoot = dialogRoot,
            Title = Strings.Get(required ? "Update_Required_Title" : "Update_Optional_Title"),
            Content = Strings.Get(required ? "Update_Required_Body" : "Update_Optional_Body"),
            PrimaryButtonText = Strings.Get("Update_Action"),
            CloseButtonText = required ? Strings.Get("Fallback_Ellipsis") : Strings.Get("Update_Later"),
            DefaultButton = ContentDialogButton.Primary,
            FlowDirection = AppLanguage.FlowDirection,
        };

        var installing = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral holds the dialog open across the awaited download; a failed install
            // cancels the close and restores the button so the user can retry.
            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            dialog.Content = Strings.Get("Update_Downloading");
            installing = await UpdateService.DownloadAndInstallAsync(manifest);
            if (!installing)
            {
                dialog.Content = Strings.Get(required ? "Update_Required_Body" : "Update_Optional_Body");
                dialog.IsPrimaryButtonEnabled = true;
                args.Cancel = true;
            }
            deferral.Complete();
        };
        // Closing also fires for Escape and the close button, so cancelling here is what keeps a
        // required update on screen until an install has started.
        dialog.Closing += (_, args) =>
        {
            if (required && !installing)
                args.Cancel = true;
        };

        _dialogOpen = true;
        Analytics.Screen("update_prompt", true);
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            _dialogOpen = false;
        }

        // A started install quits the app so the installer can replace it; otherwise the paywall
        // gets its chance now that this dialog is gone.
        if (installing) App.Current?.Quit();
        else MaybeShowAutoPaywall();
    }
}
