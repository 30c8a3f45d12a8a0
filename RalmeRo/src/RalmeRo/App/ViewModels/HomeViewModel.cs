/*
 * Drives the home screen: it turns the engine state reported by a service client into bindable
 * text, visibilities, brushes and commands. The power, pause, reconnect and stop commands call the
 * client, and their replies go through Apply, as do pushed status messages. Apply hands the result
 * to SetState, which logs the transition, sets State and starts or stops a two-second stats poll.
 * Client and core events can arrive off the UI thread, so they are queued onto the dispatcher
 * before they touch any state. Dispose stops the poll and detaches the five handlers attached to
 * the client, settings and route.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Live;
using RalmeRo.App.Services.Routing;
using RalmeRo.Contracts;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.ViewModels;

public sealed class HomeViewModel : ObservableObject, IDisposable
{
    private readonly ServiceClient _client;
    private readonly SettingsSync _sync;
    private readonly AppSettings _settings;
    private readonly RouteSelection _route;
    private readonly DispatcherQueueTimer _statsTimer;
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Changed only through SetState, so every change also logs the transition and manages the
    /// stats timer.
    /// </summary>
    private HomeState _state;
    private EngineError? _error;
    /// <summary>
    /// The latest engine counters, set only by the poll while On; SetState resets it to null on
    /// leaving On, so the cards then show zero counts.
    /// </summary>
    private CoreStats? _stats;
    /// <summary>
    /// Non-null only while the status reports app mode; null means all traffic is redirected.
    /// </summary>
    private string? _socksListen;

    private static readonly TimeSpan StatsInterval = TimeSpan.FromSeconds(2);

    private string? _coreVersion;
    /// <summary>
    /// Set by StartAsync and cleared by LogTransition, so each user start logs exactly one
    /// connect_ended, whether it succeeds or fails.
    /// </summary>
    private bool _startRequested;
    /// <summary>
    /// Kept only while a status says Paused; PausedUntil hides it again outside the Paused state.
    /// </summary>
    private DateTimeOffset? _pausedUntil;

    /// <summary>
    /// Holds the unreachable-host and DNS-failure alerts; SetState clears them whenever the state
    /// is anything but On.
    /// </summary>
    private readonly HomeAlerts _alerts = new();
    /// <summary>
    /// The engine's condition label, kept only while the engine is Running.
    /// </summary>
    private string? _condition;

    /// <summary>
    /// Raised from LogTransition only when On is reached after a start requested through this view
    /// model, not when a pushed status alone turns the engine on.
    /// </summary>
    public event EventHandler? TurnedOnByUser;

    public HomeViewModel(ServiceClient client, SettingsSync sync, AppSettings settings, RouteSelection route, DispatcherQueue dispatcher)
    {
        _client = client;
        _sync = sync;
        _settings = settings;
        _route = route;
        _dispatcher = dispatcher;
        // Power is disabled while Connecting, Stopping or ServiceUnavailable; TogglePowerAsync
        // stops only from On and starts or resumes from the other allowed states.
        PowerCommand = new AsyncRelayCommand(TogglePowerAsync, () => State is HomeState.Off or HomeState.Paused or HomeState.On or HomeState.Error);
        TurnOnCommand = new AsyncRelayCommand(StartAsync, () => State is HomeState.Off or HomeState.Paused or HomeState.Error);
        // Pause, reconnect and turn-off also need a live pipe, because the client cannot send
        // anything without one.
        PauseCommand = new AsyncRelayCommand(PauseAsync, () => State == HomeState.On && _client.IsConnected);
        OpenRecentCommand = new RelayCommand(() =>
        {
            // The host is looked up again at click time, so a click after the alert has lapsed
            // does nothing.
            if (_alerts.RecentHost(DateTimeOffset.UtcNow) is { } host)
            {
                Analytics.Log("home_banner_opened", ("kind", "unreachable"), ("page", "Inspect"));
                App.Current?.ShowInspect(host);
            }
        });
        ReconnectCommand = new AsyncRelayCommand(ReconnectAsync, () => State == HomeState.On && _client.IsConnected);
        TurnOffCommand = new AsyncRelayCommand(StopAsync, () => State is HomeState.Connecting or HomeState.On && _client.IsConnected);
        // The timer comes from the dispatcher, so ticks run on the UI thread; RefreshStatsAsync
        // swallows I/O and timeout failures, so a failed tick is simply retried on the next one.
        _statsTimer = dispatcher.CreateTimer();
        _statsTimer.Interval = StatsInterval;
        _statsTimer.Tick += async (_, _) => await RefreshStatsAsync();
        _client.StatusChanged += OnStatus;
        _client.CoreEventReceived += OnCoreEvent;
        _client.ConnectionChanged += OnConnectionChanged;
        _settings.PropertyChanged += OnSettingsChanged;
        _route.Changed += OnRouteChanged;
        // These labels are read once here and never raised as changed.
        ResumeText = Strings.Get("Home_Resume");
        DnsWarningTitle = Strings.Get("Home_DnsWarning_Title");
        DnsWarningText = Strings.Get("Home_DnsWarning_Text");
        ReconnectText = Strings.Get("Home_Reconnect");
        WarnBrush = ThemeBrushes.Warn;
        PowerAccessibleName = Strings.Get("Home_PowerButton_Name");
        FixText = Strings.Get("Home_FixInSettings");
        StatusBlockedNote = Strings.Get("Home_StatusBlockedNote");
    }

    public AsyncRelayCommand PowerCommand { get; }
    public AsyncRelayCommand TurnOnCommand { get; }
    public AsyncRelayCommand TurnOffCommand { get; }
    public AsyncRelayCommand PauseCommand { get; }
    public RelayCommand OpenRecentCommand { get; }
    public AsyncRelayCommand ReconnectCommand { get; }

    public DateTimeOffset? PausedUntil => State == HomeState.Paused ? _pausedUntil : null;

    /// <summary>
    /// Outside Paused this is empty; when Paused with a deadline, for example 14:30 local, the
    /// deadline is shown in the culture's short time pattern ("t"); with no deadline the
    /// manual-pause text is used.
    /// </summary>
    public string PausedText =>
        State != HomeState.Paused ? "" :
        PausedUntil is { } until
            ? Strings.Format("Home_Paused_Until", until.ToLocalTime().ToString("t", CultureInfo.CurrentCulture))
            : Strings.Get("Home_Paused_Manual");

    public string PauseActionText => _settings.PauseActionText;

    public string ResumeText { get; }

    public Visibility PauseVisibility => State == HomeState.On ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ResumeVisibility => State == HomeState.Paused ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// RecentHost is given the current time, so the answer can lapse with no event arriving; the
    /// stats poll raises this again on every tick so the banner can disappear.
    /// </summary>
    public string RecentUnreachableText => _alerts.RecentHost(DateTimeOffset.UtcNow) is { } host
        ? Strings.Format("Home_RecentUnreachable", host)
        : "";

    public Visibility RecentUnreachableVisibility =>
        State == HomeState.On && _alerts.RecentHost(DateTimeOffset.UtcNow) is not null
            ? Visibility.Visible : Visibility.Collapsed;

    public string DnsWarningTitle { get; }
    public string DnsWarningText { get; }
    public Visibility DnsWarningVisibility =>
        State == HomeState.On && _alerts.DnsAllFailed ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hiding the condition outside On keeps a stale label from driving the banner or the
    /// connection card.
    /// </summary>
    public string? Condition => State == HomeState.On ? _condition : null;
    public bool IsUnstable => Condition == Names.Unstable;
    public Visibility ConditionVisibility => Condition is null ? Visibility.Collapsed : Visibility.Visible;
    public string ConditionText => Condition switch
    {
        Names.Unstable => Strings.Get("Home_Condition_Unstable"),
        Names.Connecting => Strings.Get("Home_Condition_Connecting"),
        _ => "",
    };
    public string ConditionHelp => Condition switch
    {
        Names.Unstable => Strings.Get("Home_ConditionHelp_Unstable"),
        Names.Connecting => Strings.Get("Home_ConditionHelp_Connecting"),
        _ => "",
    };
    /// <summary>
    /// Unstable picks the first glyph and the warning brush; any other condition, including none,
    /// picks the second glyph and the secondary brush.
    /// </summary>
    public string ConditionGlyph => IsUnstable ? "\uE73E" : "\uE895";
    public Brush ConditionBrush => IsUnstable ? ThemeBrushes.Warn : ThemeBrushes.Secondary;
    public Visibility ReconnectVisibility => IsUnstable ? Visibility.Visible : Visibility.Collapsed;
    public string ReconnectText { get; }
    public Brush WarnBrush { get; }

    /// <summary>
    /// Collapsed once the app is on.
    /// </summary>
    public Visibility StepsVisibility => State == HomeState.On ? Visibility.Collapsed : Visibility.Visible;

    public HomeState State
    {
        get => _state;
        // Notifications and command re-queries are raised only when SetProperty reports an actual
        // change; values that depend on fields rather than on State are raised separately by Apply
        // and SetState.
        private set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsOn));
                OnPropertyChanged(nameof(EngineMode));
                OnPropertyChanged(nameof(PowerActionText));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(FixVisibility));
                OnPropertyChanged(nameof(Condition));
                OnPropertyChanged(nameof(StepsVisibility));
                RefreshStatusBanners();
                OnPropertyChanged(nameof(PausedUntil));
                OnPropertyChanged(nameof(PauseVisibility));
                OnPropertyChanged(nameof(ResumeVisibility));
                OnPropertyChanged(nameof(RecentUnreachableVisibility));
                OnPropertyChanged(nameof(DnsWarningVisibility));
                PowerCommand.NotifyCanExecuteChanged();
                TurnOnCommand.NotifyCanExecuteChanged();
                TurnOffCommand.NotifyCanExecuteChanged();
                PauseCommand.NotifyCanExecuteChanged();
                ReconnectCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsOn => State == HomeState.On;

    /// <summary>
    /// Which traffic the engine is redirecting: app-only once a SOCKS listener
    /// is reported, all traffic otherwise. Only meaningful while on; <c>null</c> otherwise.
    /// </summary>
    public string? EngineMode => !IsOn ? null
        : _socksListen is not null ? Names.ModeApp
        : Names.ModeAll;

    public string? CoreVersion
    {
        get => _coreVersion;
        private set => SetProperty(ref _coreVersion, value);
    }

    /// <summary>
    /// Error and ServiceUnavailable share one message, and Off or any unlisted state falls to the
    /// Off text.
    /// </summary>
    public string StateText => State switch
    {
        HomeState.Connecting => Strings.Get("Home_Connecting"),
        HomeState.On => Strings.Get("Home_On"),
        HomeState.Paused => Strings.Get("Home_Paused"),
        HomeState.Stopping => Strings.Get("Home_Stopping"),
        HomeState.Error or HomeState.ServiceUnavailable => Strings.Get("Home_NeedsAttention"),
        _ => Strings.Get("Home_Off"),
    };

    public string PowerActionText => State switch
    {
        HomeState.On => Strings.Get("Home_TurnOff"),
        HomeState.Paused => Strings.Get("Home_Resume"),
        _ => Strings.Get("Home_TurnOn"),
    };

    public string PowerAccessibleName { get; }
    public string FixText { get; }
    public Visibility FixVisibility => State == HomeState.Error ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// States that have no detail return an empty string, which DetailVisibility turns into
    /// Collapsed.
    /// </summary>
    public string DetailText => State switch
    {
        HomeState.Off => Strings.Get("Home_Detail_Off"),
        HomeState.Paused => PausedText,
        HomeState.Error => DescribeError(_error),
        HomeState.ServiceUnavailable => Strings.Get("Home_Detail_ServiceUnavailable"),
        _ => "",
    };

    public Visibility DetailVisibility =>
        string.IsNullOrEmpty(DetailText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// While On, an unstable condition wins over a connecting condition, and with neither the text
    /// names the route in effect or says all traffic; every state other than Connecting and On
    /// shows the paused text.
    /// </summary>
    public string StatusConnectionValue =>
        State switch
        {
            HomeState.Connecting => Strings.Get("Home_Status_Connection_Off"),
            HomeState.On => Condition == Names.Unstable
                ? Strings.Get("Home_Status_Connection_Unstable")
                : Condition == Names.Connecting
                    ? Strings.Get("Home_Status_Connection_Connecting")
                    : (_route.InEffect is null
                        ? Strings.Get("Home_Status_Connection_All")
                        : Strings.Format("Home_Status_Connection_App", _route.InEffect.Name)),
            _ => Strings.Get("Home_Status_Connection_Paused"),
        };

    /// <summary>
    /// While On with no condition, the note depends on whether a SOCKS listen address was reported;
    /// with a condition, it repeats the condition help.
    /// </summary>
    public string StatusConnectionNote =>
        IsOn
            ? Condition is null
                ? (string.IsNullOrEmpty(_socksListen)
                    ? Strings.Get("Home_Status_Connection_Note_All")
                    : Strings.Format("Home_Status_Connection_Note_App", _socksListen))
                : ConditionHelp
            : Strings.Get("Home_Status_Connection_Note_Off");

    public string StatusIspDnsValue =>
        IsOn ? Strings.Get("Home_Status_IspDns_Redirected") : Strings.Get("Home_Status_IspDns_Off");

    public string StatusIspDnsNote =>
        IsOn
            ? (string.IsNullOrEmpty(_socksListen)
                ? Strings.Get("Home_Status_IspDns_Note_NoAdapter")
                : Strings.Get("Home_Status_IspDns_Note_Redirected"))
            : Strings.Get("Home_Status_IspDns_Note_Off");

    public string StatusSecureDnsValue
    {
        // With a label the provider table recognises, the result reads "Name · KIND" with the kind
        // upper-cased; an unrecognised label is shown as it was reported.
        get
        {
            if (!IsOn) return Strings.Get("Home_Status_SecureDns_Off");

            var upstream = KnownUpstream;
            if (upstream is null) return Strings.Get("Home_Status_SecureDns_Pending");
            var provider = DnsProvider.FromUpstreamLabel(upstream);
            if (provider is null) return upstream;
            return $"{provider.Name} · {provider.Kind.ToUpperInvariant()}";
        }
    }

    public string StatusSecureDnsNote
    {
        get
        {
            // While off, the note describes the choice from settings, because no engine-reported
            // upstream exists yet.
            if (!IsOn)
            {
                return Strings.Format("Home_Status_SecureDns_Note_Off", _settings.DnsChoiceDescription);
            }

            var upstream = KnownUpstream;
            return upstream is null ? Strings.Get("Home_Status_SecureDns_Note_Wait")
                : Strings.Format("Home_Status_SecureDns_Note_On", DnsProvider.FromUpstreamLabel(upstream)?.Host ?? upstream);
        }
    }

    public bool IsSecureDnsKnown => IsOn && KnownUpstream is not null;

    /// <summary>
    /// Before the first stats sample arrives, the count shows 0.
    /// </summary>
    public string StatusBypassValue =>
        IsOn
            ? Strings.Format("Home_Status_Bypass_On", _stats?.DesyncedTotal ?? 0)
            : Strings.Get("Home_Status_Bypass_Off");

    public string StatusBypassNote => Strings.Format("Home_Status_Bypass_Note", _settings.TechniqueDescription);

    /// <summary>
    /// Visible only once there is a refusal to report.
    /// </summary>
    public Visibility StatusBlockedVisibility =>
        IsOn && _stats is not null && _stats.BlockedTotal > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string StatusBlockedValue =>
        Strings.Format("Home_Status_Blocked_Count", _stats?.BlockedTotal ?? 0);

    public string StatusBlockedNote { get; }

    /// <summary>
    /// The provider the engine reported using, once it has a sample to report
    /// one in. Engine-sourced rather than read back from settings.
    /// </summary>
    /// <remarks>
    /// Held only once at least one query has passed through, so a running
    /// engine that has not yet served a name does not state a resolver.
    /// </remarks>
    private string? KnownUpstream => _stats is { DnsQueries: > 0, DnsUpstream: { Length: > 0 } u } ? u : null;

    /// <summary>
    /// Any state other than On goes to StartAsync, which resumes instead when the state is Paused.
    /// </summary>
    private async Task TogglePowerAsync() => await (State == HomeState.On ? StopAsync() : StartAsync());

    private async Task StartAsync()
    {
        // Captured before SetState, because the state switches to Connecting on the next lines.
        var wasPaused = State == HomeState.Paused;
        _startRequested = true;
        // Connecting disables the power and turn-on commands, so a second click cannot send a
        // second start while this one is in flight.
        SetState(HomeState.Connecting, null);

        try
        {
            // The push comes first, so the engine starts on the current settings.
            await _sync.PushAsync();

            // Resuming applies the current settings first (the push above) and then
            // resumes, so the saved configuration is what comes back on.
            PipeMessage reply = wasPaused ? await _client.ResumeAsync() : await _client.StartEngineAsync();
            Apply(reply);
        }
        catch (Exception ex) when (ex is System.IO.IOException or TimeoutException)
        {
            // Tell a dead core from one that has not been (re)started.
            SetState(_client.IsConnected ? HomeState.Error : HomeState.ServiceUnavailable,
                new EngineError(Names.ErrorService, ex.Message, null));
        }
    }

    private async Task PauseAsync()
    {
        // Stopping disables the commands until the reply sets the resulting state.
        SetState(HomeState.Stopping, null);
        // A positive PauseMinutes gives an absolute UTC deadline, so 15 at 10:00 UTC becomes 10:15
        // UTC; zero or less gives null, a pause with no end.
        DateTimeOffset? until = _settings.PauseMinutes is > 0 and var minutes
            ? DateTimeOffset.UtcNow.AddMinutes(minutes) : null;

        try
        {
            Apply(await _client.PauseAsync(until));
        }
        catch (Exception ex) when (ex is System.IO.IOException or TimeoutException)
        {
            SetState(_client.IsConnected ? HomeState.Error : HomeState.ServiceUnavailable,
                new EngineError(Names.ErrorService, ex.Message, null));
        }
    }

    private async Task ReconnectAsync()
    {
        // The state is left at On while the request runs, so only the reply, or a failure, changes
        // it.
        try
        {
            Apply(await _client.ReconnectAsync());
        }
        catch (Exception ex) when (ex is System.IO.IOException or TimeoutException)
        {
            SetState(_client.IsConnected ? HomeState.Error : HomeState.ServiceUnavailable,
                new EngineError(Names.ErrorService, ex.Message, null));
        }
    }

    private async Task StopAsync()
    {
        SetState(HomeState.Stopping, null);

        try
        {
            Apply(await _client.StopEngineAsync());
        }
        catch (Exception ex) when (ex is System.IO.IOException or TimeoutException)
        {
            SetState(_client.IsConnected ? HomeState.Error : HomeState.ServiceUnavailable,
                new EngineError(Names.ErrorService, ex.Message, null));
        }
    }

    private async Task RefreshStatsAsync()
    {
        // The state is checked both before and after the await because it can change while the
        // request runs; a sample that arrives after leaving On is dropped, so _stats stays null as
        // SetState left it.
        if (State != HomeState.On || !_client.IsConnected) return;
        try
        {
            // Replies other than StatsMessage are ignored.
            if (await _client.GetStatsAsync() is StatsMessage stats && State == HomeState.On)
            {
                _stats = stats.Stats;
                RefreshStatusCards();
                OnPropertyChanged(nameof(RecentUnreachableText));
                OnPropertyChanged(nameof(RecentUnreachableVisibility));
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or TimeoutException) { }
    }

    private void OnStatus(object? sender, StatusMessage status)
    {
        // Pushed statuses can arrive off the UI thread, so they are queued to the dispatcher
        // before any bound property is touched.
        _dispatcher.TryEnqueue(() => Apply(status));
    }

    private void Apply(PipeMessage reply)
    {
        // Message types other than status and error are ignored.
        switch (reply)
        {
            case StatusMessage status:
                Apply(status);
                break;
            case ErrorMessage error:
                SetState(HomeState.Error, error.Error);
                break;
        }
    }

    private void Apply(StatusMessage status)
    {
        // The fields are updated before SetState so that LogTransition and the notifications it
        // raises already see the new mode and condition.
        CoreVersion = status.CoreVersion;
        _socksListen = status.Mode == Names.ModeApp ? status.SocksListen : null;
        _pausedUntil = status.Paused == true ? status.PausedUntil : null;
        _condition = status.State == EngineState.Running ? status.Condition : null;
        // Paused is chosen only when the engine state is none of the listed ones and the status
        // flags a pause; otherwise the result is Off.
        var state = status.State switch
        {
            EngineState.Running => HomeState.On,
            EngineState.Starting => HomeState.Connecting,
            EngineState.Stopping => HomeState.Stopping,
            EngineState.Error => HomeState.Error,
            _ => status.Paused == true ? HomeState.Paused : HomeState.Off,
        };
        SetState(state, status.Error);
        // These values can change while State stays the same, when the setter raises nothing, so
        // they are raised here as well.
        OnPropertyChanged(nameof(EngineMode));
        OnPropertyChanged(nameof(Condition));
        OnPropertyChanged(nameof(DetailText));
        RefreshStatusBanners();
        RefreshStatusCards();
    }

    private void SetState(HomeState state, EngineError? error)
    {
        var prior = State;
        // Logged before State is assigned, so the transition compares the new state against the
        // old one.
        LogTransition(state, prior);
        _error = error;
        // With the service gone, the values the core reported can no longer be trusted, so they
        // are cleared.
        if (state == HomeState.ServiceUnavailable)
        {
            CoreVersion = null;
            _socksListen = null;
            _condition = null;
        }
        // Alert notifications are raised only when Clear reports that it had something to clear.
        if (state != HomeState.On && _alerts.Clear()) RefreshUnstableState();
        State = state;
        // Re-entering On while the timer already runs does not restart it; a first entry polls at
        // once instead of waiting two seconds, and this runs after State is set so the poll's own
        // guard passes.
        if (state == HomeState.On)
        {
            if (!_statsTimer.IsRunning)
            {
                _statsTimer.Start();
                _ = RefreshStatsAsync();
            }
        }
        else
        {
            _statsTimer.Stop();
            _stats = null;
        }
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(DetailVisibility));
        RefreshStatusCards();
    }

    private void LogTransition(HomeState state, HomeState was)
    {
        // A call that does not change the state logs nothing.
        if (state == was) return;

        // The checks run in order and each one returns, so a start request produces one
        // connect_ended, whose result is app mode when a SOCKS listener was reported and all
        // traffic otherwise.
        if (state == HomeState.On && _startRequested)
        {
            _startRequested = false;
            Analytics.Log("connect_ended", ("result", _socksListen is null ? Names.ModeAll : Names.ResultAppMode));
            TurnedOnByUser?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (state is HomeState.Error or HomeState.ServiceUnavailable && _startRequested)
        {
            _startRequested = false;
            Analytics.Log("connect_ended", ("result", Names.ResultError));
            return;
        }

        // A start that drops back from Connecting to Off counts as a failed connect.
        if (state == HomeState.Off && was == HomeState.Connecting && _startRequested)
        {
            _startRequested = false;
            Analytics.Log("connect_ended", ("result", Names.ResultError));
            return;
        }

        // A pause moves to Paused and not to Off, so it is not logged as a disconnect.
        if (state == HomeState.Off && was is HomeState.On or HomeState.Stopping)
        {
            Analytics.Log("disconnect", []);
        }
    }

    private void OnCoreEvent(object? sender, CoreEvent ev)
    {
        // Alerts are updated on the UI thread, and notifications are raised only when OnEvent
        // reports a change.
        _dispatcher.TryEnqueue(() =>
        {
            if (_alerts.OnEvent(ev.Type, ev.Change, ev.Host, DateTimeOffset.UtcNow)) RefreshUnstableState();
        });
    }

    private void RefreshUnstableState()
    {
        OnPropertyChanged(nameof(RecentUnreachableText));
        OnPropertyChanged(nameof(RecentUnreachableVisibility));
        OnPropertyChanged(nameof(DnsWarningVisibility));
    }

    private void RefreshStatusBanners()
    {
        OnPropertyChanged(nameof(PausedText));
        OnPropertyChanged(nameof(IsUnstable));
        OnPropertyChanged(nameof(ConditionVisibility));
        OnPropertyChanged(nameof(ConditionText));
        OnPropertyChanged(nameof(ConditionHelp));
        OnPropertyChanged(nameof(ConditionGlyph));
        OnPropertyChanged(nameof(ConditionBrush));
        OnPropertyChanged(nameof(ReconnectVisibility));
    }

    private void RefreshStatusCards()
    {
        OnPropertyChanged(nameof(StatusConnectionValue));
        OnPropertyChanged(nameof(StatusConnectionNote));
        OnPropertyChanged(nameof(StatusIspDnsValue));
        OnPropertyChanged(nameof(StatusIspDnsNote));
        OnPropertyChanged(nameof(StatusSecureDnsValue));
        OnPropertyChanged(nameof(StatusSecureDnsNote));
        OnPropertyChanged(nameof(IsSecureDnsKnown));
        OnPropertyChanged(nameof(StatusBlockedVisibility));
        OnPropertyChanged(nameof(StatusBlockedValue));
        OnPropertyChanged(nameof(StatusBypassValue));
        OnPropertyChanged(nameof(StatusBypassNote));
    }

    /// <summary>
    /// Only DebugLog, PauseMinutes and SelectedProviders are acted on; other settings changes are
    /// ignored here.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.DebugLog))
        {
            OnPropertyChanged(nameof(AppSettings.DebugLog));
        }
        if (e.PropertyName is nameof(AppSettings.PauseMinutes) or nameof(AppSettings.SelectedProviders))
        {
            RefreshStatusCards();
        }
    }

    /// <summary>
    /// Only the connection card depends on the route.
    /// </summary>
    private void OnRouteChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(StatusConnectionValue));
    }

    /// <summary>
    /// The connection flag can arrive off the UI thread, so it is queued to the dispatcher first.
    /// </summary>
    private void OnConnectionChanged(object? sender, bool connected)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!connected)
            {
                // Only a loss is handled here. After the pipe comes back, the status the client asks
                // for on connecting sets the state.
                SetState(HomeState.ServiceUnavailable, null);
            }
        });
    }

    /// <summary>
    /// Engine-side codes wrap the message in the engine text, a missing core gets fixed text, and
    /// anything else shows the raw message, or an empty string when the error is null.
    /// </summary>
    private static string DescribeError(EngineError? error) => error?.Code switch
    {
        Names.ErrorPrepare or Names.ErrorUnexpectedExit or Names.ErrorStart =>
            Strings.Format("Home_Error_Engine", error.Message),
        Names.ErrorNoCore => Strings.Get("Home_Error_NoCore"),
        _ => error?.Message ?? "",
    };

    /// <summary>
    /// The timer's Tick handler is not detached, but stopping the timer ends the ticks.
    /// </summary>
    public void Dispose()
    {
        _statsTimer.Stop();
        _settings.PropertyChanged -= OnSettingsChanged;
        _route.Changed -= OnRouteChanged;
        _client.StatusChanged -= OnStatus;
        _client.CoreEventReceived -= OnCoreEvent;
        _client.ConnectionChanged -= OnConnectionChanged;
    }
}
