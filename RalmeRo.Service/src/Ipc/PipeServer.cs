using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RalmeRo.Contracts;
using RalmeRo.Service.Engine;

namespace RalmeRo.Service.Ipc;

/// <summary>
/// Pipe \\.\pipe\RalmeRo - requests/responses/state (WriteThrough).
/// One instance per client, up to MaxInstances at once. The first instance
/// claims the name (FirstPipeInstance), so another process cannot already
/// own it when the service starts.
/// </summary>
internal sealed partial class PipeServer(EngineController engine, ILogger<PipeServer> logger) : BackgroundService
{
    private const int MaxInstances = 8;
    private const int OutboxCapacity = 512;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        NamedPipeServerStream? server = null;
        var sessions = new List<Task>();
        var first = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                server = CreateInstance(first);
            }
            catch (IOException e) when (first)
            {
                LogPipeTaken(e, @"\\.\pipe\RalmeRo");
                throw;
            }
            catch (IOException e)
            {
                // Instance limit (8) reached: wait for a session to end.
                LogInstanceLimit(e);
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
                continue;
            }
            first = false;
            try
            {
                await server.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (IOException e)
            {
                LogAcceptFailed(e);
                await server.DisposeAsync().ConfigureAwait(false);
                continue;
            }
            // Reap finished sessions so a long-lived service's list stays
            // bounded by the open connections, not by connections-ever.
            sessions.RemoveAll(static t => t.IsCompleted);
            sessions.Add(RunSessionAsync(server, stoppingToken));
            server = null;
        }
        await Task.WhenAll(sessions).ConfigureAwait(false);
    }

    private static NamedPipeServerStream CreateInstance(bool first)
    {
        var options = PipeOptions.WriteThrough | PipeOptions.Asynchronous;
        if (first)
        {
            options |= PipeOptions.FirstPipeInstance;
        }
        if (!OperatingSystem.IsWindows())
        {
            // A Unix domain socket here: no Windows ACL; PipePeer names the client by its pid.
            return new NamedPipeServerStream("RalmeRo", PipeDirection.InOut, MaxInstances,
                PipeTransmissionMode.Byte, options);
        }
        return NamedPipeServerStreamAcl.Create(
            "RalmeRo",
            PipeDirection.InOut,
            MaxInstances,
            PipeTransmissionMode.Byte,
            options,
            inBufferSize: 0,
            outBufferSize: 0,
            PipeSecurityFactory.Create());
    }

    private async Task RunSessionAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        using var ownership = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var ct = ownership.Token;
        await using var _ = pipe.ConfigureAwait(false);
        if (!IsTrustedClient(pipe, out var image, out var devLayout) && !devLayout)
        {
            LogClientRejected(image ?? "(unknown)");
            try
            {
                pipe.Disconnect();
            }
            catch (IOException)
            {
            }
            return;
        }
        if (devLayout)
        {
            // Dev build running from the build folder: served, but logged.
            LogDevClient(image!);
        }
        LogClientConnected();
        var outbox = Channel.CreateBounded<PipeMessage>(
            new BoundedChannelOptions(OutboxCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
        void OnPushed(object? sender, PipeMessage message) => outbox.Writer.TryWrite(message);
        var writeLoop = WriteLoopAsync(pipe, outbox.Reader, ct);
        engine.Pushed += OnPushed;
        var detached = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                PipeRequest? request;
                try
                {
                    request = await PipeFraming.ReadRequestAsync(pipe, ct).ConfigureAwait(false);
                }
                catch (InvalidDataException) // oversized/malformed: drop, no spam
                {
                    break;
                }
                catch (DecoderFallbackException) // invalid UTF-8
                {
                    break;
                }
                catch (JsonException) // malformed JSON
                {
                    break;
                }
                catch (NullReferenceException) // JSON "null" payload
                {
                    break;
                }
                catch (OperationCanceledException) // bounded partial-read wait expired
                {
                    break;
                }
                catch (IOException) // client disconnected
                {
                    break;
                }
                if (request is null)
                {
                    break;
                }
                // Quick requests are answered inline, in order.
                if (request is StatusRequest or StatsRequest or FlowsRequest)
                {
                    var message = await HandleSafeAsync(request, ct).ConfigureAwait(false);
                    await outbox.Writer.WriteAsync(message with { ReplyTo = request.Id }, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Other requests run detached so a long one does not stall
                    // the read loop.
                    detached.RemoveAll(static t => t.IsCompleted);
                    detached.Add(ReplyDetachedAsync(request, outbox.Writer, ct));
                }
            }
        }
        finally
        {
            engine.Pushed -= OnPushed;
            // Replies already queued still go out: complete the outbox and give
            // the write loop a bounded time to drain it.
            outbox.Writer.TryComplete();
            if (pipe.IsConnected)
            {
                try
                {
                    await writeLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
                catch (Exception e) when (e is TimeoutException or OperationCanceledException or IOException)
                {
                    // stalled or vanished client: what is left is dropped
                }
                try
                {
                    pipe.Flush();
                }
                catch (IOException)
                {
                    // client already gone: their loss, not a bug
                }
            }
        }
        LogClientDisconnected();
        await ownership.CancelAsync().ConfigureAwait(false);
        await Task.WhenAll(detached).ConfigureAwait(false);
        try
        {
            await writeLoop.ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException)
        {
        }
    }

    private static bool IsTrustedClient(NamedPipeServerStream pipe, out string? image, out bool devLayout)
    {
        image = null;
        devLayout = false;
        var pid = PipePeer.ClientProcessId(pipe);
        if (pid is null)
        {
            return false;
        }
        image = PipePeer.ProcessImagePath(pid.Value);
        var installed = ExpectedClientPath;
        if (!File.Exists(installed))
        {
            // No installed desktop exe beside the service: the build layout
            // (dev work straight from the build output). In debug builds the
            // caller logs the identity it then serves without the path check.
#if DEBUG
            devLayout = true;
#endif
            return false;
        }
        // The running client must live at the installed desktop exe path, not
        // merely share a process name.
        return PipePeer.SamePath(image, installed);
    }

    private static string ExpectedClientPath =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"..\RalmeRo.exe"));

    private async Task<PipeMessage> HandleSafeAsync(PipeRequest request, CancellationToken ct)
    {
        try
        {
            return await engine.HandleAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            LogRequestFailed(e, request.GetType().Name);
            return new ErrorMessage(new Contracts.EngineError("internal", e.Message));
        }
    }

    private async Task ReplyDetachedAsync(
        PipeRequest request,
        ChannelWriter<PipeMessage> outbox,
        CancellationToken ct)
    {
        try
        {
            var reply = await HandleSafeAsync(request, ct).ConfigureAwait(false);
            await outbox.WriteAsync(reply with { ReplyTo = request.Id }, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or ChannelClosedException)
        {
        }
    }

    private static async Task WriteLoopAsync(
        NamedPipeServerStream pipe,
        ChannelReader<PipeMessage> reader,
        CancellationToken ct)
    {
        await foreach (var message in reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            if (!pipe.IsConnected)
            {
                break;
            }
            await PipeFraming.WriteMessageAsync(pipe, message, ct).ConfigureAwait(false);
        }
    }

    [LoggerMessage(Level = LogLevel.Critical, Message = "Pipe {Path} is already in use by another process")]
    private partial void LogPipeTaken(Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Pipe instance limit reached")]
    private partial void LogInstanceLimit(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Accepting a pipe client failed")]
    private partial void LogAcceptFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Pipe client {Image} is not the installed app: refused")]
    private partial void LogClientRejected(string image);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Development layout: accepting pipe client {Image} without the install-path check")]
    private partial void LogDevClient(string image);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Pipe client connected")]
    private partial void LogClientConnected();

    [LoggerMessage(Level = LogLevel.Debug, Message = "Pipe client disconnected")]
    private partial void LogClientDisconnected();

    [LoggerMessage(Level = LogLevel.Error, Message = "Request {Request} failed")]
    private partial void LogRequestFailed(Exception ex, string request);
}
