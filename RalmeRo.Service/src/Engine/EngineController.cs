using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using RalmeRo.Contracts;
using RalmeRo.Service.Native;

namespace RalmeRo.Service.Engine;

// Owns the native engine and its liveness guarantees.
// Locking discipline:
//   _gate       serializes lifecycle transitions (start/stop/pause/resume/reconnect/SetConfig/restart
//               and plugin reloads).
//   _stateLock  guards the snapshot read by clients; released before any notification.
// Core callbacks only enqueue; one loop forwards them, so they never block and never reenter gt_*.
internal sealed partial class EngineController : BackgroundService, ICoreHost
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CoreCallTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PluginCheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan PluginFirstCheckDelay = TimeSpan.FromMinutes(2);
    // Upper bound of flows the stalled-connection watchdog reads per tick.
    private const uint WatchdogFlowsMax = 500;

    // gt_* results.
    private const int CoreOk = 0;
    private const int CoreInvalidConfig = -1;
    private const int CoreAlreadyRunning = -2;
    private const int CoreNotRunning = -3;
    private const int CoreAdapterFailed = -4;
    private const int CoreWintunUnavailable = -5;

    private readonly NativeCore _core;
    private readonly ILogger<EngineController> _logger;
    private readonly CoreLogForwarder _coreLog;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _probeGate = new(1, 1); // gt_probe_json allows one run at a time
    private readonly Channel<CoreCallback> _callbacks =
        Channel.CreateBounded<CoreCallback>(new BoundedChannelOptions(4096)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

    private readonly Lock _stateLock = new();
    private EngineState _state;
    private EngineError? _error;
    private bool _startOnBoot;
    private bool _wantOn;                       // the user wants the engine running
    private string? _mode;                      // effective mode of the running engine
    private string? _socksListen;
    private string? _modeFallback;
    private string? _condition;                 // why the engine is not forwarding traffic
    private readonly NetworkMonitor _network = new();
    private bool _paused;
    private DateTimeOffset? _pauseUntil;

    // Everything below is touched by the background loops under _watchdogLock.
    private readonly StallWatchdog _watchdog = new();
    private readonly Lock _watchdogLock = new();
    private readonly TunHealth _tunHealth = new();
    private readonly CancellationTokenSource _livenessStop = new();
    private ulong _watchdogAfter;
    private readonly OutcomeCounters _outcomes = new();
    private IReadOnlyList<string> _recentFailures = [];

    private readonly SemaphoreSlim _pluginGate = new(1, 1);
    private volatile string[] _plugins = [];     // enabled plugins, in enable order
    // The plugin id a core compile is running for (null when idle); reported in the plugin status.
    private volatile string? _pluginCompiling;
    private const double DefaultPluginIntervalHours = 24;
    private readonly Lock _builtinLock = new();
    // The built-in catalog of the loaded core; null until it is first queried.
    private Dictionary<string, JsonElement>? _builtinPlugins;

    public event EventHandler<PipeMessage>? Pushed;

    public EngineController(NativeCore core, ILogger<EngineController> logger,
        ILoggerFactory loggerFactory)
    {
        _core = core;
        _logger = logger;
        _coreLog = new CoreLogForwarder(loggerFactory);
        _network.Changed += OnNetworkChanged;
    }

    public StatusMessage GetStatus()
    {
        lock (_stateLock)
        {
            return Snapshot();
        }
    }

    private StatusMessage Snapshot()
    {
        // Mode matters only while something was started; otherwise the UI keeps using its own choice.
        var active = _state is EngineState.Starting or EngineState.Running;
        return new StatusMessage(_state, _error, _core.Version,
            Mode: active ? _mode : null,
            SocksListen: active ? _socksListen : null,
            Condition: _state == EngineState.Running ? _condition : null,
            ModeFallback: active ? _modeFallback : null,
            StartOnBoot: _startOnBoot,
            Paused: _paused ? true : null,
            PausedUntil: _paused ? _pauseUntil : null);
    }

    public async Task<PipeMessage> HandleAsync(PipeRequest request, CancellationToken ct)
    {
        return request switch
        {
            StartRequest => await StartEngineAsync(userAction: true, ct).ConfigureAwait(false),
            StopRequest => await StopEngineAsync(userAction: true, ct).ConfigureAwait(false),
            DebugLogClearRequest => await ClearDebugLogAsync(ct).ConfigureAwait(false),
            SetStartupRequest r => await SetStartOnBootAsync(r.StartOnBoot, ct).ConfigureAwait(false),
            PauseRequest r => await PauseAsync(r.Until, ct).ConfigureAwait(false),
            ResumeRequest => await StartEngineAsync(userAction: true, ct, reason: "resume").ConfigureAwait(false),
            ReconnectRequest => await ReconnectAsync(ct).ConfigureAwait(false),
            StatusRequest => GetStatus(),
            StatsRequest => GetStats(),
            FlowsRequest r => GetFlows(r.AfterId, r.Max),
            ProbeRequest r => await ProbeAsync(r.Request, ct).ConfigureAwait(false),
            SetConfigRequest r => await SetConfigAsync(r.Config, ct).ConfigureAwait(false),
            ReloadRequest => await SetConfigAsync(null, ct).ConfigureAwait(false),
            OutboundTestRequest r => await OutboundTestAsync(r.Outbound, r.Target, ct).ConfigureAwait(false),
            OutboundParseRequest r => await OutboundParseAsync(r.Text, ct).ConfigureAwait(false),
            DomainCheckRequest r => await DomainCheckAsync(r.Entry, ct).ConfigureAwait(false),
            PluginStatusRequest r => await PluginStatusAsync(r.Plugin, ct).ConfigureAwait(false),
            PluginSetRequest r => await PluginSetAsync(r.Plugin, r.Enabled, ct).ConfigureAwait(false),
            PluginUpdateRequest r => await PluginUpdateAsync(r.Plugin, ct).ConfigureAwait(false),
            _ => new ErrorMessage(new EngineError("bad_request",
                $"Unsupported request {request.GetType().Name}.")),
        };
    }

    // --- lifecycle ---

    // reason says why the engine starts (user, startup, resume, pause_over, ...) and is logged
    // with the start.
    public async Task<StatusMessage> StartEngineAsync(bool userAction, CancellationToken ct,
        string? reason = null)
    {
        reason ??= userAction ? "user" : "startup";
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var announce = false;
            if (userAction)
            {
                // A user start clears any pause first. The "pause over" status is pushed before
                // the slow start so the UI can update at once; the final state follows through
                // SetState.
                announce = ClearPause();
                _wantOn = true;
                SaveState();
                // A user start clears the record of earlier liveness trips (see TunHealth).
                TunHealth.ClearTrips();
                if (announce)
                {
                    // Tell the UI that the pause is over before the (slow) start; the result follows below.
                    Raise(GetStatus());
                }
            }

            // Start is idempotent: a start that arrives while one is already Starting or Running
            // returns the current status without touching the core.
            if (GetStatus().State is EngineState.Starting or EngineState.Running)
                return GetStatus();

            if (!_core.TryLoad())
            {
                LogCoreUnavailable(_core.LoadError);
                SetState(EngineState.Error, new EngineError("core_unavailable",
                    _core.LoadError ?? "gtcore.dll unavailable."));
                return GetStatus();
            }

            SetState(EngineState.Starting, null);
            // The native start blocks. It runs on a worker while this method still holds _gate, so
            // no stop or reload can slip in between.
            var error = await Task.Run(() => StartCoreLocked(reason)).ConfigureAwait(false);
            if (error == null)
            {
                // The watchdog counters and the network condition are reset before Running is
                // announced, so the first tick measures the new engine and not the old one.
                ResetConditions();
                SetState(EngineState.Running, null);
            }
            else
            {
                SetState(EngineState.Error, error);
            }
            return GetStatus();
        }
        finally
        {
            _gate.Release();
        }
    }

    // TUN can fail in two ways: the driver is unavailable (-5) or the adapter fails (-4).
    // Neither one justifies serving nothing, so both retry once in local-proxy mode.
    private EngineError? StartCoreLocked(string reason)
    {
        // gt_start allows one running engine. A leftover start (a crash mid-transition, or the
        // stop and start in reconnect) is stopped first, so the call below cannot return
        // AlreadyRunning against a stale config.
        if (_core.IsStarted)
        {
            // A previous start left the engine running; the core allows only one at a time.
            _core.Stop();
        }

        string? fallback = null;
        string? fallbackDetail = null;
        var mode = "tun";
        // Fail fast when the driver cannot possibly load.
        if (!WintunProbe.IsAvailable(out var wintunReason))
        {
            LogWintunUnavailable(wintunReason);
            mode = "socks";
            fallback = "wintun_unavailable";
            fallbackDetail = wintunReason;
        }

        // There are at most two passes. Only attempt 0 in tun mode can fall back to socks, and
        // every other failure returns, so the loop cannot run forever.
        for (var attempt = 0; ; attempt++)
        {
            JsonObject configObject;
            try
            {
                configObject = EngineConfigFactory.LoadObject(mode, _plugins);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                return new EngineError("invalid_config", ex.Message);
            }

            var result = _core.Start(configObject.ToJsonString(), this);
            // An engine that is already running counts as started.
            if (result is CoreAlreadyRunning or CoreOk)
            {
                var (effective, listen) = EngineConfigFactory.Describe(configObject);
                lock (_stateLock)
                {
                    _mode = effective;
                    _socksListen = listen;
                    _modeFallback = fallback;
                }

                // Debug file logging follows the config of the running engine.
                NativeCore.DebugLogActive = EngineConfigFactory.IsDebugLogOn(configObject);
                var interfaces = NetworkMonitor.Describe();
                LogStarted(effective, fallback,
                    reason, fallbackDetail, _core.Version,
                    Environment.OSVersion.VersionString, _network.NetworkPresent, interfaces);

                return null;
            }

            // Only the two TUN-specific results fall back. For example, a -4 in tun mode retries
            // in socks with fallback "adapter_failed", while -1 ends at once as invalid_config.
            if (attempt == 0 && mode == "tun"
                && result is CoreWintunUnavailable or CoreAdapterFailed)
            {
                LogTunFailed(result);
                fallbackDetail = $"gt_start returned {result} in tun mode";
                mode = "socks";
                fallback = result == CoreWintunUnavailable
                    ? "wintun_unavailable" : "adapter_failed";
                continue;
            }

            // A failed start leaves no engine writing the debug file, so the flag is cleared here.
            NativeCore.DebugLogActive = false;
            return new EngineError(result == CoreInvalidConfig
                ? "invalid_config" : "core_start_failed",
                $"gt_start returned {result}.", result);
        }
    }

    public async Task<StatusMessage> StopEngineAsync(bool userAction, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (userAction)
            {
                var announce = ClearPause();
                _wantOn = false;
                SaveState();
                if (announce)
                {
                    Raise(GetStatus());
                }
            }

            return await StopCoreLockedAsync(userAction ? "user"
                : "service_stop").ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Caller holds _gate.
    private async Task<StatusMessage> StopCoreLockedAsync(string reason)
    {
        if (!_core.IsLoaded)
        {
            SetState(EngineState.Stopped, null);
            return GetStatus();
        }

        LogStopping(reason);
        SetState(EngineState.Stopping, null);
        var result = await Task.Run(_core.Stop).ConfigureAwait(false);
        NativeCore.DebugLogActive = false;
        ResetConditions();
        if (result is CoreNotRunning or CoreOk)
        {
            SetState(EngineState.Stopped, null);
        }
        else
        {
            SetState(EngineState.Error, new EngineError("internal",
                $"gt_stop returned {result}.", result));
        }

        return GetStatus();
    }

    public async Task<StatusMessage> PauseAsync(DateTimeOffset? until, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        StatusMessage status;
        try
        {
            lock (_stateLock)
            {
                _paused = true;
                _pauseUntil = until;
            }

            // A timed pause keeps _wantOn true so a restart in this boot resumes after the pause.
            // An untimed pause persists the engine as off.
            _wantOn = until is not null;
            SaveState();
            LogPaused(until);

            // The engine is stopped only if something is running. Pausing an idle engine still
            // records the pause and pushes the status.
            if (GetStatus().State != EngineState.Stopped)
            {
                await StopCoreLockedAsync("pause").ConfigureAwait(false);
            }

            status = GetStatus();
        }
        finally
        {
            _gate.Release();
        }

        // The status is pushed after _gate is released, so a subscriber that calls back into a
        // gated method cannot deadlock here.
        Raise(status);
        return status;
    }

    // Clears a pause so the engine can run again (manual Start/Resume or scheduled end).
    // Returns whether a pause was cleared; the caller announces it to the UI.
    private bool ClearPause()
    {
        lock (_stateLock)
        {
            var wasPaused = _paused;
            _paused = false;
            _pauseUntil = null;
            return wasPaused;
        }
    }

    private async Task CheckPauseAsync(CancellationToken ct)
    {
        bool due;
        lock (_stateLock)
        {
            // Only a timed pause ever comes due. An untimed pause (until null) is cleared only by
            // an explicit Start or Resume.
            due = _paused && _pauseUntil is { } until && DateTimeOffset.UtcNow >= until;
        }

        if (due)
        {
            LogPauseOver();
            // This counts as a user start so the pause is cleared and announced, and the liveness
            // trip record is reset as it would be for the Start button.
            await StartEngineAsync(userAction: true, ct, reason: "pause_over").ConfigureAwait(false);
        }
    }

    public async Task<StatusMessage> ReconnectAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reconnect acts only on a running engine. Stopped, Error, Starting and Stopping states
            // return the status unchanged.
            if (GetStatus().State is not EngineState.Running)
            {
                return GetStatus();
            }

            LogStopping("reconnect");
            SetState(EngineState.Starting, null);
            // The stop and the new start happen in one worker call under _gate, so no other
            // lifecycle step can see the engine stopped in between.
            var error = await Task.Run(() =>
            {
                _core.Stop();
                return StartCoreLocked("reconnect");
            }).ConfigureAwait(false);
            ResetConditions();

            SetState(error == null ? EngineState.Running : EngineState.Error, error);
            return GetStatus();
        }
        finally
        {
            _gate.Release();
        }
    }

    // A full engine restart taken over by the stalled-connection watchdog: the same
    // stop-then-start as ReconnectAsync, but it announces no intermediate state and does nothing
    // when the engine is no longer running by the time it holds the gate.
    private async Task RestartQuietlyAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The watchdog decided to restart before it took the gate. A user stop or pause may
            // have happened in between, and this check keeps that choice in place.
            if (GetStatus().State is not EngineState.Running)
            {
                return;
            }

            LogQuietRestart();
            var error = await Task.Run(() =>
            {
                _core.Stop();
                return StartCoreLocked("watchdog_restart");
            }).ConfigureAwait(false);
            // The flow watermark and outcome baselines belong to the old engine; flow ids and
            // cumulative counters start again with the new one.
            lock (_watchdogLock)
            {
                _watchdogAfter = 0;
                _outcomes.Reset();
            }

            if (error != null)
            {
                SetState(EngineState.Error, error);
                return;
            }

            // On success the state was Running and stays Running, so SetState would push nothing;
            // this explicit push tells clients about the changed mode or fallback.
            Raise(GetStatus());
        }
        finally
        {
            _gate.Release();
        }
    }

    // SetConfig with a client config (or Reload with no config): persist, then reload in place.
    // Runs under the lifecycle gate so it cannot interleave with start/stop. The persisted config
    // survives the engine being stopped, so saving does not need a running engine.
    public async Task<PipeMessage> SetConfigAsync(JsonElement? clientConfig, CancellationToken ct)
    {
        var saved = false;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string mode;
            lock (_stateLock)
            {
                // With no engine started yet, the config is built for tun. It is only applied to a
                // running engine, and that engine's _mode is then set.
                mode = _mode ?? "tun";
            }

            JsonObject configObject;
            try
            {
                // A null config means Reload: nothing is saved, and the config on disk is re-read
                // and applied.
                if (clientConfig is { } config)
                {
                    EngineConfigFactory.Save(EngineConfigFactory.FromClient(config));
                    saved = true;
                }

                configObject = EngineConfigFactory.LoadObject(mode, _plugins);
            }
            catch (InvalidDataException ex)
            {
                return new ErrorMessage(new EngineError("invalid_config", ex.Message));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogConfigWriteFailed(ex, Identifiers.ConfigPath);
                return new ErrorMessage(new EngineError("invalid_config", ex.Message));
            }

            // The config has been saved, or checked to load, before this point. With no running
            // engine, Reloaded is false and the next start picks the config up.
            if (GetStatus().State != EngineState.Running || !_core.IsStarted)
            {
                // Nothing running to reload; the next start reads the saved config.
                return new ConfigAppliedMessage(saved, Reloaded: false, Rc: null);
            }

            var result = await ReloadLockedAsync(configObject).ConfigureAwait(false);
            return new ConfigAppliedMessage(saved, result == CoreOk, result);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Caller holds _gate.
    private async Task<int> ReloadLockedAsync(JsonObject config)
    {
        var json = config.ToJsonString();
        var debugLog = EngineConfigFactory.IsDebugLogOn(config);
        // The announcement goes through the service logger while the debug file is on, so its
        // order around the switch decides whether it reaches the debug file: before turning it
        // off, after turning it on.
        if (!debugLog)
        {
            // With the debug log going off, the announcement is written before the switch;
            // with it going on, after.
            LogReloading(debugLog);
        }

        var result = await Task.Run(() => _core.Reload(json)).ConfigureAwait(false);
        if (result != CoreOk)
        {
            LogReloadFailed(result);
        }
        else
        {
            // DebugLogActive changes only when the reload succeeds. After a failed reload the
            // engine keeps its earlier logging, and the flag still matches it.
            NativeCore.DebugLogActive = debugLog;
            if (debugLog)
            {
                LogReloading(debugLog);
            }
        }

        return result;
    }

    // Removes the debug log files, first switching the engine's file logging off so that
    // nothing writes to the files while they are deleted, and switching it back on afterwards.
    public async Task<PipeMessage> ClearDebugLogAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            JsonObject? config = null;
            // File logging is switched off only when a running engine has it on. Otherwise the
            // files are deleted straight away.
            if (GetStatus().State == EngineState.Running && _core.IsStarted
                && NativeCore.DebugLogActive)
            {
                string mode;
                lock (_stateLock)
                {
                    mode = _mode ?? "tun";
                }

                try
                {
                    config = EngineConfigFactory.LoadObject(mode, _plugins);
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException
                    or UnauthorizedAccessException)
                {
                    // Reported through the file outcome of the clear below.
                }

                if (config != null)
                {
                    var off = EngineConfigFactory.WithoutDebugLog(config).ToJsonString();
                    var result = await Task.Run(() => _core.Reload(off)).ConfigureAwait(false);
                    if (result != CoreOk)
                    {
                        LogReloadFailed(result);
                        // A null config here means debug logging is not switched back on after the
                        // deletion, because it was never successfully turned off.
                        config = null;
                    }
                    else
                    {
                        NativeCore.DebugLogActive = false;
                    }
                }
            }

            var deleted = true;
            foreach (var path in new[] { Identifiers.DebugLogPath, Identifiers.DebugLogOldPath })
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Still in use despite the switch, or locked by something else entirely;
                    // the client shows the outcome below.
                    deleted = false;
                    LogDebugLogDeleteFailed(ex, path);
                }
            }

            // The same loaded config is reapplied, so logging is restored only if the saved config
            // still asks for it.
            if (config != null && EngineConfigFactory.IsDebugLogOn(config))
            {
                var on = config.ToJsonString();
                var result = await Task.Run(() => _core.Reload(on)).ConfigureAwait(false);
                if (result == CoreOk)
                {
                    NativeCore.DebugLogActive = true;
                }
                else
                {
                    LogReloadFailed(result);
                }
            }

            LogDebugLogCleared(deleted);
            return new DebugLogClearedMessage(deleted);
        }
        finally
        {
            _gate.Release();
        }
    }

    // --- power ---

    public void OnPowerEvent(string status)
    {
        bool running;
        lock (_stateLock)
        {
            running = _state == EngineState.Running;
        }

        LogPower(status, running);
    }

    // Loads the core on demand under the lifecycle gate, so a load never runs beside a start or stop.
    private async Task<bool> EnsureCoreLoadedAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return _core.TryLoad();
        }
        finally
        {
            _gate.Release();
        }
    }

    // --- core logs and events ---

    private ErrorMessage CoreUnavailable() => new(new EngineError(
        "core_unavailable", _core.LoadError ?? "gtcore.dll unavailable."));

    // --- probes ---

    // The request must be a JSON object. The probe runs on a worker and the pipe task only waits,
    // so other requests are still served while a probe runs into a network timeout.
    public async Task<PipeMessage> ProbeAsync(JsonElement request, CancellationToken ct)
    {
        if (request.ValueKind != JsonValueKind.Object)
        {
            return new ErrorMessage(new EngineError("bad_request",
                "request must be a JSON object."));
        }

        if (!await EnsureCoreLoadedAsync(ct).ConfigureAwait(false))
        {
            return CoreUnavailable();
        }

        var requestJson = request.GetRawText();
        // gt_probe_json allows one run at a time. The gate is released when the probe itself
        // finishes, even if the caller stops waiting for it.
        await _probeGate.WaitAsync(ct).ConfigureAwait(false);
        Task<string> probe;
        try
        {
            probe = Task.Run(() => _core.ProbeJson(requestJson));
        }
        catch
        {
            _probeGate.Release();
            throw;
        }

        _ = probe.ContinueWith(_ => _probeGate.Release(), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Cancelling ct abandons only the wait. The native call runs on to the end.
        var json = await probe.WaitAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ErrorMessage(new EngineError("probe_failed",
                "gt_probe_json returned no data."));
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            return new ProbeMessage(doc.RootElement.Clone());
        }
        catch (JsonException ex)
        {
            return new ErrorMessage(new EngineError("probe_failed",
                $"gt_probe_json returned invalid JSON: {ex.Message}"));
        }
    }

    // gt_outbound_test_json blocks until the connection attempt ends, so it runs on a worker
    // for the same reason as probes.
    public async Task<PipeMessage> OutboundTestAsync(JsonElement outbound, string? target,
        CancellationToken ct)
    {
        if (outbound.ValueKind != JsonValueKind.Object)
        {
            return new ErrorMessage(new EngineError("bad_request",
                "outbound must be a JSON object."));
        }

        if (!await EnsureCoreLoadedAsync(ct).ConfigureAwait(false))
        {
            return CoreUnavailable();
        }

        var outboundJson = outbound.GetRawText();
        // Cancelling ends the wait, but the native call keeps its worker thread until the
        // connection attempt ends.
        var json = await Task.Run(() => _core.OutboundTestJson(outboundJson,
            string.IsNullOrWhiteSpace(target) ? null : target)).WaitAsync(ct).ConfigureAwait(false);
        return ParseResult(json, "gt_outbound_test_json", r => new OutboundTestMessage(r));
    }

    // Pure core text handling; no worker hop needed.
    public async Task<PipeMessage> OutboundParseAsync(string text, CancellationToken ct)
    {
        if (!await EnsureCoreLoadedAsync(ct).ConfigureAwait(false))
        {
            return CoreUnavailable();
        }

        return ParseResult(_core.OutboundParseJson(text ?? ""), "gt_outbound_parse_json",
            r => new OutboundParseMessage(r));
    }

    public async Task<PipeMessage> DomainCheckAsync(string entry, CancellationToken ct)
    {
        if (!await EnsureCoreLoadedAsync(ct).ConfigureAwait(false))
        {
            return CoreUnavailable();
        }

        return ParseResult(_core.DomainCheckJson(entry ?? ""), "gt_domain_check_json",
            r => new DomainCheckMessage(r));
    }

    private static PipeMessage ParseResult(string json, string function,
        Func<JsonElement, PipeMessage> wrap)
    {
        // An empty or whitespace answer from the core is reported as an error message instead of
        // being passed to the JSON parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ErrorMessage(new EngineError("internal",
                $"{function} returned no data."));
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root is cloned because the JsonDocument is disposed when this scope ends.
            return wrap(doc.RootElement.Clone());
        }
        catch (JsonException ex)
        {
            return new ErrorMessage(new EngineError("internal",
                $"{function} returned invalid JSON: {ex.Message}"));
        }
    }

    // --- stats and flow log ---

    // The counters block is the core's gt_stats_json as-is.
    private PipeMessage GetStats()
    {
        if (!_core.IsLoaded)
        {
            return CoreUnavailable();
        }

        var json = _core.StatsJson();
        var counters = json == null ? null : JsonSerializer.Deserialize(json, ContractsJsonContext.Default.CoreStats);
        if (counters != null)
        {
            return new StatsMessage(counters);
        }

        return new ErrorMessage(new EngineError("internal",
            "gt_stats_json returned no data."));
    }

    // The flow log is the core's gt_flows_since_json as-is; afterId 0 starts at the first
    // item recorded.
    private PipeMessage GetFlows(ulong afterId, uint max)
    {
        if (!_core.IsLoaded)
        {
            return CoreUnavailable();
        }

        // The page size is clamped to between 1 and 1000. For example, a max of 0 asks for one
        // item and 5000 asks for 1000.
        max = Math.Clamp(max, 1, PipeLimits.MaxFlowsPerRequest);
        var json = _core.FlowsSinceJson(afterId, max);
        var page = json == null ? null : JsonSerializer.Deserialize(json, ContractsJsonContext.Default.FlowsPage);
        if (page != null)
        {
            return new FlowsMessage(page);
        }

        return new ErrorMessage(new EngineError("internal",
            "gt_flows_since_json returned no data."));
    }

    // --- internals ---

    private void ResetConditions()
    {
        lock (_watchdogLock)
        {
            _watchdog.Reset();
            _watchdogAfter = 0;
            _outcomes.Reset();
        }
        // With no physical network at start, the engine is reported as waiting for one, matching
        // what OnNetworkChanged would have set.
        SetCondition(_network.NetworkPresent ? null : "waiting_network");
    }

    private void SetCondition(string? condition)
    {
        StatusMessage status;
        lock (_stateLock)
        {
            // Nothing is logged or pushed when the condition has not changed.
            if (_condition == condition)
            {
                return;
            }

            _condition = condition;
            status = Snapshot();
        }

        LogCondition(condition ?? "none");
        // Outside Running the condition is filtered out of the snapshot, so reporting there
        // would be noise.
        if (status.State == EngineState.Running)
        {
            Raise(status);
        }
    }

    private void OnNetworkChanged(object? sender, bool present)
    {
        // Samples from before the change say nothing about the new network, so the stall detector
        // starts over.
        lock (_watchdogLock)
        {
            _watchdog.Reset();
        }

        var interfaces = NetworkMonitor.Describe();
        LogNetworkSnapshot(present, interfaces);

        if (!present)
        {
            LogNetworkLost();
            // Protection stays on, but there is no physical network to forward through: the
            // wintun adapter outlives an unplugged cable, so without this the user sees
            // "running" over nothing until connects start failing.
            SetCondition("waiting_network");
            return;
        }

        SetCondition(null);
        // The core is told to rebind only when the engine is running. A stopped engine reads the
        // current network when it next starts.
        if (GetStatus().State == EngineState.Running && _core.IsStarted)
        {
            LogNetworkChanged(_core.NetworkChanged());
        }
    }

    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(PollInterval);
        // Each pass checks a due pause before the stall check. A failing pass is logged and the
        // loop goes on; only cancellation ends it.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                await CheckPauseAsync(ct).ConfigureAwait(false);
                await WatchdogTickAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogWatchdogFailed(ex);
            }
        }
    }

    private async Task WatchdogTickAsync(CancellationToken ct)
    {
        // The stats are read before the flows, so a fresh engine's LastFlowId is seen before the
        // stale watermark is used.
        if (GetStatus().State != EngineState.Running || !_core.IsStarted)
        {
            return;
        }

        var json = _core.StatsJson();
        var stats = json == null ? null : JsonSerializer.Deserialize(json, ContractsJsonContext.Default.CoreStats);

        ulong from;
        lock (_watchdogLock)
        {
            if (stats != null && stats.LastFlowId < _watchdogAfter)
            {
                // Flow ids restart with each engine; the engine this watermark was taken
                // from is gone.
                _watchdogAfter = 0;
            }

            from = _watchdogAfter;
        }

        // At most WatchdogFlowsMax (500) flows are read per tick. A busier interval is finished on
        // the following ticks, starting from the advanced watermark.
        var page = _core.FlowsSinceJson(from, WatchdogFlowsMax);
        var sample = StallWatchdog.Count(page);
        StallWatchdog.Action action;
        lock (_watchdogLock)
        {
            // The core's counters are cumulative since gt_start; the outcome counters turn them
            // into this interval's counts.
            if (stats is { FlowsOk: { } totalOk, FlowsFailed: { } totalFailed })
            {
                (sample.Successes, sample.Failures) = _outcomes.Next(totalOk, totalFailed);
            }

            if (sample.LastId is { } last)
            {
                _watchdogAfter = last;
            }

            if (sample.Failed is { Count: > 0 } failed)
            {
                _recentFailures = failed;
            }

            // The monotonic tick count is used, so a change to the wall clock cannot change the
            // watchdog's timing.
            action = _watchdog.OnSample(TimeSpan.FromMilliseconds(Environment.TickCount64), sample,
                _network.NetworkPresent);
        }

        switch (action)
        {
            case StallWatchdog.Action.Unstable:
                LogStall("still failing after a restart: connection unstable");
                SetCondition("unstable");
                break;
            case StallWatchdog.Action.Recovered:
                LogStall("connections work again");
                // Recovery clears only the watchdog's own "unstable" condition, so a
                // "waiting_network" set by the network monitor stays.
                if (GetStatus().Condition == "unstable")
                {
                    SetCondition(null);
                }
                break;
            case StallWatchdog.Action.NetworkChanged:
                LogStall("connections keep failing on a working network: resetting the core's network state");
                LogStallFlows(string.Join(Environment.NewLine, _recentFailures));
                _core.NetworkChanged();
                break;
            case StallWatchdog.Action.Restart:
                LogStall("still failing: restarting the engine");
                // This tick waits for the restart, and the periodic timer skips ticks it missed,
                // so two restarts never pile up.
                await RestartQuietlyAsync(ct).ConfigureAwait(false);
                break;
        }
    }

    // Checks on a dedicated thread that the engine still answers and that a TUN adapter's
    // packets get answers.
    private void LivenessLoop(CancellationToken ct)
    {
        // WaitOne rather than Task.Delay: the check must not depend on the thread pool it watches,
        // and the token is signalled the moment service stop begins.
        while (!ct.WaitHandle.WaitOne(PollInterval))
        {
            try
            {
                LivenessTick();
            }
            catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException
                or InvalidOperationException or AggregateException)
            {
                LogWatchdogFailed(ex);
            }
        }
    }

    private void LivenessTick()
    {
        bool tunRunning;
        lock (_stateLock)
        {
            tunRunning = _state == EngineState.Running && _mode == "tun";
        }

        if (!tunRunning || !_core.IsStarted)
        {
            _tunHealth.Reset();
            return;
        }

        // A never-returning gt_stats_json means the engine hangs.
        if (!Task.Run(_core.StatsJson).Wait(CoreCallTimeout))
        {
            Trip($"gt_stats_json did not return within {CoreCallTimeout.TotalSeconds:0} s");
        }

        // A read failure re-reads at the next interval after a fresh mode check.
        if (TunHealth.AdapterCounters() is not { } counters)
        {
            _tunHealth.Reset();
            return;
        }

        var (packetsSent, packetsReceived) = counters;
        // The tick count is passed as a TimeSpan of milliseconds. It is monotonic, so a change to
        // the wall clock cannot shorten or stretch TunHealth.Window.
        if (_tunHealth.OnSample(packetsSent, packetsReceived, TimeSpan.FromMilliseconds(Environment.TickCount64)))
        {
            Trip($"Windows sent packets into the adapter for {TunHealth.Window.TotalSeconds:0} s and the core answered none");
        }
    }

    // Ends the process so Windows gets the network back. The trip is recorded first, so that
    // repeated trips keep protection off at the next service start.
    [DoesNotReturn]
    private void Trip(string reason)
    {
        LogLivenessTrip(reason);
        // The trip is recorded before Kill because nothing after Kill runs. Three recorded trips
        // inside TunHealth.TripWindow keep the engine off at the next service start.
        TunHealth.RecordTrip();
        Process.GetCurrentProcess().Kill();
        // This line is never reached. It satisfies [DoesNotReturn] so that callers may treat Trip
        // as ending the method.
        throw new UnreachableException();
    }

    void ICoreHost.OnCoreEvent(string eventJson)
    {
        // The core may call back from any thread; only enqueue here. Drop-oldest keeps this
        // non-blocking.
        _callbacks.Writer.TryWrite(new CoreCallback(-1, eventJson));
    }

    void ICoreHost.OnCoreLog(int level, string message)
    {
        // This skips core log lines produced while the host is itself logging, so a host log that
        // reaches the core cannot feed back into the queue without end.
        if (NativeCore.InHostLog)
        {
            return;
        }

        _callbacks.Writer.TryWrite(new CoreCallback(level, message));
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            DataDirectory.EnsureCreated();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or PlatformNotSupportedException)
        {
            // Config writes will surface the real error to the UI; core logs are degraded.
            LogDataDirFailed(ex, Identifiers.DataDirectory);
        }

        if (!_core.TryLoad())
        {
            // gtcore.dll is packaged with the service; absence means corrupt install.
            LogCoreUnavailable(_core.LoadError);
        }

        _network.Start();

        LogServiceStarting(_core.Version, Environment.OSVersion.VersionString);

        // This is a dedicated background thread rather than a pool task, so a starved or blocked
        // thread pool cannot hide an engine hang, and it never keeps the process alive on exit.
        new Thread(() => LivenessLoop(_livenessStop.Token))
        {
            IsBackground = true,
            Name = "GreenTunnel liveness",
        }.Start();
        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        LogServiceStopping();
        // The liveness thread is stopped before the engine, so the stop itself cannot look like a
        // hang and kill the process.
        await _livenessStop.CancelAsync().ConfigureAwait(false);
        if (GetStatus().State is EngineState.Starting or EngineState.Running)
        {
            // This is not a user action, so _wantOn and the state file stay as they are, and the
            // engine comes back on the next start in this boot.
            await StopEngineAsync(userAction: false, CancellationToken.None).ConfigureAwait(false);
        }

        // Completing the writer ends ReadAllAsync once the queue is drained. Any callbacks the
        // core sends after this are dropped by TryWrite.
        _callbacks.Writer.TryComplete();
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var saved = ServiceState.Read();
        // The engine was on earlier in this boot: bring it back.
        var resume = saved.WasOnThisBoot;
        await _gate.WaitAsync(stoppingToken).ConfigureAwait(false);
        try
        {
            // A pause carries over only within the same boot. A timed pause whose end has already
            // passed counts as over; an untimed pause (PauseUntil null) lasts until the user turns
            // protection back on.
            var paused = saved.PausedThisBoot
                && (saved.PauseUntil is not { } until || until > DateTimeOffset.UtcNow);
            _plugins = saved.Plugins?.ToArray() ?? [];
            lock (_stateLock)
            {
                _startOnBoot = saved.StartOnBoot;
                _paused = paused;
                _pauseUntil = paused ? saved.PauseUntil : null;
            }

            // The engine turns on when it was on earlier in this boot, or when start-on-boot is
            // set and the state file is not from this boot (a fresh boot). A pause still in effect
            // always wins.
            _wantOn = !paused && (resume || (saved.StartOnBoot && !saved.ThisBoot));
            // A stored pause that no longer applies is cleared from the state file.
            if (saved.Paused && !paused)
            {
                SaveState();
            }
            else if (!paused && (!saved.StartOnBootStored || _wantOn != saved.WasOn))
            {
                SaveState();
            }
        }
        finally
        {
            _gate.Release();
        }

        // The check applies only when the engine would start on its own, so an engine meant to be
        // off is never put into Error by it.
        if (_wantOn && TunHealth.RecentTrips() >= TunHealth.MaxTrips)
        {
            // Repeated liveness trips: staying off is the recoverable outcome, and the Start
            // button still starts the engine (which clears the record).
            LogLivenessGaveUp(TunHealth.MaxTrips, TunHealth.TripWindow.TotalMinutes);
            SetState(EngineState.Error, new EngineError("engine_stalled",
                $"The engine stopped answering {TunHealth.MaxTrips} times in {TunHealth.TripWindow.TotalMinutes:0} minutes."));
        }
        else if (_wantOn)
        {
            LogAutoStart(saved.StartOnBoot, resume);
            // The start is fired without waiting for it so that the callback loop below begins
            // draining right away; the start runs under _gate itself.
            _ = Task.Run(() => StartEngineAsync(userAction: false, stoppingToken), stoppingToken);
        }

        var watchdog = WatchdogLoopAsync(stoppingToken);
        var pluginUpdates = PluginUpdateLoopAsync(stoppingToken);
        try
        {
            // This is the single reader of the bounded channel (SingleReader). Logs carry a level
            // of 0 or more, and events use -1 as a marker.
            await foreach (var callback in _callbacks.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                if (callback.Level >= 0)
                {
                    ForwardCoreLog(callback.Level, callback.Text);
                }
                else
                {
                    HandleCoreEvent(callback.Text);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Service stop.
        }

        // Both loops end on stoppingToken.
        try
        {
            await watchdog.ConfigureAwait(false);
            await pluginUpdates.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private void HandleCoreEvent(string json)
    {
        CoreEvent? ev;
        try
        {
            ev = JsonSerializer.Deserialize(json, ContractsJsonContext.Default.CoreEvent);
        }
        catch (JsonException ex)
        {
            LogBadEvent(ex);
            return;
        }

        if (ev == null)
        {
            return;
        }

        // Core state events mirror transitions the service already reports itself; they are
        // only logged.
        if (ev.Type == "state")
        {
            LogCoreState(ev.State, ev.Error);
            return;
        }

        Raise(new EventMessage(ev));
    }

    // Core log levels: 0 error, 1 warning, 2 info, 3 debug, anything else trace.
    private void ForwardCoreLog(int level, string message)
    {
        var logLevel = level switch
        {
            0 => LogLevel.Error,
            1 => LogLevel.Warning,
            2 => LogLevel.Information,
            3 => LogLevel.Debug,
            _ => LogLevel.Trace,
        };

        _coreLog.Log(logLevel, message);
    }

    private async Task<StatusMessage> SetStartOnBootAsync(bool on, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        StatusMessage status;
        try
        {
            lock (_stateLock)
            {
                _startOnBoot = on;
            }

            SaveState();
            LogStartOnBoot(on);
            status = GetStatus();
        }
        finally
        {
            _gate.Release();
        }

        Raise(status);
        return status;
    }

    private void SaveState()
    {
        try
        {
            bool paused;
            DateTimeOffset? pauseUntil;
            lock (_stateLock)
            {
                paused = _paused;
                pauseUntil = _pauseUntil;
            }

            ServiceState.Write(_startOnBoot, _wantOn, paused, pauseUntil, _plugins);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogStateWriteFailed(ex, ServiceState.Path);
        }
    }

    private void SetState(EngineState state, EngineError? error)
    {
        StatusMessage status;
        lock (_stateLock)
        {
            // A transition to the same state with the same error is not logged or pushed again.
            // EngineError is compared with ==, that is, by value if it is a record.
            if (_state == state && _error == error)
            {
                return;
            }

            _state = state;
            _error = error;
            // Leaving the running states clears the condition, so an old "unstable" or
            // "waiting_network" cannot come back on the next start.
            if (state is EngineState.Stopped or EngineState.Error)
            {
                _condition = null;
            }

            status = Snapshot();
        }

        // The log call and the push happen outside _stateLock, as the locking discipline above
        // requires.
        LogState(state, error?.Code, error?.Message);
        Raise(status);
    }

    private void Raise(PipeMessage message)
    {
        try
        {
            // Subscribers run synchronously on the thread that raises the event; a subscriber that
            // throws is logged and the rest of the caller's work goes on.
            Pushed?.Invoke(this, message);
        }
        catch (Exception ex)
        {
            // A broken subscriber must not stop the engine.
            LogPushFailed(ex);
        }
    }

    /// <summary>
    /// The semaphores are disposed here while _livenessStop is not.
    /// </summary>
    public override void Dispose()
    {
        _network.Changed -= OnNetworkChanged;
        _network.Dispose();
        _gate.Dispose();
        _probeGate.Dispose();
        _pluginGate.Dispose();
        base.Dispose();
    }

    private readonly record struct CoreCallback(int Level, string Text);

    // --- plugins ---

    public async Task<PipeMessage> PluginStatusAsync(string id, CancellationToken ct)
    {
        if (!await EnsureCoreLoadedAsync(ct).ConfigureAwait(false))
        {
            return CoreUnavailable();
        }

        var manifest = BuiltinManifest(id);
        if (manifest is not { } m)
        {
            return UnknownPlugin(id);
        }

        return PluginStatus(id, m, null);
    }

    // Enabling compiles the plugin first and turns it on only when the compile succeeds;
    // disabling turns it off and removes its files. A running engine is reloaded with the new
    // list. Clients get the new status pushed without the compile output.
    public async Task<PipeMessage> PluginSetAsync(string id, bool enabled, CancellationToken ct)
    {
        if (!await EnsureCoreLoadedAsync(ct).ConfigureAwait(false))
        {
            return CoreUnavailable();
        }

        var manifest = BuiltinManifest(id);
        if (manifest is not { } builtin)
        {
            return UnknownPlugin(id);
        }

        PluginStatusMessage status;
        // _pluginGate is taken before _gate (inside SetPluginEnabledAsync and
        // ReloadForPluginsAsync), and no path takes them the other way round, so the two cannot
        // deadlock.
        await _pluginGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            JsonElement? compile = null;
            if (enabled)
            {
                // The plugin is added to the list only if the compile succeeds. A failed compile
                // returns its output to the caller and leaves the list as it was.
                var result = await CompilePluginAsync(id, builtin).ConfigureAwait(false);
                compile = result.Json;
                if (result.Ok)
                {
                    await SetPluginEnabledAsync(id, true).ConfigureAwait(false);
                }
            }
            else
            {
                await SetPluginEnabledAsync(id, false).ConfigureAwait(false);
                // The downloaded files only feed a future enable.
                DeletePluginFiles(id);
            }

            status = PluginStatus(id, builtin, compile);
        }
        finally
        {
            _pluginGate.Release();
        }

        // The compile output goes only to the client that asked for it; the status pushed to
        // everyone has it removed.
        Raise(status with { Compile = null });
        return status;
    }

    public async Task<PipeMessage> PluginUpdateAsync(string id, CancellationToken ct)
    {
        if (!await EnsureCoreLoadedAsync(ct).ConfigureAwait(false))
        {
            return CoreUnavailable();
        }

        var manifest = BuiltinManifest(id);
        if (manifest is not { } builtin)
        {
            return UnknownPlugin(id);
        }

        PluginStatusMessage status;
        await _pluginGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The list is read under _pluginGate, so a concurrent disable cannot remove the plugin
            // between this check and the compile.
            if (!_plugins.Contains(id))
            {
                return new ErrorMessage(new EngineError("bad_request",
                    $"Plugin {id} is off."));
            }

            var result = await CompilePluginAsync(id, builtin).ConfigureAwait(false);
            if (result.Ok && !result.Unchanged)
            {
                // A changed list only reaches a running engine through gt_reload.
                await ReloadForPluginsAsync().ConfigureAwait(false);
            }

            status = PluginStatus(id, builtin, result.Json);
        }
        finally
        {
            _pluginGate.Release();
        }

        Raise(status with { Compile = null });
        return status;
    }

    // The first pass waits two minutes after service start, then the enabled plugins are checked
    // every hour; each plugin is refreshed once its own interval has passed.
    private async Task PluginUpdateLoopAsync(CancellationToken ct)
    {
        // The first check waits two minutes so it does not compete with the service's own startup;
        // a cancellation during this delay ends the loop.
        await Task.Delay(PluginFirstCheckDelay, ct).ConfigureAwait(false);
        using var timer = new PeriodicTimer(PluginCheckInterval);
        do
        {
            try
            {
                await CheckPluginsAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogPluginCheckFailed(ex);
            }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    // Every enabled plugin whose copy is due gets a core pass: a changed list reaches a running
    // engine through gt_reload; a failed pass changes no copy and pushes nothing.
    private async Task CheckPluginsAsync(CancellationToken ct)
    {
        if (!_core.IsLoaded)
        {
            return;
        }

        // _pluginGate is taken once per plugin, so a user request can get in between plugins
        // instead of waiting for the whole pass.
        foreach (var (id, manifest) in BuiltinManifests())
        {
            await _pluginGate.WaitAsync(ct).ConfigureAwait(false);
            PluginStatusMessage? changed = null;
            try
            {
                // The set is read under the gate, so this check and the enable/disable file
                // actions cannot interleave.
                if (!_plugins.Contains(id))
                {
                    // Leftover files of a plugin that is off are removed.
                    DeletePluginFiles(id, onlyIfPresent: true);
                    continue;
                }

                if (!IsPluginDue(id, manifest))
                {
                    continue;
                }

                var result = await CompilePluginAsync(id, manifest).ConfigureAwait(false);
                if (!result.Ok)
                {
                    continue;
                }

                if (!result.Unchanged)
                {
                    await ReloadForPluginsAsync().ConfigureAwait(false);
                }

                changed = PluginStatus(id, manifest, null);
            }
            finally
            {
                _pluginGate.Release();
            }

            // The status is pushed after the gate is released, and only after a successful
            // compile.
            if (changed is not null)
            {
                Raise(changed);
            }
        }
    }

    // Due when the copy on disk is missing, unreadable, at least the manifest's interval old
    // (24 h by default), or stamped more than an hour in the future.
    private bool IsPluginDue(string id, JsonElement manifest)
    {
        var interval = DefaultPluginIntervalHours;
        // The manifest interval is used only when it is a positive number, so 0, a negative value
        // or a non-number falls back to 24 hours.
        if (manifest.TryGetProperty("update", out var update) && update.ValueKind == JsonValueKind.Object
            && update.TryGetProperty("interval_hours", out var hours) && hours.ValueKind == JsonValueKind.Number && hours.TryGetDouble(out var value) && value > 0)
        {
            interval = value;
        }

        if (PluginInfo(id) is not { } info || !info.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True
            || !info.TryGetProperty("updated_at", out var whenElement) || whenElement.ValueKind != JsonValueKind.Number || !whenElement.TryGetInt64(out var when))
        {
            return true;
        }

        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(when);
        // A stamp more than an hour in the future, for example from a clock that was wrong, counts
        // as due, so a bad stamp cannot put off updates for ever.
        return age >= TimeSpan.FromHours(interval) || age < -TimeSpan.FromHours(1);
    }

    // Compiles one plugin's list. The core's blocking network I/O runs on a worker thread.
    private async Task<CompileResult> CompilePluginAsync(string id, JsonElement manifest)
    {
        var manifestJson = manifest.GetRawText();
        var dir = Identifiers.RulesDirectory;
        // Set for the whole compile; the plugin status reports a compile in flight.
        _pluginCompiling = id;
        string json;
        try
        {
            json = await Task.Run(() => _core.PluginCompileJson(manifestJson, dir)).ConfigureAwait(false);
        }
        finally
        {
            _pluginCompiling = null;
        }

        JsonElement parsed;
        try
        {
            // An empty answer is parsed as JSON null, so empty, non-object and malformed results
            // all become the same ok=false object.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "null" : json);
            parsed = doc.RootElement.ValueKind == JsonValueKind.Object
                ? doc.RootElement.Clone()
                : CompileFailure(id, "gt_plugin_compile_json returned no data.");
        }
        catch (JsonException ex)
        {
            parsed = CompileFailure(id, $"gt_plugin_compile_json returned invalid JSON: {ex.Message}");
        }

        var ok = parsed.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
        // "unchanged" counts only when the compile succeeded; a failed compile never skips the
        // reload for that reason alone.
        var unchanged = ok && parsed.TryGetProperty("unchanged", out var same)
                                 && same.ValueKind == JsonValueKind.True;
        if (ok)
        {
            // Entries is -1 when the core gave no count.
            var entries = parsed.TryGetProperty("entries", out var count) && count.ValueKind == JsonValueKind.Number
                          && count.TryGetInt64(out var value) ? value : -1;
            LogPluginCompiled(id, entries, unchanged);
        }
        else
        {
            LogPluginCompileFailed(id, parsed.TryGetProperty("error", out var error)
                ? error.ToString() : "unknown");
        }

        return new CompileResult(parsed, ok, unchanged);
    }

    private static JsonElement CompileFailure(string id, string error)
    {
        var failure = new JsonObject
        {
            ["ok"] = false,
            ["id"] = id,
            ["error"] = error,
        }.ToJsonString();
        using var doc = JsonDocument.Parse(failure);
        return doc.RootElement.Clone();
    }

    private readonly record struct CompileResult(JsonElement Json, bool Ok, bool Unchanged);

    private async Task SetPluginEnabledAsync(string id, bool on)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            var before = _plugins;
            // Enabling an id that is already in the list leaves the list as it is, and a new id
            // goes at the end, keeping enable order. A new array is assigned, never changed in
            // place, so readers of the volatile field see a whole list.
            var updated = on
                ? before.Contains(id) ? before : [.. before, id]
                : before.Where(p => p != id).ToArray();
            _plugins = updated;
            // The state file is written only when the list really changed.
            if (!updated.SequenceEqual(before))
            {
                SaveState();
            }

            LogPluginSet(id, on);
            // The engine is reloaded even when the list did not change.
            await ReloadRunningLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ReloadForPluginsAsync()
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await ReloadRunningLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ReloadRunningLockedAsync()
    {
        if (GetStatus().State != EngineState.Running || !_core.IsStarted)
        {
            return;
        }

        string mode;
        lock (_stateLock)
        {
            mode = _mode ?? "tun";
        }

        JsonObject configObject;
        try
        {
            configObject = EngineConfigFactory.LoadObject(mode, _plugins);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            LogPluginReloadSkipped(ex);
            return;
        }

        await ReloadLockedAsync(configObject).ConfigureAwait(false);
    }

    private PluginStatusMessage PluginStatus(string id, JsonElement manifest, JsonElement? compile) =>
        new(id, _plugins.Contains(id), PluginInfo(id), manifest, compile, _pluginCompiling == id);

    private static ErrorMessage UnknownPlugin(string id) => new(new EngineError(
        "bad_request", $"Unknown plugin \"{id}\"."));

    // The core's info on the copy on disk; null when there is none or it cannot be read.
    private JsonElement? PluginInfo(string id)
    {
        try
        {
            var json = _core.PluginInfoJson(Identifiers.RulesDirectory, id);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(json);
            // A root that is not an object counts as no info; callers then treat the copy as due
            // or unknown.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    // The built-in catalog of the loaded core, keyed by plugin id; queried once and cached.
    private JsonElement? BuiltinManifest(string? id) =>
        BuiltinManifests().TryGetValue(id ?? "", out var manifest) ? manifest : null;

    private Dictionary<string, JsonElement> BuiltinManifests()
    {
        lock (_builtinLock)
        {
            if (_builtinPlugins is { } cached)
            {
                return cached;
            }

            var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // An empty catalog returned while the core is missing is not cached, so a later call
            // can still fill it.
            if (!_core.IsLoaded)
            {
                // Not cached: a later query, once gtcore.dll is in place, answers from the core.
                return result;
            }

            try
            {
                var json = _core.PluginBuiltinJson();
                if (string.IsNullOrWhiteSpace(json))
                {
                    return result;
                }

                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("plugins", out var plugins)
                    && plugins.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in plugins.EnumerateArray())
                    {
                        if (entry.ValueKind != JsonValueKind.Object
                            || !entry.TryGetProperty("id", out var idElement))
                        {
                            continue;
                        }

                        var id = idElement.GetString();
                        // The disable path deletes files named after the ids, so nothing outside
                        // the plain identifier alphabet is accepted.
                        if (!string.IsNullOrEmpty(id) && IsSafeId(id))
                        {
                            result[id] = entry.Clone();
                        }
                    }
                }
            }
            catch (JsonException ex)
            {
                LogPluginCheckFailed(ex);
                return result;
            }

            // The cache is set once and never cleared, so the catalog from the first loaded core
            // is kept for the life of the process.
            _builtinPlugins = result;
            return result;
        }
    }

    private static bool IsSafeId(string id) =>
        id.Length <= 64 && !id.StartsWith('.')
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    private void DeletePluginFiles(string id, bool onlyIfPresent = false)
    {
        foreach (var path in new[]
                 {
                     Path.Combine(Identifiers.RulesDirectory, $"{id}.fst"),
                     Path.Combine(Identifiers.RulesDirectory, $"{id}.meta.json"),
                 })
        {
            try
            {
                // File.Delete does nothing for a missing file; the check only avoids touching the
                // rules directory on each hourly pass.
                if (onlyIfPresent && !File.Exists(path))
                {
                    continue;
                }

                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogPluginDeleteFailed(ex, path);
            }
        }
    }

    // --- logging ---

    [LoggerMessage(Level = LogLevel.Warning, Message = "Core unavailable: {Reason}")]
    private partial void LogCoreUnavailable(string? reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Wintun unavailable, using the local proxy: {Reason}")]
    private partial void LogWintunUnavailable(string? reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "TUN mode failed (gt_start {Result}), using the local proxy")]
    private partial void LogTunFailed(int result);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Engine started in {Mode} mode (fallback: {Fallback} {FallbackDetail}), reason {Reason}, core {Version}, {Os}, network present: {NetworkPresent}: {Interfaces}")]
    private partial void LogStarted(string mode, string? fallback, string reason, string? fallbackDetail,
        string version, string os, bool networkPresent, string interfaces);

    [LoggerMessage(Level = LogLevel.Error, Message = "Could not prepare data directory {Path}")]
    private partial void LogDataDirFailed(Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine state {State} {ErrorCode} {ErrorMessage}")]
    private partial void LogState(EngineState state, string? errorCode, string? errorMessage);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Core state event {State} {Error}")]
    private partial void LogCoreState(string? state, string? error);

    [LoggerMessage(Level = LogLevel.Information, Message = "Condition {Condition}")]
    private partial void LogCondition(string condition);

    [LoggerMessage(Level = LogLevel.Information, Message = "No physical network: waiting for one")]
    private partial void LogNetworkLost();

    [LoggerMessage(Level = LogLevel.Information, Message = "Physical network changed, gt_network_changed returned {Result}")]
    private partial void LogNetworkChanged(int result);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Watchdog: {Message}")]
    private partial void LogStall(string message);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Watchdog: last failed flows:\n{Flows}")]
    private partial void LogStallFlows(string flows);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Quiet engine restart")]
    private partial void LogQuietRestart();

    [LoggerMessage(Level = LogLevel.Critical,
        Message = "The engine stopped answering ({Reason}): ending the service so Windows restores the network")]
    private partial void LogLivenessTrip(string reason);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "The engine stopped answering {Trips} times in {Minutes} minutes: protection stays off")]
    private partial void LogLivenessGaveUp(int trips, double minutes);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Watchdog tick failed")]
    private partial void LogWatchdogFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "Protection paused until {Until} (empty = until turned back on)")]
    private partial void LogPaused(DateTimeOffset? until);

    [LoggerMessage(Level = LogLevel.Information, Message = "Pause over: turning protection back on")]
    private partial void LogPauseOver();

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Turning protection on at service start (protection at startup: {StartOnBoot}, resume in this session: {Resume})")]
    private partial void LogAutoStart(bool startOnBoot, bool resume);

    [LoggerMessage(Level = LogLevel.Information, Message = "Protection at startup set to {On}")]
    private partial void LogStartOnBoot(bool on);

    [LoggerMessage(Level = LogLevel.Error, Message = "Could not write {Path}")]
    private partial void LogConfigWriteFailed(Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Error, Message = "Could not write {Path}")]
    private partial void LogStateWriteFailed(Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "gt_reload returned {Result}")]
    private partial void LogReloadFailed(int result);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Malformed core event")]
    private partial void LogBadEvent(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Pushing a message to clients failed")]
    private partial void LogPushFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "Service starting (core {Version}, {Os})")]
    private partial void LogServiceStarting(string version, string os);

    [LoggerMessage(Level = LogLevel.Information, Message = "Service stopping")]
    private partial void LogServiceStopping();

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine stopping ({Reason})")]
    private partial void LogStopping(string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "gt_reload applied (debug log {DebugLog})")]
    private partial void LogReloading(bool debugLog);

    [LoggerMessage(Level = LogLevel.Information, Message = "Power event {Status} (engine running: {Running})")]
    private partial void LogPower(string status, bool running);

    [LoggerMessage(Level = LogLevel.Information, Message = "Network (present: {Present}): {Interfaces}")]
    private partial void LogNetworkSnapshot(bool present, string interfaces);

    [LoggerMessage(Level = LogLevel.Information, Message = "Debug log deleted (all files: {Deleted})")]
    private partial void LogDebugLogCleared(bool deleted);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not delete {Path}")]
    private partial void LogDebugLogDeleteFailed(Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "Plugin {Id} turned {On}")]
    private partial void LogPluginSet(string id, bool on);

    [LoggerMessage(Level = LogLevel.Information, Message = "Plugin {Id} compiled: {Entries} entries, unchanged {Unchanged}")]
    private partial void LogPluginCompiled(string id, long entries, bool unchanged);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Plugin {Id} compile failed: {Error}")]
    private partial void LogPluginCompileFailed(string id, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Plugin update check failed")]
    private partial void LogPluginCheckFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning,
                   Message = "Plugin reload skipped: config.json unreadable")]
    private partial void LogPluginReloadSkipped(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not delete plugin list {Path}")]
    private partial void LogPluginDeleteFailed(Exception ex, string path);
}
