/*
 * Holds the fixed rule values of the requester-rule analytics event and tests whether a given
 * string is exactly one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeRo.App.Services.Domains;

/// <summary>Canonical rule values of the requester-rule analytics event.</summary>
public static class RequesterRuleEvent
{
    public const string Name = "requester_rule";
    public const string Bypass = "bypass";
    public const string Allow = "allow";
    public const string Block = "block";
    public const string Default = "default";
    public const string AppBlock = "app_block";

    public static IReadOnlyList<string> Rules { get; } =
        [Bypass, Allow, Block, Default, AppBlock];

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Block" or " block" is not canonical, and a null
    /// rule returns false.
    /// </summary>
    public static bool IsCanonical(string rule) =>
        Rules.Contains(rule, StringComparer.Ordinal);
}
