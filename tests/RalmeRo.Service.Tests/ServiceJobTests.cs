/*
 * End-to-end tests of the service's pipe requests, each against a freshly started in-process host
 * and one pipe client. They cover start, stop, pause and resume, SOCKS relaying with flow records,
 * config save and reload, block rules, desync routing and host overrides. They also cover probing,
 * outbound links, domain checks, the debug log, start on boot and the scam plugin. Configs go out
 * as raw JSON; outcomes are read back as replies, pushed events or flow records, and flow records
 * are polled because they appear with a delay.
 */
using System.Text.Json;
using RalmeRo.Contracts;
using RalmeRo.Service.Engine;

namespace RalmeRo.Service.Tests;

[Collection(ServiceCollection.Name)]
public class ServiceJobTests
{
    /// <summary>
    /// Parses text into the root element that config, probe and outbound requests carry as raw
    /// JSON.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Core results report success in a boolean "ok" property.
    /// </summary>
    private static bool Ok(JsonElement result) => result.GetProperty("ok").GetBoolean();

    // Closed flows reach the core's log a moment after the client sees its answer.
    private static async Task<FlowRecord> FlowAsync(PipeClient client, Func<FlowRecord, bool> match)
    {
        // Polls up to 51 times, 100 ms apart, so a flow has about five seconds to appear; on the
        // last try a null flow fails in Assert.IsType.
        for (var tries = 0; ; tries++)
        {
            // Asks for the largest page allowed, so the match is sought among as many recent flows
            // as one request can return.
            var flow = (await client.AskAsync<FlowsMessage>(new FlowsRequest { Max = PipeLimits.MaxFlowsPerRequest })).Page.Flows.FirstOrDefault(match);
            if (flow is not null || tries == 50) return Assert.IsType<FlowRecord>(flow);
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Start_status_stats_and_stop()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();

        Assert.Equal(EngineState.Stopped, (await client.AskAsync<StatusMessage>(new StatusRequest())).State);
        var started = await client.AskAsync<StatusMessage>(new StartRequest());
        // Start replies with the new status directly: running in "socks" mode on the listener
        // address fixed in the config factory.
        Assert.Equal((EngineState.Running, "socks", EngineConfigFactory.SocksListen),
            (started.State, started.Mode, started.SocksListen));
        Assert.False(string.IsNullOrEmpty(started.CoreVersion));
        // The same state is also broadcast as a push with no ReplyTo; AskAsync may already have
        // queued it.
        await client.PushAsync<StatusMessage>(s => s.State == EngineState.Running);
        // Stats carry the state as its wire string, not the enum.
        Assert.Equal("running", (await client.AskAsync<StatsMessage>(new StatsRequest())).Stats.State);
        Assert.Equal(EngineState.Stopped, (await client.AskAsync<StatusMessage>(new StopRequest())).State);
    }

    [Fact]
    public async Task Pause_stops_the_engine_and_resume_starts_it_again()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();
        await client.AskAsync<StatusMessage>(new StartRequest());

        var paused = await client.AskAsync<StatusMessage>(new PauseRequest());
        // Pause stops the engine but marks it Paused; after resume the flag is unset (null) rather
        // than false.
        Assert.Equal((EngineState.Stopped, true), (paused.State, paused.Paused));
        var resumed = await client.AskAsync<StatusMessage>(new ResumeRequest());
        Assert.Equal((EngineState.Running, null), (resumed.State, resumed.Paused));
    }

    [Fact]
    public async Task A_socks_connection_is_relayed_and_shows_in_the_flows_with_its_bytes()
    {
        using var http = new HttpStub();
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();
        // flowlog is set before start, so the relayed connection gets a flow record.
        await client.AskAsync<ConfigAppliedMessage>(new SetConfigRequest { Config = Json("""{"flowlog":true}""") });
        await client.AskAsync<StatusMessage>(new StartRequest());

        Assert.Equal((0, "hello"), await Socks.CurlAsync($"http://127.0.0.1:{http.Port}/"));
        // The stub's port is chosen at random, so it picks this connection's flow out of any
        // others.
        var flow = await FlowAsync(client, f => f.DstPort == http.Port);
        Assert.True(flow.BytesUp > 0 && flow.BytesDown > 0);
    }

    [Fact]
    public async Task A_host_set_on_the_block_list_is_refused_recorded_and_pushed()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();
        await client.AskAsync<StatusMessage>(new StartRequest());

        var applied = await client.AskAsync<ConfigAppliedMessage>(new SetConfigRequest
        {
            Config = Json("""{"flowlog":true,"user_rules":{"block":["blocked.test"],"allow":[]}}"""),
        });
        // Sent while running, the config is both saved and reloaded into the core, which returns
        // 0.
        Assert.Equal((true, true, 0), (applied.Saved, applied.Reloaded, applied.Rc));
        // curl exits non-zero because the service refuses the connection to the listed host.
        Assert.NotEqual(0, (await Socks.CurlAsync("http://blocked.test/")).Exit);
        // The refusal is also pushed to the client as a "blocked" event naming the host.
        Assert.Equal("blocked.test", (await client.PushAsync<EventMessage>(e => e.Event.Type == "blocked")).Event.Host);
        Assert.Equal("block", (await FlowAsync(client, f => f.Host == "blocked.test")).Action);
    }

    [Fact]
    public async Task The_clients_desync_list_and_host_overrides_take_effect()
    {
        using var http = new HttpStub();
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();
        await client.AskAsync<ConfigAppliedMessage>(new SetConfigRequest
        {
            Config = Json("""
                {"flowlog":true,"strategy":{"apply_to":"listed","quic":"allow","steps":[]},
                 "routing":{"desync_domains":["desync.test"]},
                 "user_rules":{"block":[],"allow":[],"hosts":{"desync.test":["127.0.0.1"],"direct.test":["127.0.0.1"]}}}
                """),
        });
        await client.AskAsync<StatusMessage>(new StartRequest());

        Assert.Equal((0, "hello"), await Socks.CurlAsync($"http://desync.test:{http.Port}/"));
        Assert.Equal((0, "hello"), await Socks.CurlAsync($"http://direct.test:{http.Port}/"));
        // Both requests succeed; the flow action tells which route each one took.
        Assert.Equal("desync", (await FlowAsync(client, f => f.Host == "desync.test")).Action);
        Assert.Equal("direct", (await FlowAsync(client, f => f.Host == "direct.test")).Action);
    }

    [Fact]
    public async Task Set_config_is_saved_while_stopped_and_reload_applies_it_while_running()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();

        var saved = await client.AskAsync<ConfigAppliedMessage>(new SetConfigRequest { Config = Json("{}") });
        // While stopped, the config is written to disk but not reloaded.
        Assert.Equal((true, false), (saved.Saved, saved.Reloaded));
        Assert.True(File.Exists(Identifiers.ConfigPath));
        // A JSON array is not a config object and is refused with invalid_config.
        var invalid = await client.AskAsync<ErrorMessage>(new SetConfigRequest { Config = Json("[]") });
        Assert.Equal("invalid_config", invalid.Error.Code);
        await client.AskAsync<StatusMessage>(new StartRequest());
        var reloaded = await client.AskAsync<ConfigAppliedMessage>(new ReloadRequest());
        // Reload re-applies the saved file to the running engine without saving anything new.
        Assert.Equal((false, true, 0), (reloaded.Saved, reloaded.Reloaded, reloaded.Rc));
    }

    [Fact]
    public async Task Probe_reports_each_domain_and_refuses_a_request_that_is_no_object()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();

        // localhost keeps the probe on this machine; its system_ips must include 127.0.0.1.
        var probe = await client.AskAsync<ProbeMessage>(new ProbeRequest
        {
            Request = Json("""{"domains":["localhost"],"timeout_ms":1000}"""),
        });
        var result = probe.Result.GetProperty("results")[0];
        Assert.Equal("localhost", result.GetProperty("domain").GetString());
        Assert.Contains("127.0.0.1", result.GetProperty("system_ips").EnumerateArray().Select(ip => ip.GetString()));
        // A request that is a JSON array, not an object, is refused with bad_request.
        var refused = await client.AskAsync<ErrorMessage>(new ProbeRequest { Request = Json("[]") });
        Assert.Equal("bad_request", refused.Error.Code);
    }

    [Fact]
    public async Task An_outbound_link_is_parsed_and_the_outbound_tested()
    {
        using var http = new HttpStub();
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();

        // The link points at the local stub's port, so the test needs no outside server.
        var parsed = (await client.AskAsync<OutboundParseMessage>(new OutboundParseRequest
        {
            Text = $"socks5://127.0.0.1:{http.Port}",
        })).Result;
        Assert.True(Ok(parsed));
        // The parsed "outbound" element is passed back unchanged as the outbound to test.
        var tested = await client.AskAsync<OutboundTestMessage>(new OutboundTestRequest { Outbound = parsed.GetProperty("outbound") });
        Assert.True(Ok(tested.Result));
    }

    [Fact]
    public async Task Domain_check_answers_with_the_rule()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();

        // Runs without starting the engine; the result names the rule that matches example.com.
        var check = await client.AskAsync<DomainCheckMessage>(new DomainCheckRequest { Entry = "example.com" });
        Assert.True(Ok(check.Result));
        Assert.False(string.IsNullOrEmpty(check.Result.GetProperty("rule").GetString()));
    }

    [Fact]
    public async Task Debug_log_clear_deletes_the_log_of_a_running_engine()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();
        // debug_log is turned on before start, so the running engine has a log to delete.
        await client.AskAsync<ConfigAppliedMessage>(new SetConfigRequest { Config = Json("""{"debug_log":true}""") });
        await client.AskAsync<StatusMessage>(new StartRequest());

        Assert.True((await client.AskAsync<DebugLogClearedMessage>(new DebugLogClearRequest())).Deleted);
        // Clearing the log leaves the engine running.
        Assert.Equal(EngineState.Running, (await client.AskAsync<StatusMessage>(new StatusRequest())).State);
    }

    [Fact]
    public async Task Start_on_boot_is_saved_and_pushed()
    {
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();

        // The reply already carries the new flag, and the same status is also pushed.
        Assert.True((await client.AskAsync<StatusMessage>(new SetStartupRequest { StartOnBoot = true })).StartOnBoot);
        await client.PushAsync<StatusMessage>(s => s.StartOnBoot == true);
        // Reads the persisted state file to show the setting outlived the request.
        Assert.True(ServiceState.Read().StartOnBoot);
    }

    [Fact]
    public async Task Enabling_scam_shield_compiles_its_list_and_blocks_its_hosts()
    {
        // The first non-blank, non-comment line of the list shipped beside the tests gives a host
        // the plugin must block.
        var listed = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "gtcore-scam.txt"))
            .Select(l => l.Trim()).First(l => l.Length > 0 && !l.StartsWith('#'));
        await using var service = await ServiceHost.StartAsync();
        await using var client = await PipeClient.ConnectAsync();
        // Starts disabled, since StartAsync wiped the rules folder.
        Assert.False((await client.AskAsync<PluginStatusMessage>(new PluginStatusRequest { Plugin = PluginIds.Scam })).Enabled);
        await client.AskAsync<StatusMessage>(new StartRequest());

        var enabled = await client.AskAsync<PluginStatusMessage>(new PluginSetRequest { Plugin = PluginIds.Scam, Enabled = true });
        // Enabling compiles the list and returns the compile result.
        Assert.True(enabled.Enabled && Ok(enabled.Compile!.Value));
        Assert.NotEqual(0, (await Socks.CurlAsync($"http://{listed}/")).Exit);
        var blocked = await client.PushAsync<EventMessage>(e => e.Event.Type == "blocked");
        // The blocked event names the plugin as well as the host.
        Assert.Equal((listed, PluginIds.Scam), (blocked.Event.Host, blocked.Event.Plugin));
        var updated = await client.AskAsync<PluginStatusMessage>(new PluginUpdateRequest { Plugin = PluginIds.Scam });
        // Updating from the same list reports it as unchanged.
        Assert.True(updated.Compile!.Value.GetProperty("unchanged").GetBoolean());
        // Enabled is not set here, so this request turns the plugin off, and its compiled .fst
        // file is removed.
        Assert.False((await client.AskAsync<PluginStatusMessage>(new PluginSetRequest { Plugin = PluginIds.Scam })).Enabled);
        Assert.False(File.Exists(Path.Combine(Identifiers.RulesDirectory, PluginIds.Scam + ".fst")));
        // Update is refused once the plugin is off.
        var off = await client.AskAsync<ErrorMessage>(new PluginUpdateRequest { Plugin = PluginIds.Scam });
        Assert.Equal("bad_request", off.Error.Code);
    }
}
