/*
 * Keeps a client connection to a local named pipe open, reconnecting after drops, and matches
 * replies to requests by id. A background loop started by Start connects and checks that the
 * pipe's server process is the named service's process. It then reads frames until the stream
 * ends: a frame whose ReplyTo matches a waiting request completes it, and status, event and
 * plugin-status frames are also raised as events. Request methods go through SendAsync, which
 * registers a completion source under a fresh id, writes under a lock and waits with a per-kind
 * timeout. On each disconnect the loop clears _pipe and LastStatus and fails all pending requests.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRo.App.Services.Domains;
using RalmeRo.Contracts;

namespace RalmeRo.App.Services;

/// <summary>
/// Stays connected to the service pipe; reads push events, sends requests.
/// One reconnect loop per client instance. UI subscribes to the events.
/// </summary>
public sealed class ServiceClient : IAsyncDisposable {
    /// <summary>
    /// Cancelled only by DisposeAsync; it stops the connect, read and delay steps of the loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Waiting requests by id. An entry leaves through a matching reply, SendAsync's finally or
    /// FailPending, whichever comes first; TrySet calls make the later ones harmless.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<PipeMessage>> _pending = new();
    /// <summary>
    /// Allows one writer at a time, so frames from concurrent requests are not interleaved on the
    /// pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private Task? _loop;
    /// <summary>
    /// Incremented atomically before use, so the first request id is 1.
    /// </summary>
    private int _nextId;

    /// <summary>
    /// Null while disconnected; set by every StatusMessage, whether pushed or sent as a reply.
    /// </summary>
    public StatusMessage? LastStatus { get; private set; }
    public event EventHandler<StatusMessage>? StatusChanged;
    public event EventHandler<CoreEvent>? CoreEventReceived;
    public event EventHandler<PluginStatusMessage>? PluginStatusChanged;
    /// <summary>
    /// True after a verified connect; false after each dropped or failed attempt, except a failed
    /// attempt that ends because of cancellation.
    /// </summary>
    public event EventHandler<bool>? ConnectionChanged;

    public bool IsConnected => _pipe is { IsConnected: true };

    /// <summary>
    /// Repeated calls keep the first loop because of the null-coalescing assignment.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => LoopAsync(_cts.Token));

    /// <summary>
    /// Passed to ConnectAsync in milliseconds, 2000 here.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan EngineRequestTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan ProbeRequestTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan OutboundTestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Kept short because CheckDomainEntryAsync falls back to local parsing on a timeout.
    /// </summary>
    private static readonly TimeSpan DomainCheckTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PluginCompileTimeout = TimeSpan.FromMinutes(5);

    private async Task LoopAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            // A new stream per attempt, because the previous one is disposed. Identification lets
            // the server identify the client but not act as it.
            var pipe = new NamedPipeClientStream(
                ".", Identifiers.PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.Identification);
            Exception? fault = null;
            var cancelled = false;
            try {
                await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
                // Thrown as UnauthorizedAccessException so it lands in the retry catch below, not
                // in the fatal one.
                if (!IsFromGreenTunnelService(pipe)) throw new UnauthorizedAccessException(Strings.PipeServerFailed);
                // Published only after the check, so SendAsync never writes to an unverified
                // server.
                _pipe = pipe;
                ConnectionChanged?.Invoke(this, true);
                // The service sends nothing when a client attaches, so the status is asked for
                // once; its reply raises StatusChanged like a push.
                _ = RequestStatusAsync(ct);
                // Returns when the stream ends, which leads to cleanup and a retry.
                await ReadLoopAsync(pipe, ct).ConfigureAwait(false);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                cancelled = true;
            } catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or InvalidDataException) {
                // Service not running / connection dropped / bad frame: retry.
            } catch (Exception ex) {
                fault = ex; // a protocol bug — reconnecting would only hide it.
            }
            // True only if this attempt got past verification and became the current pipe.
            var wasConnected = ReferenceEquals(_pipe, pipe);
            _pipe = null;
            LastStatus = null;
            await pipe.DisposeAsync().ConfigureAwait(false);
            // Waiting callers get an IOException at once instead of running out their timeout.
            FailPending();
            // For example, disposing before any connect gives cancelled with wasConnected false,
            // so no event is raised. A service that is not running raises false on every retry.
            if (wasConnected || !ct.IsCancellationRequested) ConnectionChanged?.Invoke(this, false);
            // Rethrows with the original stack and ends the loop, faulting _loop. DisposeAsync
            // swallows only OperationCanceledException.
            if (fault != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fault).Throw();
            if (cancelled) break;
            // Waits 3 seconds between attempts. Cancellation during the wait ends the loop.
            try { await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    private static bool IsFromGreenTunnelService(NamedPipeClientStream pipe) {
        // A null process id means the server cannot be identified, so the pipe is rejected.
        var serverPid = PipePeer.ServerProcessId(pipe);
        if (serverPid == null) return false;
        var servicePid = PipePeer.ServiceProcessId(Identifiers.ServiceName, out _);
        return servicePid != null && servicePid == serverPid;
    }

    private async Task ReadLoopAsync(NamedPipeClientStream pipe, CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            // Null means the stream closed cleanly.
            var message = await PipeFraming.ReadMessageAsync(pipe, ct).ConfigureAwait(false);
            if (message == null) break;

            // The waiter is completed first, then the switch still runs, so a StatusMessage reply
            // also updates LastStatus and raises StatusChanged.
            if (message.ReplyTo is { } replyTo && _pending.TryRemove(replyTo, out var tcs))
                tcs.TrySetResult(message);

            switch (message) {
                case StatusMessage status:
                    LastStatus = status;
                    StatusChanged?.Invoke(this, status);
                    break;
                // Only pushes are raised as events; event and plugin-status replies reach just
                // their caller.
                case EventMessage { ReplyTo: null } evt:
                    CoreEventReceived?.Invoke(this, evt.Event);
                    break;
                case PluginStatusMessage { ReplyTo: null } plugin:
                    PluginStatusChanged?.Invoke(this, plugin);
                    break;
            }
        }
    }

    /// <summary>
    /// Started without awaiting. Expected failures are caught here so the task does not fault
    /// unobserved.
    /// </summary>
    private async Task RequestStatusAsync(CancellationToken ct) {
        // A failed or timed-out request is left to the next connect.
        try { await GetStatusAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) { }
    }

    /// <summary>
    /// TryRemove for each key means a reply racing this loop completes the source only once.
    /// </summary>
    private void FailPending() {
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var tcs))
                tcs.TrySetException(new IOException(Strings.Disconnected));
    }

    private async Task<PipeMessage> SendAsync(Func<int, PipeRequest> create, TimeSpan timeout, CancellationToken ct) {
        // A snapshot, so a disconnect that clears _pipe mid-call cannot swap the stream under the
        // write.
        var pipe = _pipe;
        if (pipe is not { IsConnected: true }) throw new IOException(Strings.ServiceNotRunning);
        var id = Interlocked.Increment(ref _nextId);
        // Asynchronous continuations keep a caller's code from running on the read loop and
        // stalling reads.
        var tcs = new TaskCompletionSource<PipeMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a reply that arrives before the await still finds its
        // waiter.
        _pending[id] = tcs;
        try {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try { await PipeFraming.WriteRequestAsync(pipe, create(id), ct).ConfigureAwait(false); }
            finally { _writeLock.Release(); }
            // Throws TimeoutException when the timeout passes. A later reply finds no entry and is
            // only dispatched by type.
            return await tcs.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        } finally {
            // Runs on success, timeout, cancellation or write failure, so no entry is left behind.
            _pending.TryRemove(id, out _);
        }
    }

    public Task<PipeMessage> StartEngineAsync(CancellationToken ct = default) =>
        SendAsync(id => new StartRequest { Id = id }, EngineRequestTimeout, ct);

    public Task<PipeMessage> StopEngineAsync(CancellationToken ct = default) =>
        SendAsync(id => new StopRequest { Id = id }, EngineRequestTimeout, ct);

    public Task<PipeMessage> GetStatusAsync(CancellationToken ct = default) =>
        SendAsync(id => new StatusRequest { Id = id }, DefaultRequestTimeout, ct);

    public Task<PipeMessage> GetStatsAsync(CancellationToken ct = default) =>
        SendAsync(id => new StatsRequest { Id = id }, DefaultRequestTimeout, ct);

    public Task<PipeMessage> GetFlowsAsync(ulong afterId, uint max, CancellationToken ct = default) =>
        SendAsync(id => new FlowsRequest { Id = id, AfterId = afterId, Max = max }, DefaultRequestTimeout, ct);

    public Task<PipeMessage> ProbeAsync(string requestJson, CancellationToken ct = default) {
        // Malformed JSON throws here, before anything is sent. Clone lets the element outlive the
        // disposed document.
        using var parsed = JsonDocument.Parse(requestJson);
        var request = parsed.RootElement.Clone();
        return SendAsync(id => new ProbeRequest { Id = id, Request = request }, ProbeRequestTimeout, ct);
    }

    public Task<PipeMessage> SetConfigAsync(JsonObject config, CancellationToken ct = default) {
        // Converts the JsonObject into a JsonElement by serializing and reparsing it; the clone
        // survives disposal.
        using var document = JsonDocument.Parse(config.ToJsonString());
        var element = document.RootElement.Clone();
        return SendAsync(id => new SetConfigRequest { Id = id, Config = element }, EngineRequestTimeout, ct);
    }

    public Task<PipeMessage> SetStartupAsync(bool startOnBoot, CancellationToken ct = default) =>
        SendAsync(id => new SetStartupRequest { Id = id, StartOnBoot = startOnBoot }, DefaultRequestTimeout, ct);

    public Task<PipeMessage> PauseAsync(DateTimeOffset? until, CancellationToken ct = default) =>
        SendAsync(id => new PauseRequest { Id = id, Until = until }, EngineRequestTimeout, ct);

    public Task<PipeMessage> ResumeAsync(CancellationToken ct = default) =>
        SendAsync(id => new ResumeRequest { Id = id }, EngineRequestTimeout, ct);

    public Task<PipeMessage> ReconnectAsync(CancellationToken ct = default) =>
        SendAsync(id => new ReconnectRequest { Id = id }, EngineRequestTimeout, ct);

    public Task<PipeMessage> ClearDebugLogAsync(CancellationToken ct = default) =>
        SendAsync(id => new DebugLogClearRequest { Id = id }, EngineRequestTimeout, ct);

    public Task<PipeMessage> OutboundTestAsync(JsonObject outbound, string? target = null, CancellationToken ct = default) {
        using var document = JsonDocument.Parse(outbound.ToJsonString());
        var element = document.RootElement.Clone();
        return SendAsync(id => new OutboundTestRequest { Id = id, Outbound = element, Target = target }, OutboundTestTimeout, ct);
    }

    public Task<PipeMessage> OutboundParseAsync(string text, CancellationToken ct = default) =>
        SendAsync(id => new OutboundParseRequest { Id = id, Text = text }, DefaultRequestTimeout, ct);

    public Task<PipeMessage> DomainCheckAsync(string entry, CancellationToken ct = default) =>
        SendAsync(id => new DomainCheckRequest { Id = id, Entry = entry }, DomainCheckTimeout, ct);

    /// <summary>Asks the service to parse, with local parsing as the fallback.</summary>
    public async Task<DomainEntryCheck> CheckDomainEntryAsync(string input, CancellationToken ct = default) {
        try {
            // The service gets the trimmed input, while the local fallback receives it as given.
            if (await DomainCheckAsync(input.Trim(), ct).ConfigureAwait(false) is DomainCheckMessage { Result: { } result } &&
                DomainEntries.ParseResult(result) is { } parsed)
                return parsed;
        } catch (IOException) {
            // Service not running: the same parser runs locally.
        } catch (TimeoutException) { }
        // Also reached when the reply is another message type or its result does not parse.
        return DomainEntries.LocalCheck(input);
    }

    public Task<PipeMessage> PluginStatusAsync(string plugin, CancellationToken ct = default) =>
        SendAsync(id => new PluginStatusRequest { Id = id, Plugin = plugin }, DefaultRequestTimeout, ct);

    public Task<PipeMessage> PluginSetAsync(string plugin, bool enabled, CancellationToken ct = default) =>
        SendAsync(id => new PluginSetRequest { Id = id, Plugin = plugin, Enabled = enabled }, PluginCompileTimeout, ct);

    public Task<PipeMessage> PluginUpdateAsync(string plugin, CancellationToken ct = default) =>
        SendAsync(id => new PluginUpdateRequest { Id = id, Plugin = plugin }, PluginCompileTimeout, ct);

    public async ValueTask DisposeAsync() {
        // Cancellation makes the loop stop at its next await.
        await _cts.CancelAsync().ConfigureAwait(false);
        if (_loop != null) {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        // Disposed only after the loop has finished, so the loop never uses a disposed token or
        // lock.
        _cts.Dispose();
        _writeLock.Dispose();
    }
}
