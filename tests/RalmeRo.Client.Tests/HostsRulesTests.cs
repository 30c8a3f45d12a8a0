using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.Services.Routing;

namespace RalmeRo.Client.Tests;

/// <summary>
/// Checks the hosts editor's rules: parsing and planning a hosts-file import, exporting, the list
/// caps, name and address checks, and conflicts between the block, allow and hosts lists. Settings
/// live in a fresh temp folder for each test.
/// </summary>
public class HostsRulesTests
{
    [Fact]
    public void ImportedHostsFileReplacesAddressesAddsHostsAndBlocksNames()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = AppSettings.Load(Path.Combine(dir, "settings.json"), new ProxySecretStore(Path.Combine(dir, "secrets")));
        // An existing entry for a.example.com, which the import is expected to overwrite.
        settings.SaveHost(null, new HostEntry { Name = "a.example.com", Ips = ["9.9.9.9"] });
        const string text = """
            # comment line
            127.0.0.1   localhost
            1.2.3.4     A.example.com b.example.com   # trailing comment
            ::1         ip6-localhost
            0.0.0.0     ads.example.net
            1.2         broken.example.com
            """;

        var plan = HostsRules.Plan(HostsRules.ParseHostsFile(text), settings.Hosts, settings.BlockList);
        settings.ApplyHostsImport(plan);

        Assert.Equal((2, 1, 3), (plan.Added, plan.Blocked, plan.Skipped));
        Assert.Equal(["a.example.com 1.2.3.4", "b.example.com 1.2.3.4"], settings.Hosts.Select(h => h.Name + " " + string.Join(",", h.Ips)));
        Assert.Equal(["ads.example.net"], settings.BlockList);
    }

    [Fact]
    public void ExportReadsBackAsTheEnabledEntries()
    {
        HostEntry[] rules =
        [
            new() { Name = "a.example.com", Ips = ["1.2.3.4", "2001:db8::1"] },
            new() { Name = "off.example.com", Ips = ["5.6.7.8"], Enabled = false },
        ];

        // Round trip: the exported text parses back with nothing skipped, so the header comment is
        // not counted. The disabled entry is left out, and both address families survive.
        var file = HostsRules.ParseHostsFile(HostsRules.Export(rules, "# exported"));

        Assert.Equal(0, file.Skipped);
        Assert.Equal(["a.example.com"], file.Hosts.Select(h => h.Name));
        Assert.Equal(["1.2.3.4", "2001:db8::1"], file.Hosts[0].Ips);
    }

    [Fact]
    public void PlanStopsAtTheHostsAndBlockListCaps()
    {
        // 99 hosts and 9,999 block names leave one free slot in each list.
        var current = Enumerable.Range(0, 99).Select(i => new HostEntry { Name = $"h{i}.example.com", Ips = ["1.1.1.1"] }).ToList();
        var block = Enumerable.Range(0, 9999).Select(i => $"b{i}.example.com");
        var file = HostsRules.ParseHostsFile("2.2.2.2 h0.example.com new.example.com\n0.0.0.0 x.example.com y.example.com");

        var plan = HostsRules.Plan(file, current, block);

        // Of each two-name line, one name is taken and one is counted as over. The taken host
        // carries the file's address.
        Assert.Equal((1, 1, 1, 1), (plan.Added, plan.Over, plan.Blocked, plan.BlockOver));
        Assert.Equal(["2.2.2.2"], plan.Hosts[0].Ips);
    }

    [Fact]
    public void NamesAndAddressesAreChecked()
    {
        HostEntry[] others = [new() { Name = "taken.example.com", Ips = ["1.1.1.1"] }];
        // Names are trimmed and lowercased before the duplicate check. Wildcards are invalid, and
        // blank input is Empty.
        Assert.Equal(("new.example.com", NameProblem.None), HostsRules.CheckName(" New.Example.com ", others));
        Assert.Equal(("taken.example.com", NameProblem.Duplicate), HostsRules.CheckName("taken.example.com", others));
        Assert.Equal(NameProblem.Invalid, HostsRules.CheckName("*.example.com", others).Problem);
        Assert.Equal(NameProblem.Empty, HostsRules.CheckName("  ", others).Problem);

        // Commas and spaces both separate addresses. Repeats are dropped and IPv6 is lowercased,
        // so "2001:DB8::1" becomes "2001:db8::1".
        var ok = HostsRules.CheckIps("1.2.3.4, 1.2.3.4 2001:DB8::1");
        Assert.Equal(IpProblem.None, ok.Problem);
        Assert.Equal(["1.2.3.4", "2001:db8::1"], ok.Ips);
        var bad = HostsRules.CheckIps("1.2.3.4 10.1");
        Assert.Equal((IpProblem.Invalid, "10.1"), (bad.Problem, bad.Value));
        Assert.Equal(IpProblem.Block, HostsRules.CheckIps("0.0.0.0").Problem);
        Assert.Equal(IpProblem.Empty, HostsRules.CheckIps(" , ").Problem);
    }

    [Fact]
    public void ConflictNamesTheCoveringRuleAndWhichListWins()
    {
        HostEntry[] hosts = [new() { Name = "cdn.example.com", Ips = ["1.1.1.1"] }];

        var underAllow = HostsRules.FindConflict(RuleList.Block, "www.example.com", ["example.com"], hosts, []);
        var overHost = HostsRules.FindConflict(RuleList.Block, "example.com", [], hosts, []);

        Assert.Equal(new RuleConflict("example.com", RuleList.Allow, false), underAllow);
        Assert.Equal(new RuleConflict("cdn.example.com", RuleList.Hosts, false), overHost);
        Assert.Equal(new RuleConflict("cdn.example.com", RuleList.Hosts, true), HostsRules.FindConflict(RuleList.Allow, "cdn.example.com", [], hosts, []));
        // A name in an unrelated domain has no conflict.
        Assert.Null(HostsRules.FindConflict(RuleList.Block, "other.example.org", ["example.com"], hosts, []));
    }
}
