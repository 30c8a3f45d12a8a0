using System.Text;
using RalmeRo.App.Services.Plugins;
using RalmeRo.Contracts;

namespace RalmeRo.Client.Tests;

/// <summary>The Plugins card read from a status frame shaped as the service sends it (its results say "ok").</summary>
public class PluginStateTests
{
    /// <summary>
    /// Writes the JSON as one pipe frame and reads it back. Position is reset to 0 first, or the
    /// read would start at the end of the stream.
    /// </summary>
    static async Task<PluginStatusMessage> Received(string json)
    {
        var stream = new MemoryStream();
        await PipeFraming.WriteFrameAsync(stream, Encoding.UTF8.GetBytes(json));
        stream.Position = 0;
        return Assert.IsType<PluginStatusMessage>(await PipeFraming.ReadMessageAsync(stream));
    }

    [Fact]
    public async Task CompiledListShowsItsEntriesAndAFailedCompileNone()
    {
        var compiled = await Received("""
            {"type":"plugin_status","plugin":"gt.scam","enabled":true,
             "info":{"ok":true,"id":"gt.scam","entries":3,"updated_at":1700000000},
             "compile":{"ok":true,"id":"gt.scam","entries":3,"unchanged":false,"updated_at":1700000000}}
            """);
        var state = PluginState.From(compiled);

        // A successful compile gives the entry count and the Unix time as a DateTimeOffset. A
        // failed compile with no info block leaves Entries null.
        Assert.True(PluginState.CompileSucceeded(compiled.Compile));
        Assert.Equal((3L, DateTimeOffset.FromUnixTimeSeconds(1_700_000_000)), (state.Entries, state.UpdatedAt));

        var failed = await Received("""
            {"type":"plugin_status","plugin":"gt.scam","enabled":false,
             "compile":{"ok":false,"id":"gt.scam","error":"source unreadable"}}
            """);

        Assert.False(PluginState.CompileSucceeded(failed.Compile));
        Assert.Null(PluginState.From(failed).Entries);
    }
}
