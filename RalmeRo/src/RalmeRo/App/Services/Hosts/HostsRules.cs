using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace RalmeRo.App.Services.Hosts;

/// <summary>
/// The rules of the local hosts table: what a name and its addresses must be, how a hosts file
/// reads into it and out of it, and how an entry meets the allow and block lists.
/// </summary>
public static class HostsRules
{
    private const int MaxHosts = 99;
    private const int MaxBlock = 10000;
    private static readonly char[] Separators = [' ', '\t', ',', ';', '\r', '\n'];

    /// <summary>The stored form: names normalized, addresses checked and deduplicated; entries
    /// without a valid name or address, repeated names and entries past the cap are dropped.</summary>
    public static List<HostEntry> Clean(IEnumerable<HostEntry>? hosts)
    {
        var clean = new List<HostEntry>();
        foreach (var h in hosts ?? [])
        {
            // A damaged settings file may hold null entries or addresses.
            if (h?.Ips is null) continue;
            var name = Name(h.Name);
            var ips = h.Ips.Select(Ip).Where(ip => ip is { Blocks: false }).Select(ip => ip!.Value.Text).Distinct().ToList();
            if (name is null || ips.Count == 0 || clean.Any(c => c.Name == name)) continue;
            clean.Add(new HostEntry { Name = name, Ips = ips, Enabled = h.Enabled });
            if (clean.Count == MaxHosts) break;
        }
        return clean;
    }

    /// <summary>The engine's table: each enabled name with its addresses.</summary>
    public static JsonObject ToConfig(List<HostEntry> hosts)
    {
        var table = new JsonObject();
        foreach (var h in hosts.Where(h => h.Enabled))
            table[h.Name] = new JsonArray([.. h.Ips.Select(ip => (JsonNode)ip)]);
        return table;
    }

    /// <summary>The name as it would be stored and what is wrong with it. A pattern is refused:
    /// an override answers for one exact name.</summary>
    public static (string? Normalized, NameProblem Problem) CheckName(string text, IEnumerable<HostEntry> others)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, NameProblem.Empty);
        var normalized = AppSettings.NormalizeDomain(text);
        if (normalized is null || text.Contains('*')) return (normalized, NameProblem.Invalid);
        return (normalized, others.Any(h => h.Name == normalized) ? NameProblem.Duplicate : NameProblem.None);
    }

    /// <summary>The addresses of the text (split on spaces, commas and semicolons), or the first one
    /// that is not an address, or one that only blocks (0.0.0.0, ::, loopback).</summary>
    public static IpCheck CheckIps(string text)
    {
        var ips = new List<string>();
        foreach (var part in (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (Ip(part) is not { } ip) return new IpCheck([], IpProblem.Invalid, part);
            if (ip.Blocks) return new IpCheck([], IpProblem.Block, part);
            if (!ips.Contains(ip.Text)) ips.Add(ip.Text);
        }
        return new IpCheck(ips, ips.Count == 0 ? IpProblem.Empty : IpProblem.None, "");
    }

    /// <summary>
    /// The first rule of another list that covers the same name (the name itself or a parent
    /// domain of one of the two), or null. Lists decide in their RuleList order: Allow, Hosts,
    /// Block.
    /// </summary>
    public static RuleConflict? FindConflict(RuleList list, string entry, IEnumerable<string> allow,
        IEnumerable<HostEntry> hosts, IEnumerable<string> block)
    {
        (RuleList List, IEnumerable<string> Names)[] lists =
        [
            (RuleList.Allow, allow),
            (RuleList.Hosts, hosts.Where(h => h.Enabled).Select(h => h.Name)),
            (RuleList.Block, block),
        ];
        foreach (var (other, names) in lists)
        {
            if (other == list) continue;
            if (names.FirstOrDefault(n => Covers(n, entry) || Covers(entry, n)) is { } found)
                return new RuleConflict(found, other, list < other);
        }
        return null;
    }

    /// <summary>
    /// Reads a hosts file: "address name…" lines, "#" comments. Names on a blocking address go to
    /// the block list; a line with no usable address or name counts as skipped.
    /// </summary>
    public static HostsFile ParseHostsFile(string text)
    {
        var hosts = new List<HostEntry>();
        var block = new List<string>();
        var skipped = 0;
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            var names = parts.Skip(1).Select(Name).OfType<string>().ToList();
            if (Ip(parts[0]) is not { } ip || names.Count == 0)
            {
                skipped++;
                continue;
            }
            foreach (var name in names)
            {
                if (ip.Blocks)
                {
                    if (!block.Contains(name)) block.Add(name);
                }
                else if (hosts.Find(h => h.Name == name) is { } known)
                {
                    if (!known.Ips.Contains(ip.Text)) known.Ips.Add(ip.Text);
                }
                else
                {
                    hosts.Add(new HostEntry { Name = name, Ips = [ip.Text] });
                }
            }
        }
        return new HostsFile(hosts, block, skipped);
    }

    /// <summary>
    /// What an import would do: the file's entries replace the addresses of names already held and
    /// are added up to the cap; its blocked names not yet blocked join the block list up to its cap.
    /// </summary>
    public static HostsImportPlan Plan(HostsFile file, IReadOnlyList<HostEntry> current, IEnumerable<string> block)
    {
        var hosts = current.ToList();
        int added = 0, over = 0;
        foreach (var entry in file.Hosts)
        {
            var index = hosts.FindIndex(h => h.Name == entry.Name);
            if (index >= 0 && hosts[index].Ips.SequenceEqual(entry.Ips)) continue;
            if (index < 0 && hosts.Count >= MaxHosts)
            {
                over++;
                continue;
            }
            var next = new HostEntry { Name = entry.Name, Ips = [.. entry.Ips], Enabled = index < 0 || hosts[index].Enabled };
            if (index >= 0) hosts[index] = next;
            else hosts.Add(next);
            added++;
        }
        var blocked = block.ToHashSet(StringComparer.Ordinal);
        var fresh = file.Block.Where(name => !blocked.Contains(name)).ToList();
        var room = Math.Max(0, MaxBlock - blocked.Count);
        var newBlock = fresh.Take(room).ToList();
        return new HostsImportPlan(added, newBlock.Count, file.Skipped, over, fresh.Count - newBlock.Count, hosts, newBlock);
    }

    /// <summary>A hosts file's text: UTF-8 or UTF-16 by its byte order mark, UTF-8 without one.</summary>
    public static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>The table as a hosts file: the header, then one "address name" line per address;
    /// a switched-off entry is written commented out.</summary>
    public static string Export(IEnumerable<HostEntry> hosts, string header)
    {
        var text = new StringBuilder();
        if (header.Length > 0) text.Append(header).Append("\r\n");
        foreach (var h in hosts)
            foreach (var ip in h.Ips)
                text.Append(h.Enabled ? "" : "# ").Append(ip).Append('\t').Append(h.Name).Append("\r\n");
        return text.ToString();
    }

    private static string? Name(string? text) =>
        text is null || text.Contains('*') ? null : AppSettings.NormalizeDomain(text);

    /// <summary>An address in its usual form, and whether it only blocks (unspecified or loopback).
    /// IPv4 needs all four parts: "1" or "1.2" are not taken as addresses.</summary>
    private static (string Text, bool Blocks)? Ip(string? text)
    {
        text = text?.Trim() ?? "";
        if (!text.Contains(':') && text.Count(c => c == '.') != 3 || !IPAddress.TryParse(text, out var ip))
            return null;
        return (ip.ToString(), ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || IPAddress.IsLoopback(ip));
    }

    /// <summary>True when <paramref name="rule"/> is the name or one of its parent domains.</summary>
    private static bool Covers(string rule, string name) =>
        name == rule || name.EndsWith("." + rule, StringComparison.Ordinal);
}
