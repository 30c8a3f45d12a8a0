/*
 * Shared harness for the service tests: it hosts the service in-process the way the program wires
 * it and gives tests a pipe client. It also runs curl through the SOCKS listener and serves a
 * local HTTP stub to reach. ServiceHost.StartAsync wipes config, state, debug log and rules first,
 * so each test begins from a fresh data folder. PipeClient matches replies to requests by id and
 * parks unrelated messages for PushAsync, which accepts only messages without a ReplyTo.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalmeRo.Contracts;
using RalmeRo.Service.Engine;
using RalmeRo.Service.Ipc;
using RalmeRo.Service.Native;

namespace RalmeRo.Service.Tests;

/// <summary>The pipe name, the SOCKS port and the data folder are fixed: the service's tests run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ServiceCollection
{
    public const string Name = "service";
}

/// <summary>The service as Program joins it, in this process, over the data folder without what earlier runs left.</summary>
internal sealed class ServiceHost(IHost host) : IAsyncDisposable
{
    /// <summary>
    /// Resolves the same singleton the host runs, because the hosted service is registered through
    /// a factory that returns it.
    /// </summary>
    public EngineController Engine => host.Services.GetRequiredService<EngineController>();

    public static async Task<ServiceHost> StartAsync()
    {
        foreach (var file in new[] { Identifiers.ConfigPath, ServiceState.Path, Identifiers.DebugLogPath })
        {
            if (File.Exists(file)) File.Delete(file);
        }
        if (Directory.Exists(Identifiers.RulesDirectory)) Directory.Delete(Identifiers.RulesDirectory, recursive: true);
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<NativeCore>();
        builder.Services.AddSingleton<EngineController>();
        // The factory makes the hosted service and Engine share one instance;
        // AddHostedService<EngineController>() would build a second one.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EngineController>());
        // The generic host starts hosted services in registration order, so the engine is started
        // before the pipe server takes clients.
        builder.Services.AddHostedService<PipeServer>();
        var host = builder.Build();
        await host.StartAsync();
        return new ServiceHost(host);
    }

    public async ValueTask DisposeAsync()
    {
        await host.StopAsync();
        host.Dispose();
    }
}

/// <summary>A client on the pipe: replies by id; pushes met on the way are kept for PushAsync.</summary>
internal sealed class PipeClient : IAsyncDisposable
{
    private readonly Queue<PipeMessage> _pushed = new();
    /// <summary>
    /// Starts at 0, so the first request goes out with id 1.
    /// </summary>
    private int _nextId;

    public NamedPipeClientStream Pipe { get; } = new(".", Identifiers.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

    public static async Task<PipeClient> ConnectAsync()
    {
        var client = new PipeClient();
        await client.Pipe.ConnectAsync(20_000);
        return client;
    }

    public async Task<T> AskAsync<T>(PipeRequest request) where T : PipeMessage
    {
        var id = ++_nextId;
        // Overwrites whatever Id the caller set, so ids are unique per client and the ReplyTo of a
        // reply can be matched.
        await PipeFraming.WriteRequestAsync(Pipe, request with { Id = id });
        while (true)
        {
            var message = await ReadAsync() ?? throw new EndOfStreamException();
            // A reply of another type, such as an ErrorMessage where a StatusMessage was expected,
            // fails the test and shows the message.
            if (message.ReplyTo == id) return message as T ?? throw new Xunit.Sdk.XunitException($"Expected {typeof(T).Name}, got {message}");
            _pushed.Enqueue(message);
        }
    }

    public async Task<T> PushAsync<T>(Func<T, bool> match) where T : PipeMessage
    {
        while (true)
        {
            // Queued messages are checked first; any that fail the type, ReplyTo or match test are
            // dropped, not requeued.
            var message = _pushed.Count > 0 ? _pushed.Dequeue() : await ReadAsync() ?? throw new EndOfStreamException();
            if (message is T pushed && pushed.ReplyTo is null && match(pushed)) return pushed;
        }
    }

    public async Task<PipeMessage?> ReadAsync()
    {
        // Each read gets its own 30-second limit, so a missing reply fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await PipeFraming.ReadMessageAsync(Pipe, timeout.Token);
    }

    public ValueTask DisposeAsync() => Pipe.DisposeAsync();
}

/// <summary>curl through the service's SOCKS5 listener, as a user's program would go.</summary>
internal static class Socks
{
    public static async Task<(int Exit, string Body)> CurlAsync(string url)
    {
        // --socks5-hostname hands the hostname to the service to resolve, which lets test-only
        // names like blocked.test reach its rules and host overrides. --max-time caps each call at
        // 10 seconds.
        using var curl = Process.Start(new ProcessStartInfo("curl", ["-s", "--max-time", "10",
            "--socks5-hostname", EngineConfigFactory.SocksListen, url]) { RedirectStandardOutput = true })!;
        // Stdout is read to the end before waiting for exit, so a full output pipe cannot stall
        // curl.
        var body = await curl.StandardOutput.ReadToEndAsync();
        await curl.WaitForExitAsync();
        return (curl.ExitCode, body);
    }
}

/// <summary>A plain HTTP server on 127.0.0.1 that answers every request with "hello".</summary>
internal sealed class HttpStub : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; Port reads back the one that was bound.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public HttpStub()
    {
        _listener.Start();
        // Runs in the background; Start has already bound the socket, so Port is valid as soon as
        // the constructor returns.
        _ = ServeAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                using var request = new StreamReader(stream);
                // Reads header lines until the blank line that ends them, or until null at end of
                // stream.
                while (!string.IsNullOrEmpty(await request.ReadLineAsync()))
                {
                }
                // Serves one connection at a time; the connection closes when client is disposed
                // at the end of the iteration.
                await stream.WriteAsync("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhello"u8.ToArray());
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException)
        {
        }
    }

    /// <summary>
    /// Stopping the listener makes the pending accept throw, which the filtered catch swallows to
    /// end the loop.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
