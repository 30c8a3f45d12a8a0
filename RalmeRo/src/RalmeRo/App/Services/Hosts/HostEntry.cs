/*
 * Plain data carriers for named hosts with IP lists, parsed host and block lists, and an import
 * plan whose only logic is a test for whether the plan changes anything.
 */
namespace RalmeRo.App.Services.Hosts;

public sealed class HostEntry
{
    public string Name { get; init; } = "";
    public List<string> Ips { get; init; } = new();
    public bool Enabled { get; init; } = true;
}

public sealed record RuleConflict(string Entry, RuleList List, bool ThisWins);

public sealed record IpCheck(IReadOnlyList<string> Ips, IpProblem Problem, string Value);

public sealed record HostsFile(IReadOnlyList<HostEntry> Hosts, IReadOnlyList<string> Block, int Skipped);

public sealed record HostsImportPlan(
    int Added,
    int Blocked,
    int Skipped,
    int Over,
    int BlockOver,
    IReadOnlyList<HostEntry> Hosts,
    IReadOnlyList<string> NewBlock)
{
    /// <summary>
    /// Skipped is left out, so a plan that only skipped lines still counts as empty.
    /// </summary>
    public bool IsEmpty => Added == 0 && Blocked == 0 && Over == 0 && BlockOver == 0;
}
