using System.Collections.Generic;
using System.Linq;

namespace RalmeRo.App.Services.Domains;

/// <summary>
/// Apply-selection rules of the split-routing sections: exact per-domain rule
/// application over the three rule lists. Stateless; the lists themselves and
/// persistence stay with the caller.
/// </summary>
public static class DomainRules
{
    /// <summary>Rule of the domain's own list: allow &gt; block &gt;
    /// bypass &gt; default.</summary>
    public static DomainRule Current(
        string domain,
        ICollection<string> desync,
        ICollection<string> allow,
        ICollection<string> block)
    {
        System.ArgumentNullException.ThrowIfNull(desync);
        System.ArgumentNullException.ThrowIfNull(allow);
        System.ArgumentNullException.ThrowIfNull(block);
        // When a domain sits in more than one list, allow wins over block and block over bypass.
        return allow.Contains(domain)
            ? DomainRule.Allow
            : block.Contains(domain)
                ? DomainRule.Block
                : desync.Contains(domain)
                    ? DomainRule.Bypass
                    : DomainRule.Default;
    }

    /// <summary>Applies a rule exactly (bypass/allow/block/default removes).
    /// Returns false when Block is refused because <paramref name="blockFull"/>
    /// is set and the domain is not blocked already.</summary>
    public static bool Apply(
        DomainRule rule,
        string domain,
        ICollection<string> desync,
        ICollection<string> allow,
        ICollection<string> block,
        bool blockFull)
    {
        System.ArgumentNullException.ThrowIfNull(desync);
        System.ArgumentNullException.ThrowIfNull(allow);
        System.ArgumentNullException.ThrowIfNull(block);
        // Only a new block is refused. Re-applying Block to a blocked domain passes and still
        // clears it from the other lists.
        if (rule == DomainRule.Block && blockFull && !block.Contains(domain))
            return false;
        var lists = new (ICollection<string> List, DomainRule Rule)[]
        {
            (desync, DomainRule.Bypass),
            (allow, DomainRule.Allow),
            (block, DomainRule.Block),
        };
        // Afterwards the domain is in at most the target list; Default matches no list, so it is
        // removed from all three.
        foreach (var (list, listRule) in lists)
        {
            if (listRule == rule)
            {
                // The guard keeps list-backed collections free of duplicates.
                if (!list.Contains(domain))
                    list.Add(domain);
            }
            else
            {
                // Removing an absent domain is a no-op.
                list.Remove(domain);
            }
        }
        return true;
    }

    /// <summary>Closed wording of the per-domain rule analytics property.</summary>
    public static string AnalyticsValue(DomainRule rule) => rule switch
    {
        DomainRule.Bypass => "bypass",
        DomainRule.Allow => "allow",
        DomainRule.Block => "block",
        _ => "default",
    };
}
