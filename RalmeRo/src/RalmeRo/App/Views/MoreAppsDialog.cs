using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalmeRo.App.Services;
using RalmeRo.App.Services.MoreApps;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace RalmeRo.App.Views;

/// <summary>
/// The "More apps" dialog: a list of sibling apps taken from
/// <see cref="MoreAppsFeed"/>, each with its icon, name, an optional
/// "Coming soon" badge, a body text in the current language and an open
/// button. A fresh copy of the feed is fetched while the dialog is open and
/// re-renders the list when it differs from the one shown.
/// </summary>
public sealed class MoreAppsDialog
{
    // One dialog at a time: a XamlRoot hosts only one open content dialog.
    private static bool s_open;
    private static DateTime s_lastOpen;

    public static async Task ShowAsync(XamlRoot root, ElementTheme theme)
    {
        // A second call while a dialog is open returns at once rather than waiting for the first
        // one to close.
        if (s_open || root == null) return;
        s_open = true;
        try
        {
            await new MoreAppsDialog(root, theme).ShowDialogAsync();
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // XamlRoot vanished mid-show (window closing) or its visual root is gone.
        }
        finally { s_open = false; }
    }

    private readonly ContentDialog _dialog;
    private IReadOnlyList<FeedApp> _apps;
    private readonly StackPanel _list = new() { Spacing = 14 };
    private bool _closed;

    private MoreAppsDialog(XamlRoot root, ElementTheme theme)
    {
        _apps = MoreAppsFeed.Load();
        _dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = theme,
            FlowDirection = AppLanguage.FlowDirection,
            Title = Strings.Get("more.apps.title"),
            CloseButtonText = Strings.Get("common.close"),
            DefaultButton = ContentDialogButton.Close,
        };

        // The dialog's width is set through its resources, which its template reads.
        _dialog.Resources[PremiumUi.PremiumDialogWidthKey] = 520d;

        var content = new StackPanel { Spacing = 14, MinWidth = 380 };
        content.Children.Add(PremiumUi.Text(Strings.Get("more.apps.headline"), PremiumUi.HeroSubtitle, wrap: true));
        content.Children.Add(_list);

        // Leaves a 240dp gap to the window's height, but never shrinks below 240dp.
        _dialog.Content = new ScrollViewer
        {
            Content = content,
            MaxHeight = Math.Max(240, root.Size.Height - 240),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 14, 0),
        };
    }

    private async Task ShowDialogAsync()
    {
        // Captured before this dialog's screen is reported, so the finally block can hand the
        // screen name back to whatever was showing underneath.
        var previous = Analytics.CurrentScreen;
        Analytics.Screen("app:dialog_more_apps", confirmed: false);
        Render();
        // Not awaited. The cached list is rendered first and the dialog opens at once. The fetched
        // list replaces it later only if it differs.
        _ = RefreshAsync();
        try
        {
            await _dialog.ShowAsync();
        }
        finally
        {
            // Set before the screen name is restored. Any RefreshAsync still in flight sees it and
            // no longer renders into the closed dialog.
            _closed = true;
            // When no screen was recorded before, the dialog's own screen name stays current after
            // it closes.
            if (previous != null) Analytics.Screen(previous, false);
        }
    }

    private void Render()
    {
        // Cleared first, because Render also runs after a refresh and must replace the rows, not
        // append to them.
        _list.Children.Clear();
        var tag = AppLanguage.Current.Tag;
        foreach (var app in _apps)
            _list.Children.Add(BuildRow(app, tag));
    }

    // Icons shipped in the app package, by app id.
    private static readonly HashSet<string> BundledIcons = new()
    {
        "green-tunnel", "net-watch", "loopback-free", "dark-lock",
    };

    private static Border BuildRow(FeedApp app, string tag)
    {
        // Two columns: the app icon on the left, the name (and "Coming soon"
        // badge) with the body beside it, and the open button below both on
        // the right.
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        grid.Children.Add(BuildIcon(app));

        var copy = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // A title and its badge side by side, the badge following the name.
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        // App names are always laid out left-to-right.
        var name = PremiumUi.Text(app.Name, PremiumUi.RowTitle);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // This overrides the dialog's FlowDirection, which follows the current language and may be
        // right-to-left.
        name.FlowDirection = FlowDirection.LeftToRight;
        titleRow.Children.Add(name);
        if (app.ComingSoon)
            titleRow.Children.Add(BuildComingSoonBadge());
        copy.Children.Add(titleRow);

        // Reads in the current language — see FeedApp.BodyFor.
        var body = app.BodyFor(tag);
        if (!string.IsNullOrEmpty(body))
            copy.Children.Add(PremiumUi.Text(body, PremiumUi.HeroSubtitle, wrap: true));

        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        var go = PremiumUi.Pill(Strings.Get("more.apps.open"), muted: true, glyph: "\uE8A7");
        go.HorizontalAlignment = HorizontalAlignment.Right;
        // Every row carries the same label and they stack vertically in focus
        // order — without their names a screen reader announces "Open" for
        // each row with no indication which app each would open.
        AutomationProperties.SetName(go, Strings.Get("more.apps.open") + " — " + app.Name);
        go.Click += async (_, _) => await LaunchLinkAsync(app);
        Grid.SetRow(go, 1);
        // The button sits in the second row and spans both columns, so with right alignment it
        // lines up under the body text.
        Grid.SetColumnSpan(go, 2);
        grid.Children.Add(go);

        var card = new Border
        {
            Style = (Style)Application.Current.Resources["TriageBandStyle"],
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(14),
            Child = grid,
        };
        card.Tapped += async (_, e) =>
        {
            if (e.Handled) return; // the button already handled it
            // Marked handled so the tap isn't acted on again by anything further up the tree.
            e.Handled = true;
            await LaunchLinkAsync(app);
        };
        return card;
    }

    // Launches within 600ms of the previous one are dropped, so a double tap
    // doesn't open the link twice. The pick is logged before the link is
    // handed off, whether or not the handoff succeeds.
    private static async Task LaunchLinkAsync(FeedApp app)
    {
        var now = DateTime.UtcNow;
        // s_lastOpen is static, so the 600ms window spans all rows and later openings of the
        // dialog. Before the first launch it holds DateTime.MinValue, so the first tap always
        // passes.
        if (now - s_lastOpen < TimeSpan.FromMilliseconds(600)) return;
        s_lastOpen = now;
        Analytics.Log("app:more_apps_picked", ("id", app.Id));
        // A link that doesn't parse as an absolute URI opens nothing, yet the pick was already
        // logged.
        if (Uri.TryCreate(app.Link, UriKind.Absolute, out var uri)) await Launcher.LaunchUriAsync(uri);
    }

    private static Border BuildComingSoonBadge() => new()
    {
        Style = (Style)Application.Current.Resources["PillStyle"],
        Background = PremiumUi.Brush("Premium.SubtleFill"),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = Strings.Get("more.apps.coming_soon"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = PremiumUi.Brush("Premium.MutedText"), TextWrapping = TextWrapping.NoWrap },
    };

    // Icons we ship are loaded from the app package, decoded at display size;
    // any other app gets a glyph placeholder. When the feed names a remote
    // icon, it replaces either once it has been fetched, and one that then
    // fails to decode restores what was shown before.
    private static Border BuildIcon(FeedApp app)
    {
        var frame = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(10.5),
            BorderThickness = new Thickness(1),
            BorderBrush = PremiumUi.Brush("Premium.HairlineStroke"),
            VerticalAlignment = VerticalAlignment.Top,
        };

        if (BundledIcons.Contains(app.Id))
            frame.Background = IconBrush(new Uri("ms-appx:///Assets/MoreApps/Icons/" + app.Id + ".png"));
        else
        {
            frame.Background = PremiumUi.Brush("Premium.SubtleFill");
            frame.Child = new FontIcon
            {
                Glyph = "\uE71B",
                FontSize = 22,
                Foreground = PremiumUi.Brush("Premium.MutedText"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        // Not awaited. The row shows its bundled icon or placeholder straight away, and the remote
        // icon swaps in later.
        if (app.Icon is { } icon) _ = LoadIconAsync(frame, icon);

        return frame;
    }

    private static async Task LoadIconAsync(Border border, string url)
    {
        var file = await MoreAppsFeed.IconFileAsync(url);
        // No file means no usable icon. The bundled icon or placeholder stays as built.
        if (file == null) return;

        // Captured before the swap so ImageFailed can put back the bundled icon or the glyph
        // placeholder that was showing.
        var fallbackBackground = border.Background;
        var fallbackChild = border.Child;

        var source = IconBrush(new Uri(file));

        if (source.ImageSource is BitmapImage bitmap) bitmap.ImageFailed += (_, _) =>
        {
            // The failure is deterministic for the cached bytes, so the same
            // broken brush would repaint the same blank on every visit.
            MoreAppsFeed.ForgetIcon(url);
            border.Background = fallbackBackground;
            border.Child = fallbackChild;
        };
        // The glyph is removed only once a file exists. A missing remote icon leaves the
        // placeholder in place.
        border.Child = null; // the placeholder glyph sits on top of the ImageBrush; it would show through
        border.Background = source;
    }

    private static ImageBrush IconBrush(Uri uri) => new()
    {
        ImageSource = new BitmapImage(uri) { DecodePixelWidth = 96, DecodePixelHeight = 96 },
        Stretch = Stretch.UniformToFill,
    };

    private async Task RefreshAsync()
    {
        var fetched = await MoreAppsFeed.FetchAsync();
        // A null fetch keeps the cached list on screen. A fetch that finishes after the dialog
        // closed is dropped. An unchanged feed skips the re-render, so rows and their icons aren't
        // rebuilt for nothing.
        if (fetched == null || _closed || fetched.SequenceEqual(_apps, FeedAppComparer.Instance)) return;
        _apps = fetched;
        Render();
    }

    // FeedApp has no value equality, so SequenceEqual needs an explicit
    // comparer. Compares every rendered field.
    private sealed class FeedAppComparer : IEqualityComparer<FeedApp>
    {
        public static readonly FeedAppComparer Instance = new();
        /// <summary>
        /// Two nulls compare unequal. Body must hold the same keys with the same values, in any
        /// order, so a reordered dictionary still counts as unchanged.
        /// </summary>
        public bool Equals(FeedApp a, FeedApp b) =>
            a != null && b != null &&
            a.Id == b.Id && a.Name == b.Name && a.Icon == b.Icon &&
            a.ComingSoon == b.ComingSoon && a.Link == b.Link &&
            a.Body.Count == b.Body.Count && a.Body.All(p => b.Body.TryGetValue(p.Key, out var v) && v == p.Value);
        /// <summary>
        /// Hashing only on Id agrees with Equals, since equal apps always share an Id.
        /// </summary>
        public int GetHashCode(FeedApp app) => app.Id.GetHashCode(StringComparison.Ordinal);
    }
}
