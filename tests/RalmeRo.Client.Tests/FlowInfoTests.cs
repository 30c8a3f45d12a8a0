using System.Text.RegularExpressions;
using RalmeRo.App.Services.Live;
using RalmeRo.App.ViewModels;
using RalmeRo.Contracts;

namespace RalmeRo.Client.Tests;

/// <summary>Flows as the service hands them over: absent text fields are "" (FlowRecord.cs).</summary>
public class FlowInfoTests
{
    /// <summary>
    /// Builds a flow that is clean unless error text is given. Tests change single fields with
    /// "with".
    /// </summary>
    private static FlowRecord Flow(string action, string error = "", string errorKind = "") => new()
    {
        Id = 1, TStart = 1_700_000_000, App = "", DstIp = "1.2.3.4", DstPort = 443, Host = "example.com", Sni = "",
        Action = action, Strategy = "", Plugin = "", Error = error, ErrorKind = errorKind, Outbound = "direct",
        Close = "eof", ResolvedBy = "", Fallback = "", Reason = "", BytesDown = 10,
    };

    [Fact]
    public void CleanFlowsReadByTheirAction()
    {
        // Without error text, the kind follows Action alone, and a clean direct flow is not marked
        // KnownSafe.
        Assert.Equal(FlowKind.Direct, FlowInfo.Kind(Flow("direct")));
        Assert.Equal(FlowKind.Desync, FlowInfo.Kind(Flow("desync")));
        Assert.Equal(FlowKind.Blocked, FlowInfo.Kind(Flow("block")));
        Assert.False(FlowInfo.LooksRejected(Flow("desync")));
        Assert.False(FlowInfo.KnownSafe(Flow("direct")));
        Assert.Equal(FlowOutcome.Ok, FlowOutcomes.Of("direct", "", ""));
    }

    [Fact]
    public void FailedFlowsReadAsErrorsOfTheirKind()
    {
        // Error text turns even a "direct" flow into an Error. The outcome follows ErrorKind:
        // "connect" gives Connect and "dns" gives Dns.
        var failed = Flow("direct", "connect: Connection refused", "connect");

        Assert.Equal(FlowKind.Error, FlowInfo.Kind(failed));
        Assert.True(FlowInfo.LooksRejected(failed));
        // A desync flow with no bytes down that closed with "rst" also looks rejected, even with
        // no error text.
        Assert.True(FlowInfo.LooksRejected(Flow("desync") with { BytesDown = 0, Close = "rst" }));
        Assert.Equal(FlowOutcome.Connect, FlowOutcomes.Of(failed.Action, failed.Error, failed.ErrorKind));
        Assert.Equal(FlowOutcome.Dns, FlowOutcomes.Of("direct", "resolve: Name or service not known", "dns"));
        Assert.Equal(FlowOutcome.Blocked, FlowOutcomes.Of("block", "", ""));
    }

    [Fact]
    public void ClockReadsUnixSeconds()
    {
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            FlowInfo.Clock(Flow("direct").TStart, "yyyy-MM-dd HH:mm"));
        // Zero and long.MaxValue both give "". long.MaxValue lies past the range DateTimeOffset
        // accepts for Unix seconds.
        Assert.Equal("", FlowInfo.Clock(0, "yyyy"));
        Assert.Equal("", FlowInfo.Clock(long.MaxValue, "yyyy"));
    }

    [Fact]
    public void SortChoicesFollowTheFlowSortOrder()
    {
        // RequesterViewModel needs the window to build, so its SortChoices list is read from the source.
        var source = File.ReadAllText(Path.Combine(StringResourcesTests.Root, "RalmeRo", "src", "RalmeRo", "App", "ViewModels", "RequesterViewModel.cs"));
        // Takes the text between the first "[" after SortChoices and the next "];". Every
        // Strings.RequesterSortX in it must match the FlowSort names in the same order.
        var list = Regex.Match(source, @"SortChoices[^\[]*\[(.*?)\];", RegexOptions.Singleline).Groups[1].Value;

        Assert.Equal(Enum.GetNames<FlowSort>(), Regex.Matches(list, @"Strings\.RequesterSort(\w+)").Select(m => m.Groups[1].Value));
    }
}
