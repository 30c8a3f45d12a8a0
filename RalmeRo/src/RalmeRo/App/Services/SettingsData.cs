using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.App.Services;

/// <summary>
/// Persisted user settings.
/// </summary>
public sealed class SettingsData
{
    /// <summary>Id of the selected <see cref="DnsProvider"/>.</summary>
    public string? DnsProviderId { get; set; }

    /// <summary>Id of the selected route.</summary>
    public string? ActiveRouteId { get; set; }

    /// <summary>On by default.</summary>
    public bool BypassAll { get; set; } = true;

    /// <summary>Blocks QUIC; on by default.</summary>
    public bool BlockQuic { get; set; } = true;

    /// <summary>Serialized steps, as JSON.</summary>
    public string StepsJson { get; set; } = "";

    /// <summary>Enables the debug log.</summary>
    public bool DebugLog { get; set; }

    /// <summary>Enables the requester log.</summary>
    public bool RequesterLog { get; set; }

    /// <summary>Desync list entries.</summary>
    public List<string> DesyncList { get; set; } = [];

    /// <summary>Block list entries.</summary>
    public List<string> BlockList { get; set; } = [];

    /// <summary>Allow list entries.</summary>
    public List<string> AllowList { get; set; } = [];

    /// <summary>Blocked applications.</summary>
    public List<string> BlockApps { get; set; } = [];

    /// <summary>Hosts entries.</summary>
    public List<RalmeRo.App.Services.Hosts.HostEntry> Hosts { get; set; } = [];

    /// <summary>Proxy profiles.</summary>
    public List<RalmeRo.App.Services.Routing.ProxyProfile> Proxies { get; set; } = [];

    /// <summary>Routing rules.</summary>
    public List<RalmeRo.App.Services.Routing.RouteRule> RouteRules { get; set; } = [];

    /// <summary>Alert when a proxy is unreachable.</summary>
    [JsonPropertyName("alerts_unreachable_v2")]
    public bool AlertsUnreachable { get; set; }

    /// <summary>Pause duration in minutes; 15 by default.</summary>
    public int PauseMinutes { get; set; } = AppSettings.DefaultPauseMinutes;
}
