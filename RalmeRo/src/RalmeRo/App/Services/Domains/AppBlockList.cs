using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalmeRo.App.Services.Domains;

/// <summary>
/// App block entries: IDs of apps whose traffic the core blocks. Stateless
/// shared bounds/cleanup; the manager owns the list and sync.
/// </summary>
public static class AppBlockList
{
    public const int MaxEntries = 512;
    public const int MaxBytes = 255;

    /// <summary>Trim whitespace, then surrounding quotes; empty, too-long or
    /// control-character IDs are dropped (null).</summary>
    public static string CleanId(string raw)
    {
        // Quotes are trimmed after whitespace, so spaces inside them stay: "\" app \"" gives " app
        // ".
        var trimmed = (raw ?? "").Trim().Trim('"');
        // The cap is in UTF-8 bytes, not chars: 128 two-byte chars make 256 bytes and are dropped.
        return trimmed.Length == 0
            || Encoding.UTF8.GetByteCount(trimmed) > MaxBytes
            || trimmed.Any(char.IsControl)
                ? null
                : trimmed;
    }

    /// <summary>Cleaned, deduplicated, capped list in input order.</summary>
    public static List<string> Clean(IEnumerable<string> ids)
    {
        var list = new List<string>();
        foreach (var raw in ids ?? [])
        {
            // The cap counts kept IDs, so dropped or duplicate inputs do not use it up.
            if (list.Count >= MaxEntries)
                break;
            var id = CleanId(raw);
            // Duplicates are found ignoring case; the first spelling seen is kept.
            if (id is not null && !Contains(list, id))
                list.Add(id);
        }
        return list;
    }

    public static bool Contains(IEnumerable<string> ids, string id) =>
        ids.Contains(id, StringComparer.OrdinalIgnoreCase);
}
