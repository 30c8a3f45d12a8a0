using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalmeRo.Client.Tests;

/// <summary>Reads the client's sources as text: every literal key of Strings.Get/Format/Localize has English
/// text in Strings/en-US/Resources.resw, with exactly the placeholders its Format callers fill.</summary>
public class StringResourcesTests
{
    /// <summary>
    /// Checks that every literal string key the client's sources look up has English text in
    /// Resources.resw, and that each Format key's text has exactly the placeholders its callers
    /// fill. Lookups scans .xaml files for Localize markup and .cs files for Get/Format/Localize
    /// calls. Args splits each call's arguments to count what Format is given. Root walks up from
    /// the test binaries to the folder holding RalmeRo.sln and throws once no parent is left.
    /// </summary>
    internal static readonly string Root = FindRoot(new DirectoryInfo(AppContext.BaseDirectory));

    /// <summary>
    /// Maps each data entry's name to its English value. A repeated name would make ToDictionary
    /// throw.
    /// </summary>
    static readonly Dictionary<string, string> Resw =
        XDocument.Load(Path.Combine(Root, "RalmeRo", "Strings", "en-US", "Resources.resw")).Root!
            .Elements("data").ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);

    static string FindRoot(DirectoryInfo? dir) =>
        dir is null ? throw new DirectoryNotFoundException("RalmeRo.sln")
        : File.Exists(Path.Combine(dir.FullName, "RalmeRo.sln")) ? dir.FullName : FindRoot(dir.Parent);

    /// <summary>Each literal key with its Format argument count (null for Get and Localize).</summary>
    static IEnumerable<(string Key, int? Args, string Where)> Lookups()
    {
        foreach (var path in Directory.EnumerateFiles(Path.Combine(Root, "RalmeRo", "src"), "*", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(path);
            var where = Path.GetRelativePath(Root, path);
            if (path.EndsWith(".xaml", StringComparison.Ordinal))
                foreach (Match m in Regex.Matches(text, @"Strings\.Localize\('([^']*)'\)"))
                    yield return (m.Groups[1].Value, null, where);
            if (!path.EndsWith(".cs", StringComparison.Ordinal)) continue;
            // A file with the "using static" line may call Get( with no prefix. The lookbehind
            // still rejects calls preceded by a letter, digit, underscore or dot.
            var call = text.Contains("using static RalmeRo.App.Services.Strings;", StringComparison.Ordinal)
                ? @"(?:Strings\.|(?<![\w.]))(Get|Format|Localize)\(" : @"Strings\.(Get|Format|Localize)\(";
            foreach (Match m in Regex.Matches(text, call))
            {
                // m.Index + m.Length - 1 is the call's "(".
                var args = Args(text, m.Index + m.Length - 1);
                // Keys built with + or $"…" come from a fixed set or the wire: only whole literals are checked.
                foreach (Match k in Regex.Matches(args[0], @"(?<![$@+]\s*)""((?:[^""\\]|\\.)*)""(?!\s*\+)"))
                    yield return (Regex.Unescape(k.Groups[1].Value), m.Groups[1].Value == "Format" ? args.Count - 1 : null, where);
            }
        }
    }

    /// <summary>The top-level arguments of the call whose '(' is at <paramref name="i"/>.</summary>
    static List<string> Args(string s, int i)
    {
        var (args, cur, depth, quote) = (new List<string>(), new StringBuilder(), 0, '\0');
        for (; i < s.Length; i++)
        {
            var c = s[i];
            // Inside a quote, characters are copied as they are, and a backslash copies the next
            // one as well, so an escaped quote or bracket is not taken as structure.
            if (quote != '\0') { cur.Append(c); if (c == '\\') cur.Append(s[++i]); else if (c == quote) quote = '\0'; continue; }
            // The call's own "(" is skipped, and its matching ")" ends the scan. Only commas at
            // depth 1 split arguments. Example: Format("Key", a, f(b, c)) gives "\"Key\"", " a"
            // and " f(b, c)", which is two Format arguments.
            if (c is '(' or '[' or '{') { if (depth++ == 0) continue; }
            else if (c is ')' or ']' or '}') { if (--depth == 0) break; }
            else if (c == ',' && depth == 1) { args.Add(cur.ToString()); cur.Clear(); continue; }
            else if (c is '"' or '\'') quote = c;
            cur.Append(c);
        }
        // Adds the last argument, which has no comma after it.
        args.Add(cur.ToString());
        return args;
    }

    [Fact]
    public void EveryLiteralKeyHasEnglishText()
    {
        var lookups = Lookups().ToList();
        // This makes the test fail if the scan found no Format calls at all, rather than passing
        // on nothing.
        Assert.Contains(lookups, l => l.Args is not null);
        Assert.Empty(lookups.Where(l => !Resw.ContainsKey(l.Key)).Select(l => $"{l.Key} ({l.Where})").Distinct());
    }

    [Fact]
    public void FormatKeysHaveTheirCallersPlaceholders()
    {
        // Placeholder indexes are read from the text, ignoring any format spec, so "{1:N0}" gives
        // 1. The set must equal 0 to n-1 exactly: "{0} of {1}" fits two arguments, while "{1}"
        // alone or an extra "{2}" fails.
        static HashSet<int> Placeholders(string text) =>
            Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
        Assert.Empty(Lookups().Where(l => l.Args is { } n && Resw.TryGetValue(l.Key, out var text)
                && !Placeholders(text).SetEquals(Enumerable.Range(0, n)))
            .Select(l => $"{l.Key} takes {l.Args} ({l.Where})").Distinct());
    }
}
