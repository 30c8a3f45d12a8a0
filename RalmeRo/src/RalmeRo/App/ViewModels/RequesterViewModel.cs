using System.Collections.ObjectModel;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Domains;
using RalmeRo.Contracts;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.ViewModels;

public enum RequesterView { Timeline, ByDomain, ByApp }

public sealed partial class RequesterViewModel : ObservableObject
{
    /// <summary>
    /// Also the number of newest ids a single read asks for.
    /// </summary>
    public const uint PageSize = 300;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly ServiceClient _client;
    private readonly HomeViewModel _home;
    private readonly AppSettings _settings;
    private readonly AppState _state;
    private readonly DispatcherQueueTimer _timer;

    private List<FlowRecord> _flows = [];
    private ulong _clearedUpTo;   // rows with an id at or below this are hidden
    private ulong _lastSeen;      // highest flow id read, to notice the core restarting
    private bool _active;
    private bool _reading;
    private bool _paused;
    private string? _updatedAt;

    private RequesterView _view = RequesterView.Timeline;
    private FlowKind? _status;
    private string _query = "";
    private string? _domain;     // a domain picked to show on its own
    private string? _app;        // an app key picked in the filter, or null for "all"
    private string _appSignature = "";
    private bool _hasApps;       // false until the machine logs an app; the app control waits for it
    private FlowProto _proto;
    private FlowSort _sort = FlowSort.Newest;
    private bool _filterOpen;
    private int _visibleCount;
    private int _shownCount;

    public RequesterViewModel(ServiceClient client, HomeViewModel home, AppSettings settings, AppState state,
                              DispatcherQueue dispatcher)
    {
        _client = client;
        _home = home;
        _settings = settings;
        _state = state;
        _timer = dispatcher.CreateTimer();
        _timer.Interval = PollInterval;
        _timer.Tick += OnTick;
        _home.PropertyChanged += OnHomeChanged;
        _settings.PropertyChanged += OnSettingChanged;
        AppCatalog.Changed += OnCatalogChanged;

        // The leading null chip stands for all statuses.
        List<StatusChip> chips = [new StatusChip(null)];
        chips.AddRange(FlowInfo.AllKinds.Select(k => new StatusChip(k)));
        Chips = chips;

        // Resuming reads at once instead of waiting up to PollInterval for the next tick.
        TogglePauseCommand = new RelayCommand(() => { IsPaused = !IsPaused; if (!IsPaused) _ = RefreshAsync(); });
        ClearCommand = new RelayCommand(() =>
        {
            // Hides everything read so far. _lastSeen covers ids the core reported even when they
            // were not in the page, and _flows[0] is the newest because Absorb sorts the buffer
            // newest first.
            _clearedUpTo = Math.Max(_lastSeen, _flows.Count > 0 ? _flows[0].Id : 0);
            Recompute();
        });
        DismissBannerCommand = new RelayCommand(DismissBanner);
        ResetFiltersCommand = new RelayCommand(() => ResetFilters());
        StopFilteringCommand = new RelayCommand(() => ResetFilters(closePanel: true));
        ClearDomainCommand = new RelayCommand(() => Domain = null);
        ShowTimelineCommand = new RelayCommand(() => View = RequesterView.Timeline);
        ShowByDomainCommand = new RelayCommand(() => View = RequesterView.ByDomain);
        ShowByAppCommand = new RelayCommand(() => View = RequesterView.ByApp);
        ClearAppCommand = new RelayCommand(() => AppFilter = null);
        ToggleFilterPanelCommand = new RelayCommand(() => FilterOpen = !FilterOpen);
        OpenFilterPanelCommand = new RelayCommand(() => FilterOpen = true);
        TurnOnRecordingCommand = new RelayCommand(() => _settings.RequesterLog = true);

        // The first pass runs on an empty buffer, so the chips and visibility flags start out
        // consistent.
        Recompute();
    }

    public RelayCommand TogglePauseCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand DismissBannerCommand { get; }
    public RelayCommand ResetFiltersCommand { get; }
    public RelayCommand StopFilteringCommand { get; }
    public RelayCommand ClearDomainCommand { get; }
    public RelayCommand ShowTimelineCommand { get; }
    public RelayCommand ShowByDomainCommand { get; }
    public RelayCommand ShowByAppCommand { get; }
    public RelayCommand ClearAppCommand { get; }
    public RelayCommand TurnOnRecordingCommand { get; }
    public ObservableCollection<AppChoice> AppChoices { get; } = [];
    public RelayCommand ToggleFilterPanelCommand { get; }
    public RelayCommand OpenFilterPanelCommand { get; }

    /// <summary>Rows stay put from one pass to the next; only what changed moves.</summary>
    public ObservableCollection<RequesterRow> Rows { get; } = [];
    public IReadOnlyList<StatusChip> Chips { get; }

    public IReadOnlyList<string> ProtoChoices { get; } =
        [Strings.Get(Strings.RequesterAnyProto), Strings.Get(Strings.RequesterTcp), Strings.Get(Strings.RequesterUdp)];

    public IReadOnlyList<string> SortChoices { get; } =
        [Strings.Get(Strings.RequesterSortNewest), Strings.Get(Strings.RequesterSortTraffic),
         Strings.Get(Strings.RequesterSortName)];

    // --- paused ---
    public bool IsPaused
    {
        get => _paused;
        private set
        {
            if (SetProperty(ref _paused, value))
            {
                OnPropertyChanged(nameof(LiveText));
                OnPropertyChanged(nameof(LiveActionText));
                OnPropertyChanged(nameof(LiveDotVisibility));
                OnPropertyChanged(nameof(PausedGlyphVisibility));
            }
        }
    }

    /// <summary>LIVE when reading, PAUSED when the table is frozen.</summary>
    public string LiveText => Strings.Get(_paused ? Strings.RequesterPaused : Strings.RequesterLive);

    /// <summary>What the control would do if pressed.</summary>
    public string LiveActionText => Strings.Get(_paused ? Strings.CommonStart : Strings.CommonPause);

    public Visibility LiveDotVisibility => _paused ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PausedGlyphVisibility => _paused ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>When the table was last read.</summary>
    public string UpdatedText => _updatedAt is null ? "" : Strings.Format(Strings.RequesterUpdated, _updatedAt);
    public Visibility UpdatedVisibility => _updatedAt is null ? Visibility.Collapsed : Visibility.Visible;

    // --- timeline / by domain ---
    public RequesterView View
    {
        get => _view;
        set
        {
            if (SetProperty(ref _view, value))
            {
                OnPropertyChanged(nameof(TimelineBackground));
                OnPropertyChanged(nameof(TimelineForeground));
                OnPropertyChanged(nameof(ByDomainBackground));
                OnPropertyChanged(nameof(ByDomainForeground));
                OnPropertyChanged(nameof(ByAppBackground));
                OnPropertyChanged(nameof(ByAppForeground));
                Recompute();
            }
        }
    }

    public Brush TimelineBackground => SegmentBg(_view == RequesterView.Timeline);
    public Brush TimelineForeground => SegmentFg(_view == RequesterView.Timeline);
    public Brush ByDomainBackground => SegmentBg(_view == RequesterView.ByDomain);
    public Brush ByDomainForeground => SegmentFg(_view == RequesterView.ByDomain);
    public Brush ByAppBackground => SegmentBg(_view == RequesterView.ByApp);
    public Brush ByAppForeground => SegmentFg(_view == RequesterView.ByApp);

    private static Brush SegmentBg(bool selected) => selected
        ? ThemePalette.MintDeep
        : (Brush)Application.Current.Resources["ControlAltFillColorSecondaryBrush"];

    private static Brush SegmentFg(bool selected) => selected
        ? ThemePalette.White
        : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];

    // --- app ---

    /// <summary>
    /// True while the flows on hand carry an app; False while there are none to narrow on.
    /// The app control and its filters wait for it, so they stay hidden until there is
    /// something they can do.
    /// </summary>
    public bool HasApps => _hasApps;
    public Visibility AppVisibility => _hasApps ? Visibility.Visible : Visibility.Collapsed;

    // --- filter panel ---
    public bool FilterOpen
    {
        get => _filterOpen;
        set
        {
            if (SetProperty(ref _filterOpen, value))
            {
                OnPropertyChanged(nameof(FilterPanelVisibility));
                OnPropertyChanged(nameof(FilterButtonText));
            }
        }
    }

    public Visibility FilterPanelVisibility => _filterOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>"Filters" when nothing is set, "Filters · 2" when something is.</summary>
    public string FilterButtonText
    {
        get
        {
            if (_filterOpen) return Strings.Get(Strings.RequesterHideFilters);
            // Counts the filters that are set; the panel being open shows "hide" instead.
            var n = ActiveFilterCount;
            return n > 0 ? Strings.Get(Strings.RequesterFilters) + " · " + n : Strings.Get(Strings.RequesterFilters);
        }
    }

    /// <summary>
    /// Empty shows everything matching the filters; non-empty narrows what remains.
    /// </summary>
    public string Query
    {
        get => _query;
        set { if (SetProperty(ref _query, value ?? "")) Recompute(); }
    }

    public string? Domain
    {
        get => _domain;
        private set
        {
            if (SetProperty(ref _domain, value))
            {
                OnPropertyChanged(nameof(DomainChipText));
                OnPropertyChanged(nameof(DomainChipVisibility));
                Recompute();
            }
        }
    }

    public string? AppFilter
    {
        get => _app;
        private set
        {
            if (SetProperty(ref _app, value))
            {
                OnPropertyChanged(nameof(AppChipText));
                OnPropertyChanged(nameof(AppChipVisibility));
                Recompute();
            }
        }
    }

    public string AppChipText => _app is null ? "" : Strings.Get(Strings.RequesterApp) + " · " + FlowInfo.AppLabel(_app);
    public Visibility AppChipVisibility => _app is not null ? Visibility.Visible : Visibility.Collapsed;

    public void SelectApp(string app) => AppFilter = app;

    public string DomainChipText => _domain is null ? "" : Strings.Get(Strings.RequesterDomain) + " · " + _domain;
    public Visibility DomainChipVisibility => _domain is not null ? Visibility.Visible : Visibility.Collapsed;

    public int ProtoIndex
    {
        get => (int)_proto;
        set
        {
            // Any index outside 0 to 2, such as the -1 a list sends when nothing is selected,
            // falls back to Any.
            var p = value is >= 0 and <= 2 ? (FlowProto)value : FlowProto.Any;
            if (SetProperty(ref _proto, p)) { OnPropertyChanged(nameof(ProtoIndex)); Recompute(); }
        }
    }

    public int SortIndex
    {
        get => (int)_sort;
        set
        {
            // Any index outside 0 to 2 falls back to Newest.
            var s = value is >= 0 and <= 2 ? (FlowSort)value : FlowSort.Newest;
            if (SetProperty(ref _sort, s)) { OnPropertyChanged(nameof(SortIndex)); Recompute(); }
        }
    }

    /// <summary>What is set, in one line, so it is plain why the table is empty.</summary>
    public string ActiveFilterText
    {
        get
        {
            List<string> parts = [];
            if (_status is { } k) parts.Add(Strings.Get(FlowInfo.LabelKey(k)));
            if (_query.Trim().Length > 0) parts.Add('“' + _query.Trim() + '”');
            if (_app is not null) parts.Add(FlowInfo.AppLabel(_app));
            if (_domain is not null) parts.Add(_domain);
            if (_proto != FlowProto.Any) parts.Add(_proto == FlowProto.Tcp ? Strings.Get(Strings.RequesterTcp) : Strings.Get(Strings.RequesterUdp));
            // A sort other than Newest is listed as well, so a reordered table explains itself.
            if (_sort != FlowSort.Newest) parts.Add(SortChoices[(int)_sort]);
            return Strings.Format(Strings.RequesterFilteringBy, string.Join(" · ", parts));
        }
    }

    /// <summary>How many of the parts ActiveFilterText lists are set.</summary>
    public int ActiveFilterCount =>
        (_status is null ? 0 : 1) + (_query.Trim().Length > 0 ? 1 : 0) + (_app is null ? 0 : 1)
        + (_domain is null ? 0 : 1) + (_proto != FlowProto.Any ? 1 : 0) + (_sort != FlowSort.Newest ? 1 : 0);

    public Visibility ActiveFilterVisibility => ActiveFilterCount > 0 ? Visibility.Visible : Visibility.Collapsed;

    public void SelectStatus(FlowKind? kind) { _status = kind; Recompute(); }

    // --- banner ---
    public Visibility BannerVisibility =>
        _state.Data.RequesterBannerDismissed ? Visibility.Collapsed : Visibility.Visible;

    // --- recording off ---
    private bool Recording => _settings.RequesterLog;
    public Visibility RecordingOffVisibility => Recording ? Visibility.Collapsed : Visibility.Visible;

    public Visibility OffNoteVisibility =>
        Recording && !_home.IsOn && _visibleCount > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EmptyVisibility =>
        Recording && _visibleCount == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Flows there to show, but the filters leave nothing — so blaming the recording would be wrong.</summary>
    public Visibility NoMatchVisibility =>
        Recording && _visibleCount > 0 && _shownCount == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ListVisibility => Recording && _shownCount > 0 ? Visibility.Visible : Visibility.Collapsed;

    // --- lifecycle ---
    public void Activate()
    {
        _active = true;
        // Coming back to the page always resumes live reading, even if it was paused before
        // leaving.
        IsPaused = false;
        // Redraws from the buffer straight away, before the first read comes back.
        Recompute();
        _timer.Start();
        _ = RefreshAsync();
    }

    public void Deactivate()
    {
        _active = false;
        _timer.Stop();
    }

    // --- rules ---
    public bool InAllowList(string domain) => _settings.AllowList.Contains(Normalize(domain));

    public DomainRule RuleFor(string domain) =>
        DomainRules.Current(Normalize(domain), _settings.DesyncList, _settings.AllowList, _settings.BlockList);

    public bool BlockListFull => _settings.BlockListFull;

    public bool SetRule(string domain, DomainRule rule)
    {
        var d = Normalize(domain);
        var before = ListsHolding(d);
        // Returns false both when the rule is refused and when no list actually changed. Analytics
        // is only recorded for a real change.
        if (!DomainRules.Apply(rule, d, _settings.DesyncList, _settings.AllowList, _settings.BlockList, _settings.BlockListFull)
            || ListsHolding(d) == before)
            return false;

        Analytics.RequesterRule(DomainRules.AnalyticsValue(rule), true);
        return true;
    }

    private (bool Desync, bool Allow, bool Block) ListsHolding(string d) =>
        (_settings.DesyncList.Contains(d), _settings.AllowList.Contains(d), _settings.BlockList.Contains(d));

    public bool IsAppBlocked(string app) => _settings.IsAppBlocked(app);

    public void SetAppBlocked(string app, bool blocked)
    {
        if (_settings.SetAppBlocked(app, blocked))
            Analytics.RequesterRule(RequesterRuleEvent.AppBlock, blocked);
    }

    public void ShowOnlyApp(string app)
    {
        ShowTimelineView();
        AppFilter = app;
    }

    public void ShowOnlyDomain(string domain)
    {
        ShowTimelineView();
        Domain = domain;
    }

    /// <summary>Switches to the timeline without a pass of its own; the caller's filter change runs it.</summary>
    private void ShowTimelineView()
    {
        // The field is set directly so that the View setter's Recompute does not run. Its bound
        // properties are raised by hand instead.
        _view = RequesterView.Timeline;
        OnPropertyChanged(nameof(View));
        OnPropertyChanged(nameof(TimelineBackground));
        OnPropertyChanged(nameof(TimelineForeground));
        OnPropertyChanged(nameof(ByDomainBackground));
        OnPropertyChanged(nameof(ByDomainForeground));
        OnPropertyChanged(nameof(ByAppBackground));
        OnPropertyChanged(nameof(ByAppForeground));
    }

    /// <summary>
    /// Falls back to trimming and lowercasing when the settings' normalizer returns null, so
    /// lookups and writes use the same form.
    /// </summary>
    private static string Normalize(string domain) =>
        AppSettings.NormalizeDomain(domain) ?? domain.Trim().ToLowerInvariant();

    /// <summary>Refreshes only while the Requester page is active and live.</summary>
    private async void OnTick(DispatcherQueueTimer sender, object args)
    {
        // A tick reads only when all of these hold: the page is active, it is not paused,
        // recording is on, the tunnel is on, and the window can be seen.
        if (_active && !_paused && Recording && _home.IsOn && (App.Current?.IsWindowVisible ?? false))
            await RefreshAsync();
    }

    private void ResetFilters(bool closePanel = false)
    {
        _status = null;
        // The fields are written directly so that clearing six filters costs a single Recompute at
        // the end, not one per setter.
        _query = "";
        _domain = null;
        _app = null;
        _proto = FlowProto.Any;
        _sort = FlowSort.Newest;
        OnPropertyChanged(nameof(Query));
        OnPropertyChanged(nameof(ProtoIndex));
        OnPropertyChanged(nameof(SortIndex));
        OnPropertyChanged(nameof(DomainChipText));
        OnPropertyChanged(nameof(DomainChipVisibility));
        OnPropertyChanged(nameof(AppChipText));
        OnPropertyChanged(nameof(AppChipVisibility));
        if (closePanel) FilterOpen = false;
        Recompute();
    }

    public async Task RefreshAsync()
    {
        // Only one read runs at a time. A tick that comes in while a read is still running is
        // skipped rather than queued.
        if (_reading || !Recording) return;
        if (!_client.IsConnected) return;
        if (!_home.IsOn) return;
        _reading = true;

        try
        {
            if (await _client.GetStatsAsync() is not StatsMessage sm || sm.Stats is not { } stats) return;
            // Reads only the newest page. With LastFlowId 1000 and PageSize 300, it asks for up to
            // 300 flows after id 700. At 300 or below it starts from 0, so the unsigned
            // subtraction never wraps.
            var after = stats.LastFlowId > PageSize ? stats.LastFlowId - PageSize : 0UL;
            if (await _client.GetFlowsAsync(after, PageSize) is not FlowsMessage fm || fm.Page is not { } page) return;
            // Pausing or leaving the page while the two awaits were running drops this result, so
            // the frozen table is not overwritten.
            if (!_active || _paused) return;

            // The stats and the page each report a last id. The larger one is kept, so an empty
            // page still moves the high-water mark forward.
            Absorb(page.Flows, Math.Max(stats.LastFlowId, page.LastId));
            _updatedAt = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
            OnPropertyChanged(nameof(UpdatedText));
            OnPropertyChanged(nameof(UpdatedVisibility));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidDataException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // Leave the last view in place; the next tick tries again.
        }
        finally
        {
            _reading = false;
            // Runs on every exit, including early returns and swallowed errors, so the visibility
            // flags always match what is on hand.
            Recompute();
        }
    }

    private void Absorb(IReadOnlyList<FlowRecord>? page, ulong lastId)
    {
        var incoming = (page ?? [])
            .Where(f => f is not null)
            .ToList();

        // An empty page still carries lastId, so a restart of the core is noticed even when no
        // flows come back.
        var highest = Math.Max(incoming.Count == 0 ? 0UL : incoming.Max(f => f.Id), lastId);

        // Ids only go up; a lower high-water mark means the core started again at id 0.
        if (highest < _lastSeen) _clearedUpTo = 0;
        _lastSeen = highest;

        // Newest first in the buffer.
        incoming.Sort((a, b) => b.Id.CompareTo(a.Id));
        // The buffer is replaced, not merged. It only ever holds the latest page, up to PageSize
        // flows.
        _flows = incoming;
    }

    private void DismissBanner()
    {
        _state.Data.RequesterBannerDismissed = true;
        _state.Save();
        OnPropertyChanged(nameof(BannerVisibility));
    }

    private void Recompute()
    {
        // Rows the user cleared stay hidden until the core starts counting again.
        var visible = _flows.Where(f => f.Id > _clearedUpTo).ToList();

        // Does the machine log which app, at all? Decided on what it has logged overall,
        // not on the current filter's result — otherwise the app control would vanish
        // just because the filter on hand matched none of it.
        var hasApps = visible.Any(f => !string.IsNullOrEmpty(f.App));
        if (hasApps != _hasApps)
        {
            _hasApps = hasApps;
            OnPropertyChanged(nameof(HasApps));
            OnPropertyChanged(nameof(AppVisibility));
        }
        // Passing an empty list when there are no apps clears the choices through the same
        // signature check.
        SyncAppChoices(hasApps ? visible : []);

        // Without the apps there is nothing they would filter on — so drop rather than lie.
        var view = _view == RequesterView.ByApp && !hasApps ? RequesterView.Timeline : _view;

        List<FlowRecord> narrowed = visible
            .Where(f => FlowInfo.Matches(f, _query))
            .Where(f => _domain is null || FlowInfo.Title(f) == _domain)
            .Where(f => _app is null || !hasApps || FlowInfo.AppKey(f) == _app)
            .Where(f => _proto switch
            {
                FlowProto.Tcp => string.Equals(f.Proto, "Tcp", StringComparison.OrdinalIgnoreCase),
                FlowProto.Udp => string.Equals(f.Proto, "Udp", StringComparison.OrdinalIgnoreCase),
                _ => true,
            })
            .ToList();

        foreach (var chip in Chips)
        {
            // Each chip counts flows after the other filters but before the status filter. That
            // way every chip shows what picking it would give.
            var n = narrowed.Count(chip.Accepts);
            chip.Label = Strings.Get(chip.LabelKey) + " · " + n.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // The chip with a null Kind stands for "all" and is selected when no status is set.
            chip.IsSelected = chip.Kind == _status;
        }

        var shown = narrowed
            .Where(f => _status is null || FlowInfo.Kind(f) == _status)
            .ToList();

        // Build the whole pass first and reconcile at the end. Replacing every row on
        // every poll rebuilds the list from zero, so its scroll keeps snapping to the top.
        List<string> keys = [];
        List<Func<RequesterRow>> creators = [];
        List<Action<RequesterRow>> updaters = [];

        switch (view)
        {
            case RequesterView.Timeline:
            {
                IOrderedEnumerable<FlowRecord> ordering = _sort switch
                {
                    FlowSort.Traffic => shown.OrderByDescending(FlowInfo.TotalBytes).ThenByDescending(f => f.Id),
                    FlowSort.Name => shown.OrderBy(FlowInfo.Title, StringComparer.OrdinalIgnoreCase).ThenByDescending(f => f.Id),
                    _ => shown.OrderByDescending(f => f.Id),
                };
                foreach (var f in ordering)
                {
                    keys.Add(RequesterRow.FlowKey(f));
                    // foreach gives each iteration its own f, so every lambda captures its own
                    // flow.
                    creators.Add(() => RequesterRow.ForFlow(f, hasApps));
                    updaters.Add(r => r.Update(f, hasApps));
                }
                break;
            }
            case RequesterView.ByDomain:
            case RequesterView.ByApp:
            {
                var byApp = view == RequesterView.ByApp;
                // Grouping is ordinal and case-sensitive, so keys that differ only in case become
                // separate cards. Sorting by name, however, ignores case.
                var groups = shown.GroupBy(byApp ? FlowInfo.AppKey : FlowInfo.Title, StringComparer.Ordinal)
                    .Select(g => (
                        Key: g.Key,
                        // The card reads the app's name, not the key behind it.
                        Title: byApp ? FlowInfo.AppLabel(g.Key) : g.Key,
                        Flows: (IReadOnlyList<FlowRecord>)g.ToList()));

                var ordering = _sort switch
                {
                    FlowSort.Traffic => groups.OrderByDescending(g => g.Flows.Sum(FlowInfo.TotalBytes)),
                    FlowSort.Name => groups.OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase),
                    _ => groups.OrderByDescending(g => g.Flows.Max(f => f.Id)),
                };

                foreach (var g in ordering)
                {
                    var title = g.Title;
                    var flows = g.Flows;
                    // By an app, the domains it reaches; on a domain card, the apps that reach it.
                    var top = byApp
                        ? FlowInfo.Top3(Ranked(flows, FlowInfo.Title))
                        : (hasApps ? FlowInfo.Top3(Ranked(flows, FlowInfo.AppName)) : "");
                    // On an app card the row gets the app's key, not its label.
                    var app = byApp ? g.Key : null;
                    // Group keys are built apart from flow keys, so switching views replaces the
                    // rows rather than reusing them.
                    keys.Add(byApp ? RequesterRow.AppGroupKey(g.Key) : RequesterRow.GroupKey(title));
                    creators.Add(() => RequesterRow.ForGroup(title, flows, top, app));
                    updaters.Add(r => r.Update(title, flows, top, app));
                }
                break;
            }
        }

        Reconcile(keys, creators, updaters);

        _visibleCount = visible.Count;
        _shownCount = shown.Count;
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(NoMatchVisibility));
        OnPropertyChanged(nameof(OffNoteVisibility));
        OnPropertyChanged(nameof(FilterButtonText));
        OnPropertyChanged(nameof(ActiveFilterVisibility));
        OnPropertyChanged(nameof(ActiveFilterText));
    }

    /// <summary>Values by how many flows show them, most first; ties in name order.</summary>
    private static IEnumerable<string> Ranked(IEnumerable<FlowRecord> flows, Func<FlowRecord, string> pick)
    {
        return flows.GroupBy(pick, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key);
    }

    /// <summary>
    /// Rebuilds the app list only when the choices actually change, so a refresh that
    /// changes nothing does not reset what is highlighted in it.
    /// </summary>
    private void SyncAppChoices(List<FlowRecord> flows)
    {
        var counts = flows.GroupBy(FlowInfo.AppKey, StringComparer.Ordinal)
            .Select(g => (Key: g.Key, Label: FlowInfo.AppLabel(g.Key), N: g.Count()))
            .OrderByDescending(a => a.N)
            .ThenBy(a => a.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The separators keep the key, label and count apart, so different lists cannot produce
        // the same signature. The count is part of it, so the labels refresh as the counts grow.
        var signature = string.Join("|", counts.Select(a => $"{a.Key}\u0001{a.Label}\u0001{a.N}"));
        if (signature == _appSignature) return;
        _appSignature = signature;

        AppChoices.Clear();
        foreach (var (key, label, n) in counts)
            AppChoices.Add(new AppChoice(key, label + " · " + n.ToString(System.Globalization.CultureInfo.CurrentCulture)));
    }

    /// <summary>Brings <see cref="Rows"/> to exactly <paramref name="keys"/>, reusing rows that are already there.</summary>
    private void Reconcile(List<string> keys, List<Func<RequesterRow>> creators, List<Action<RequesterRow>> updaters)
    {
        var wanted = new HashSet<string>(keys, StringComparer.Ordinal);

        // Stale rows are removed first, from the back so the indexes stay valid. This way the
        // forward pass below only meets rows that are still wanted.
        for (var i = Rows.Count - 1; i >= 0; i--)
            if (!wanted.Contains(Rows[i].Key)) Rows.RemoveAt(i);

        for (var i = 0; i < keys.Count; i++)
        {
            RequesterRow row;
            // A row already in place is kept and updated. Only rows whose position changed get
            // moved, and only missing ones get created.
            if (i < Rows.Count && Rows[i].Key == keys[i])
            {
                row = Rows[i];
                updaters[i](row);
            }
            else
            {
                var from = -1;
                // The search starts after i, because everything before i is already in its final
                // place.
                for (var j = i + 1; j < Rows.Count; j++)
                {
                    if (Rows[j].Key == keys[i]) { from = j; break; }
                }

                if (from >= 0)
                {
                    // A set that changed order brings its row up here rather than being rebuilt.
                    Rows.Move(from, i);
                    row = Rows[i];
                    updaters[i](row);
                }
                else
                {
                    row = creators[i]();
                    Rows.Insert(i, row);
                }
            }

            // Set on every pass because a row's position can change. The first row never gets a
            // divider.
            row.ShowDivider = i > 0;
        }

        // Once the stale rows are removed this should find nothing, but it guarantees that Rows
        // ends up exactly as long as keys.
        while (Rows.Count > keys.Count)
            Rows.RemoveAt(Rows.Count - 1);
    }

    private void OnHomeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(HomeViewModel.IsOn)) return;
        // The note is the only thing left behind; flows read while it was on stay listed.
        OnPropertyChanged(nameof(OffNoteVisibility));
        // Turning the tunnel on refreshes at once, as long as the page is being watched live.
        if (_active && _home.IsOn && !_paused) _ = RefreshAsync();
    }

    /// <summary>Recording was turned on or off.</summary>
    private void OnSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppSettings.RequesterLog)) return;

        OnPropertyChanged(nameof(RecordingOffVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        // If that is why the table is empty, stop saying so and ask to start instead.
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(NoMatchVisibility));
        OnPropertyChanged(nameof(OffNoteVisibility));
        // Also reads when the page is paused, since the pause check happens only after the awaits
        // in RefreshAsync.
        if (Recording && _active) _ = RefreshAsync();
    }

    /// <summary>The app catalog changed, so app names may have changed.</summary>
    private void OnCatalogChanged(object? sender, EventArgs e)
    {
        // App labels matter only while apps are logged. Without them there is no chip or choice to
        // relabel.
        if (!_hasApps) return;
        OnPropertyChanged(nameof(AppChipText));  // chip shows the app's name, which may have changed
        Recompute();                              // AppChoices and every app key must be recomputed
    }
}
