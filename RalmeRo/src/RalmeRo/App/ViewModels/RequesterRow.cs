/*
 * Builds one row of the diagnostics list, which shows either a single flow or a summary of a group
 * of flows, and exposes its text, brushes and Visibility values for binding. Rows are made through
 * ForFlow or ForGroup, which fix the row's Key and then call the matching Update overload; calling
 * Update again on the same row refreshes it in place. Each text or flag setter raises the change
 * event for its dependent Visibility only when the stored value actually changes. Both Update
 * overloads end by notifying AccessibleName, because it is computed from Title, TagText and
 * CountText and has no setter of its own.
 */
using System.Globalization;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.ViewModels;

public sealed class RequesterRow : ObservableObject
{
    /// <summary>
    /// Private so that rows come only from ForFlow or ForGroup, which derive Key from the flow id
    /// or the group title, so Key never changes after creation.
    /// </summary>
    private RequesterRow(string key) => Key = key;

    /// <summary>Row identity in the diagnostics list. Flow rows carry
    /// their id; group rows key on title, namespaced so a domain
    /// group and an app group that share a name can never merge.</summary>
    public string Key { get; }

    public FlowRecord? Flow { get; private set; }
    public string? GroupTitle { get; private set; }
    /// <summary>
    /// Null for domain groups; GroupTitle is null for app groups, so at most one of the two is set
    /// by the group overload.
    /// </summary>
    public string? GroupApp { get; private set; }

    // ---- icon slot --------------------------------------------------------

    private string _glyph = "";
    public string Glyph
    {
        get => _glyph;
        private set => SetProperty(ref _glyph, value);
    }

    private ImageSource? _appIcon;
    public ImageSource? AppIcon
    {
        get => _appIcon;
        private set
        {
            // SetProperty reports whether the value changed, so both dependent visibilities are
            // notified only on a real change; they are exact opposites, and the glyph shows
            // whenever there is no icon.
            if (SetProperty(ref _appIcon, value))
            {
                OnPropertyChanged(nameof(AppIconVisibility));
                OnPropertyChanged(nameof(GlyphVisibility));
            }
        }
    }

    public Visibility AppIconVisibility => _appIcon == null
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility GlyphVisibility => _appIcon != null
        ? Visibility.Collapsed
        : Visibility.Visible;

    private Brush _iconForeground = ThemePalette.MintDeep;
    public Brush IconForeground
    {
        get => _iconForeground;
        private set => SetProperty(ref _iconForeground, value);
    }

    private Brush _iconBackground = ThemePalette.MintSoft;
    public Brush IconBackground
    {
        get => _iconBackground;
        private set => SetProperty(ref _iconBackground, value);
    }

    // ---- text -------------------------------------------------------------

    private string _title = "";
    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    private string _subtitle = "";
    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
    }

    private Brush _subtitleForeground = ThemePalette.MintDeep;
    public Brush SubtitleForeground
    {
        get => _subtitleForeground;
        private set => SetProperty(ref _subtitleForeground, value);
    }

    // ---- secondary label (verdict) and the shared route tag --------------

    private string _tagText = "";
    public string TagText
    {
        get => _tagText;
        private set
        {
            if (SetProperty(ref _tagText, value))
            {
                OnPropertyChanged(nameof(TagVisibility));
            }
        }
    }

    /// <summary>
    /// Group rows set TagText to empty, which collapses the tag, so only flow rows show a verdict
    /// label.
    /// </summary>
    public Visibility TagVisibility => _tagText.Length > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    private Brush _tagForeground = ThemePalette.MintDeep;
    public Brush TagForeground
    {
        get => _tagForeground;
        private set => SetProperty(ref _tagForeground, value);
    }

    private Brush _tagBackground = ThemePalette.MintSoft;
    public Brush TagBackground
    {
        get => _tagBackground;
        private set => SetProperty(ref _tagBackground, value);
    }

    public string RouteTagText { get; } = Strings.Get("diag_route_tag");

    private bool _viaRoute;
    /// <summary>
    /// The route flag has no public property; only RouteTagVisibility is bound, so that is the one
    /// notification raised.
    /// </summary>
    private void SetViaRoute(bool value)
    {
        if (_viaRoute != value)
        {
            _viaRoute = value;
            OnPropertyChanged(nameof(RouteTagVisibility));
        }
    }

    public Visibility RouteTagVisibility => _viaRoute
        ? Visibility.Visible
        : Visibility.Collapsed;

    // ---- trailing column --------------------------------------------------

    private string _trailingText = "";
    public string TrailingText
    {
        get => _trailingText;
        private set
        {
            if (SetProperty(ref _trailingText, value))
            {
                OnPropertyChanged(nameof(TrailingVisibility));
            }
        }
    }

    public Visibility TrailingVisibility => _trailingText.Length > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    private string _topText = "";
    public string TopText
    {
        get => _topText;
        private set
        {
            if (SetProperty(ref _topText, value))
            {
                OnPropertyChanged(nameof(TopVisibility));
            }
        }
    }

    public Visibility TopVisibility => _topText.Length > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    private string _countText = "";
    public string CountText
    {
        get => _countText;
        private set
        {
            if (SetProperty(ref _countText, value))
            {
                OnPropertyChanged(nameof(CountVisibility));
            }
        }
    }

    public Visibility CountVisibility => _countText.Length > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    private bool _showDivider;
    /// <summary>
    /// The only setter here that is public: the code that places rows in the list decides where
    /// dividers go.
    /// </summary>
    public bool ShowDivider
    {
        get => _showDivider;
        set
        {
            if (SetProperty(ref _showDivider, value))
            {
                OnPropertyChanged(nameof(DividerVisibility));
            }
        }
    }

    public Visibility DividerVisibility => _showDivider
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// For a flow row this gives "Title, verdict label". Group rows have an empty TagText, so they
    /// fall back to "Title, " plus the count text.
    /// </summary>
    public string AccessibleName => Title + ", " + (TagText.Length > 0 ? TagText : CountText);

    // ---- factories --------------------------------------------------------

    public static string FlowKey(FlowRecord f)
        => "flow:" + f.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The different prefixes keep keys apart: a title "x" and an app "x" become "group:x" and
    /// "app-group:x".
    /// </summary>
    public static string GroupKey(string title) => "group:" + title;
    public static string AppGroupKey(string app) => "app-group:" + app;

    public static RequesterRow ForFlow(FlowRecord f, bool withApp)
    {
        var row = new RequesterRow(FlowKey(f));
        row.Update(f, withApp);
        return row;
    }

    public static RequesterRow ForGroup(string title,
        IReadOnlyList<FlowRecord> flows, string top, string? app)
    {
        // A non-null app, even an empty one, selects the app-group key and ignores the title.
        var row = new RequesterRow(app is not null ? AppGroupKey(app) : GroupKey(title));
        row.Update(title, flows, top, app);
        return row;
    }

    // ---- updates ----------------------------------------------------------

    public void Update(FlowRecord f, bool withApp)
    {
        Flow = f;
        // Flow rows never show an app icon, which also clears any icon left from an earlier group
        // update.
        AppIcon = null;

        var kind = FlowInfo.Kind(f);
        Glyph = FlowInfo.Glyph(kind);
        IconForeground = ThemeBrushes.GetForeground(kind);
        IconBackground = ThemeBrushes.GetBackground(kind);

        Title = FlowInfo.Title(f);
        if (kind == FlowKind.Error)
        {
            Subtitle = FlowInfo.ErrorText(f);
            SubtitleForeground = ThemePalette.Danger;
        }
        else
        {
            // The flow's start time is formatted as day, short month and 24-hour time, for example
            // "3 Mar 14:05:09".
            var clock = FlowInfo.Clock(f.TStart, "d MMM HH:mm:ss");
            Subtitle = withApp ? FlowInfo.AppName(f) + " · " + clock : clock;
            SubtitleForeground = ThemeBrushes.Secondary;
        }

        TagText = Strings.Get(FlowInfo.LabelKey(kind));
        // Any outbound other than "" and "direct" counts as routed.
        SetViaRoute(!string.IsNullOrEmpty(f.Outbound) && f.Outbound != "direct");
        TagForeground = ThemeBrushes.GetForeground(kind);
        TagBackground = ThemeBrushes.GetBackground(kind);

        var total = FlowInfo.TotalBytes(f);
        // A total of zero leaves the text empty, which collapses the trailing column.
        TrailingText = total > 0 ? FlowInfo.FormatBytes(total) : "";

        // Clears the group-only fields so their columns collapse on a flow row.
        CountText = "";
        TopText = "";
        OnPropertyChanged(nameof(AccessibleName));
    }

    public void Update(string title, IReadOnlyList<FlowRecord> flows, string top, string? app)
    {
        GroupTitle = app is null ? title : null;
        GroupApp = app;
        // An empty app string picks the app key and the Squig glyph, but it skips the icon lookup,
        // so the glyph stays visible.
        AppIcon = app is { Length: > 0 } ? AppCatalog.Icon(app) : null;
        TopText = top;

        Glyph = app is null ? FlowGlyph.Grid : FlowGlyph.Squig;
        IconForeground = ThemePalette.MintDeep;
        IconBackground = ThemeBrushes.GetBackground(FlowKind.Desync);

        Title = title;

        var parts = new List<string>();
        // Counts each kind in the order of FlowInfo.AllKinds and leaves out kinds with no flows.
        // For example, two flows of one kind and one of another give "label · 2 · label · 1". An
        // empty list gives an empty subtitle.
        foreach (var kind in FlowInfo.AllKinds)
        {
            var n = flows.Count(f => FlowInfo.Kind(f) == kind);
            if (n > 0)
            {
                parts.Add(Strings.Get(FlowInfo.LabelKey(kind)) + " · " + n);
            }
        }
        Subtitle = string.Join(" · ", parts);
        SubtitleForeground = ThemeBrushes.Secondary;

        TagText = "";
        SetViaRoute(false);
        // The number is appended directly to the localized string with no separator, formatted for
        // the current culture.
        CountText = Strings.Get("diag_flows_plural") + flows.Count.ToString(CultureInfo.CurrentCulture);

        // Sums FlowInfo.TotalBytes over every flow in the group, and reuses the same
        // empty-when-zero rule as flow rows.
        var total = flows.Sum(FlowInfo.TotalBytes);
        TrailingText = total > 0 ? FlowInfo.FormatBytes(total) : "";

        OnPropertyChanged(nameof(AccessibleName));
    }
}
