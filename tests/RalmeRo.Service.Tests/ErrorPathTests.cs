/*
 * Checks the service's error paths: a request type with no handler, a frame whose type is unknown,
 * a failed flow with a null port, and the program running without its native core. The first test
 * uses the engine directly, then two pipe sessions to show that one bad frame closes only its own
 * session. The last test starts the real program as a child process serving the same fixed pipe
 * name, and stops it with SIGINT.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using RalmeRo.Contracts;

namespace RalmeRo.Service.Tests;

[Collection(ServiceCollection.Name)]
public class ErrorPathTests
{
    /// <summary>
    /// A PipeRequest subtype the engine has no case for; it can only be handed over in-process,
    /// since it has no wire type.
    /// </summary>
    private sealed record UnknownRequest : PipeRequest;

    [Fact]
    public async Task Unknown_requests_are_refused_and_a_bad_frame_drops_only_its_session()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var bad = await PipeClient.ConnectAsync();
        await using var good = await PipeClient.ConnectAsync();

        var reply = await service.Engine.HandleAsync(new UnknownRequest(), CancellationToken.None);
        Assert.Equal("bad_request", Assert.IsType<ErrorMessage>(reply).Error.Code);
        await PipeFraming.WriteFrameAsync(bad.Pipe, Encoding.UTF8.GetBytes("""{"type":"no_such_request","id":1}"""));
        // The service ends this session, which the client sees as a clean close (null), while the
        // other session still gets its reply.
        Assert.Null(await bad.ReadAsync());
        Assert.Equal(EngineState.Stopped, (await good.AskAsync<StatusMessage>(new StatusRequest())).State);
    }

    [Fact]
    public void A_failed_flow_without_a_numeric_port_counts_with_port_0()
    {
        // dst_port is null here, so the port falls back to 0 in the "kind proto ip:port: error"
        // line, and last_id becomes LastId.
        var sample = Engine.StallWatchdog.Count("""{"flows":[{"error_kind":"dns","proto":"udp","dst_ip":"9.9.9.9","dst_port":null,"error":"no answer"}],"last_id":7}""");
        Assert.Equal((1, 7UL), (sample.Failures, sample.LastId));
        Assert.Equal("dns udp 9.9.9.9:0: no answer", Assert.Single(sample.Failed!));
    }

    /// <summary>
    /// POSIX kill from libc, so this test needs a Unix-like host.
    /// </summary>
    [DllImport("libc", EntryPoint = "kill")]
    private static extern int Kill(int pid, int signal);

    [Fact]
    public async Task Without_the_core_the_program_runs_and_answers_core_unavailable()
    {
        // The program itself, started from a copy of this output without gtcore.dll.
        var dir = Directory.CreateTempSubdirectory("ralmero-nocore").FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "gtcore.dll"))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        // Environment.ProcessPath is the dotnet host running the tests, so it can run the service
        // dll from the copy.
        using var program = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, [Path.Combine(dir, "RalmeRo.Service.dll")])
        {
            RedirectStandardOutput = true,
        })!;
        program.BeginOutputReadLine(); // drained, so its console log can't fill the pipe and stall it
        try
        {
            // ConnectAsync waits up to 20 seconds, which covers the child's start-up before its
            // pipe exists.
            await using var client = await PipeClient.ConnectAsync();
            var status = await client.AskAsync<StatusMessage>(new StartRequest());
            Assert.Equal((EngineState.Error, "core_unavailable"), (status.State, status.Error.Code));
            Assert.Equal("core_unavailable", (await client.AskAsync<ErrorMessage>(new StatsRequest())).Error.Code);
        }
        finally
        {
            Kill(program.Id, 2); // SIGINT, as Ctrl+C: the program removes its socket on the way out
            await program.WaitForExitAsync();
            Directory.Delete(dir, recursive: true);
        }
    }
}
