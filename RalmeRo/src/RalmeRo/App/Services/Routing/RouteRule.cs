using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RalmeRo.App.Services.Routing;

/// <summary>
/// Rule for a single routing group: which domains and apps go through which
/// outbound profile.
/// </summary>
public sealed class RouteRule
{
    /// <summary>
    /// Empty by default; nothing here assigns or checks an id.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public IList<string> Domains { get; init; } = new List<string>();
    public IList<string> Apps { get; init; } = new List<string>();
    /// <summary>
    /// A rule built without an outbound goes direct rather than through a proxy.
    /// </summary>
    public string Outbound { get; init; } = RouteConfig.Direct;

    /// <summary>True when neither matcher carries a value — the rule itself is empty.</summary>
    [JsonIgnore]
    public bool IsEmpty => (Domains?.Count ?? 0) == 0 && (Apps?.Count ?? 0) == 0;
}
