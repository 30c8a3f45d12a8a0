namespace RalmeRo.App.Services.Domains;

/// <summary>One entry check: the rule the entry becomes, or why it was refused (either may be absent).</summary>
public sealed record DomainEntryCheck(string? Rule = null, string? Reason = null)
{
    public string? Entry => Rule;
    public string? Error => Reason;
}

/// <summary>Key names of the core's replies (gt_domain_check_json).</summary>
public static class DomainCheckKeys
{
    public static class DomainEntry
    {
        public const string Ok = "ok";
        public const string Rule = "rule";
        public const string Reason = "reason";
    }
}
