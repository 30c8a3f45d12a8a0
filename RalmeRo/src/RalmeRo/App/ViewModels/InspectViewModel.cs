/*
 * Checks one domain through the service and shows how it fares with and without the app's help,
 * then offers to adopt the strategy the probe found. RunAsync normalizes the input, sends a
 * single-domain probe through ServiceClient and passes the first result of the report to Render.
 * Render stores that result and rebuilds the before and after rows. Most display properties are
 * computed from the stored result, so Render raises their change notifications itself. ApplyAsync
 * writes the strategy into AppSettings and pushes it with SettingsSync, and a settings
 * subscription re-checks whether the Apply offer still applies.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.ViewModels;

/// <summary>
/// A row of the Inspect result pane: a glyph, tinted through
/// <see cref="IconBrush"/>, and its text.
/// </summary>
public sealed record ResultLine(string Glyph, Brush IconBrush, string Text);

/// <summary>
/// Inspect: probes one domain through the service and shows how it fares
/// without and with GreenTunnel VPN. <see cref="InspectViewModel.ApplyCommand"/>
/// adopts the strategy the probe found.
/// </summary>
public sealed class InspectViewModel : ObservableObject
{
    private const string GlyphServer = "\uE968";
    private const string GlyphFail = "\uEA39";
    private const string GlyphWarning = "\uE7BA";
    private const string GlyphBlocked = "\uE733";
    private const string GlyphOk = "\uE73E";
    private const string GlyphCut = "\uE8C6";
    private const string GlyphShield = "\uEA18";
    private const string GlyphSolved = "\uE930";
    private const string GlyphUnknown = "\uE9CE";

    private readonly ServiceClient _client;
    private readonly SettingsSync _sync;
    private readonly AppSettings _settings;
    private bool _isRunning;
    private string? _errorText;
    private ProbeResult? _result;
    private bool _applied;

    public InspectViewModel(ServiceClient client, SettingsSync sync, AppSettings settings)
    {
        _client = client;
        _sync = sync;
        _settings = settings;
        // Run is enabled only while no probe is in flight and the input holds non-blank text. The
        // Input and IsRunning setters re-raise it, so the button follows both.
        RunCommand = new AsyncRelayCommand(RunAsync, () => !IsRunning && !string.IsNullOrWhiteSpace(Input));
        // CanApply only mirrors ApplyVisibility, so the button and its command stay in step. Both
        // are re-raised from Render and OnSettingsChanged.
        ApplyCommand = new AsyncRelayCommand(ApplyAsync, CanApply);
        ClearCommand = new RelayCommand(() => Input = string.Empty);
        // Lets the Apply offer react when the active steps change outside this screen.
        _settings.PropertyChanged += OnSettingsChanged;
    }

    public AsyncRelayCommand RunCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand ClearCommand { get; }

    public ObservableCollection<ResultLine> BeforeLines { get; } = new();
    public ObservableCollection<ResultLine> AfterLines { get; } = new();

    private string _input = string.Empty;
    public string Input
    {
        get => _input;
        // Null is stored as empty, which keeps Input.Length in ClearVisibility and the blank check
        // in RunCommand free of null checks.
        set { if (SetProperty(ref _input, value ?? string.Empty)) { OnPropertyChanged(nameof(ClearVisibility)); RunCommand.NotifyCanExecuteChanged(); } }
    }
    // The ✕ sits on top of the box, so it hides while the box is empty.
    public Visibility ClearVisibility => Input.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool IsRunning
    {
        get => _isRunning;
        // The running, explain and result visibilities are all computed from this flag, so each is
        // re-raised when it flips.
        private set { if (SetProperty(ref _isRunning, value)) { OnPropertyChanged(nameof(RunningVisibility)); OnPropertyChanged(nameof(ExplainVisibility)); OnPropertyChanged(nameof(ResultVisibility)); RunCommand.NotifyCanExecuteChanged(); } }
    }
    public Visibility RunningVisibility => IsRunning ? Visibility.Visible : Visibility.Collapsed;

    public string? ErrorText
    {
        get => _errorText;
        private set { if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(ErrorVisibility)); }
    }
    public Visibility ErrorVisibility => string.IsNullOrEmpty(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The explanation shows until the first result arrives. During a run both panes are hidden,
    /// and because _result is not cleared, a failed run brings the previous result back.
    /// </summary>
    public Visibility ExplainVisibility => _result is null && !IsRunning ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ResultVisibility => _result is not null && !IsRunning ? Visibility.Visible : Visibility.Collapsed;

    public string Domain => _result?.Domain ?? string.Empty;

    /// <summary>
    /// All four must hold: no IP block, no poisoned DNS, a plain TLS handshake that succeeded, and
    /// at least one address from the system resolver.
    /// </summary>
    public bool OpensWithout =>
        _result is { IpBlocked: false, DnsPoisoned: false, TlsPlainOk: true, SystemIps: { Count: > 0 } };

    /// <summary>
    /// Needs DoH addresses and no IP block, plus either a plain handshake that works or a found
    /// strategy. For example, poisoned DNS with a blocked handshake and a strategy gives
    /// OpensWithout false and OpensWith true.
    /// </summary>
    public bool OpensWith =>
        _result is { IpBlocked: false, DohIps: { Count: > 0 } } &&
        (_result.TlsPlainOk || _result.WorkingStrategy != null);

    public string BeforeTag => Strings.Get(OpensWithout ? "InspectOpens" : "InspectDoesNotOpen");
    public string AfterTag => Strings.Get(OpensWith ? "InspectOpens" : "InspectDoesNotOpen");

    /// <summary>
    /// The arms are tested in order, so an IP block outranks any verdict. A verdict such as
    /// "foo_works" or "working" counts as fixed, and any verdict no arm names falls to the fixable
    /// text.
    /// </summary>
    public string Summary =>
        _result switch
        {
            null => string.Empty,
            { IpBlocked: true }                    => Strings.Get("InspectSummaryIpBlocked"),
            { Verdict: "WORKS_WITHOUT_VPN" }       => Strings.Get("InspectSummaryWorks"),
            { Verdict: var v } when v.EndsWith("_works", StringComparison.Ordinal)
                || v == "working"                  => Strings.Get("InspectSummaryFixed"),
            { Verdict: "not_accessible" }          => Strings.Get("InspectSummaryNone"),
            _ => Strings.Format("InspectSummaryFixable",
                // A fixable verdict with a strategy shows what adopting it
                // changes. Without one it uses copy that claims nothing.
                _result.WorkingStrategy is { } ws
                    ? TechniqueText.Describe(ws.Steps)
                    : Strings.Get("InspectSummaryFixableNoStrategy")),
        };

    /// <summary>
    /// Offered only when the plain handshake fails and the strategy has steps. The canonical JSON
    /// of those steps must also differ from the stored StepsJson, so a strategy that is already
    /// active hides the button.
    /// </summary>
    public Visibility ApplyVisibility =>
        _result is { TlsPlainOk: false, WorkingStrategy.Steps.Count: > 0 } r &&
        AppSettings.CanonicalSteps(r.WorkingStrategy!.Steps) != _settings.StepsJson
            ? Visibility.Visible : Visibility.Collapsed;

    public bool Applied
    {
        get => _applied;
        private set { if (SetProperty(ref _applied, value)) OnPropertyChanged(nameof(AppliedVisibility)); }
    }
    public Visibility AppliedVisibility => Applied ? Visibility.Visible : Visibility.Collapsed;

    public Visibility IpNoteVisibility => _result is { IpBlocked: true } ? Visibility.Visible : Visibility.Collapsed;

    private async Task RunAsync()
    {
        // Clears the previous error and the "applied" badge before each attempt.
        ErrorText = null;
        Applied = false;
        // NormalizeDomain yields null for input it can't use. Otherwise the normalized form is
        // written back into the box, so the user sees what was probed.
        var domain = AppSettings.NormalizeDomain(Input);
        if (domain is null)
        {
            ErrorText = Strings.Get("DiagnosticsNotAUrl");
            return;
        }
        Input = domain;
        // These early returns skip the try block and ReportResult, so nothing is logged for them.
        if (!_client.IsConnected)
        {
            ErrorText = Strings.Format("DetectionFailed", Strings.Get("StateDisconnectedHeadline", "Disconnected"));
            return;
        }
        IsRunning = true;
        try
        {
            var body = JsonSerializer.Serialize(new ProbeRequestBody([domain], 5_000),
                AppJsonContext.Default.ProbeRequestBody);
            var reply = await _client.ProbeAsync(body);
            switch (reply)
            {
                case ProbeMessage { Result: { } resultElement }:
                {
                    // Only the first result is rendered. A report that fails to deserialize or has
                    // no results becomes an error.
                    if (resultElement.Deserialize(ContractsJsonContext.Default.ProbeReport) is { Results.Count: > 0 } report)
                        Render(report.Results[0]);
                    else
                        ErrorText = Strings.Format("DetectionFailed", "empty result");
                    break;
                }
                case ErrorMessage { Error: var error }:
                    // A busy service gets its own message. Any other error shows the service's
                    // text.
                    ErrorText = error?.Code == "probe_busy"
                        ? Strings.Get("InspectBusy")
                        : Strings.Format("DetectionFailed", error?.Message);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or JsonException)
        {
            // JsonException: the service can answer in a contract version this
            // build doesn't know - an error message, not a crash.
            ErrorText = Strings.Format("DetectionFailed", ex.Message);
        }
        finally
        {
            // Resets the flag even when an exception not caught above leaves the method.
            IsRunning = false;
        }
        ReportResult();
    }

    private void ReportResult()
    {
        // Any error, or no result yet, is logged as an error outcome, and no prompt is notified.
        if (ErrorText != null || _result is null)
        {
            Analytics.Log("inspect", ("accessible", "error"), ("unblockable", "no"));
            return;
        }
        Analytics.Log("inspect", ("accessible", OpensWithout ? "yes" : "no"),
            ("unblockable", OpensWith ? "yes" : "no"));
        // Hands the result to any prompt of the app waiting on it.
        App.Current?.Prompts?.OnInspectResult(OpensWithout, OpensWith);
    }

    private void Render(ProbeResult result)
    {
        // Stored before the rows are rebuilt, and both lists are cleared, so rows from an earlier
        // probe never mix in.
        _result = result;
        BeforeLines.Clear();
        // Before column: the system resolver row comes first, with a poisoning row only when
        // addresses came back. Then one connection row, where an IP block takes precedence over a
        // handshake that worked or failed.
        if (result.SystemIps.Count == 0)
            BeforeLines.Add(new ResultLine(GlyphUnknown, ThemePalette.Danger, Strings.Get("InspectBeforeNoIps")));
        else
        {
            BeforeLines.Add(new ResultLine(GlyphShield, ThemePalette.MintDeep,
                Strings.Format("InspectBeforeIps", Describe(result.SystemIps))));
            if (result.DnsPoisoned)
                BeforeLines.Add(new ResultLine(GlyphCut, ThemePalette.MintDeep, Strings.Get("InspectBeforeExcerpt")));
        }
        if (result.IpBlocked)
            BeforeLines.Add(new ResultLine(GlyphBlocked, ThemePalette.Danger, Strings.Get("InspectRowIpBlocked")));
        else if (result.TlsPlainOk)
            BeforeLines.Add(new ResultLine(GlyphOk, ThemePalette.MintDeep, Strings.Get("InspectBeforeHandshakeOk")));
        else
            BeforeLines.Add(new ResultLine(GlyphFail, ThemePalette.Danger, Strings.Get("InspectBeforeHandshakeBlocked")));

        AfterLines.Clear();
        if (result.DohIps.Count == 0)
            AfterLines.Add(new ResultLine(GlyphUnknown, ThemePalette.Danger, Strings.Get("InspectAfterNoIps")));
        else
        {
            AfterLines.Add(new ResultLine(GlyphServer, ThemePalette.MintDeep,
                Strings.Format("InspectAfterIps", Describe(result.DohIps))));
        }

        // After column precedence: IP block, then plain handshake, then found strategy, then
        // unsolved.
        if (result.IpBlocked)
            AfterLines.Add(new ResultLine(GlyphBlocked, ThemePalette.Danger, Strings.Get("InspectRowIpBlocked")));
        else if (result.TlsPlainOk)
            AfterLines.Add(new ResultLine(GlyphOk, ThemePalette.MintDeep, Strings.Get("InspectAfterHandshakeOk")));
        else if (result.WorkingStrategy is { } ws)
            AfterLines.Add(new ResultLine(GlyphSolved, ThemePalette.MintDeep,
                Strings.Format("InspectAfterTechnique", TechniqueText.Describe(ws.Steps))));
        else
            AfterLines.Add(new ResultLine(GlyphWarning, ThemePalette.MintDeep, Strings.Get("InspectAfterUnsolved")));

        // These properties have no setters and read _result, so they must be raised here. A new
        // property computed from _result needs adding to this list.
        foreach (var p in new[] { nameof(OpensWithout), nameof(OpensWith), nameof(BeforeTag), nameof(AfterTag),
                                  nameof(Domain), nameof(Summary), nameof(ApplyVisibility),
                                  nameof(IpNoteVisibility), nameof(ExplainVisibility), nameof(ResultVisibility) })
            OnPropertyChanged(p);
        ApplyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shows at most two addresses and adds an ellipsis when more exist. For example, "a", "b", "c"
    /// becomes "a, b …".
    /// </summary>
    private static string Describe(IReadOnlyList<string> ips) =>
        string.Join(", ", ips.Take(2)) + (ips.Count > 2 ? " …" : string.Empty);

    private bool CanApply() => ApplyVisibility == Visibility.Visible;

    // Adopts the strategy the probe above found for this resource: it becomes
    // the active one, and the settings are pushed to the service.
    private async Task ApplyAsync()
    {
        // Returns without change when the current result has no strategy.
        if (_result?.WorkingStrategy is not { } ws) return;
        // Writing StepsJson fires OnSettingsChanged, and since the canonical forms now match, the
        // Apply offer hides itself.
        _settings.StepsJson = AppSettings.CanonicalSteps(ws.Steps);
        await _sync.PushAsync();
        // Set only after the push returns, so the badge doesn't show for a push that threw.
        Applied = true;
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the steps affect the Apply offer. Other settings are ignored.
        if (e.PropertyName == nameof(AppSettings.StepsJson))
        {
            // The active strategy changing under us - by this screen applying
            // or elsewhere - can make the offer obsolete.
            OnPropertyChanged(nameof(ApplyVisibility));
            ApplyCommand.NotifyCanExecuteChanged();
        }
    }
}
