using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.Services.Routing;

namespace RalmeRo.Client.Tests;

/// <summary>
/// Checks the settings store: how each setting lands in the engine config sections, how the stored
/// steps are described, and a VLESS WebSocket profile surviving validation, the engine outbound and
/// parsing back into the editor.
/// </summary>
public class SettingsTests
{
    private static AppSettings NewSettings()
    {
        // A new temp folder for each call, so settings and secrets are never shared between tests.
        var dir = Directory.CreateTempSubdirectory().FullName;
        return AppSettings.Load(Path.Combine(dir, "settings.json"), new ProxySecretStore(Path.Combine(dir, "secrets")));
    }

    [Fact]
    public void EngineConfigCarriesEachSettingInTheServicesSections()
    {
        var settings = NewSettings();
        settings.DnsProviderId = DnsProvider.Quad9.Id;
        settings.BypassAll = true;
        settings.BlockQuic = true;
        settings.StepsJson = """[{"op":"split","pos":2}]""";
        settings.DesyncList.Add("desync.test");
        settings.BlockList.Add("blocked.test");
        settings.AllowList.Add("allowed.test");
        settings.SetAppBlocked("game.exe", true);
        settings.SaveHost(null, new HostEntry { Name = "intranet.example", Ips = ["10.0.0.1"] });

        var cfg = settings.BuildEngineConfig();

        // The chosen provider's address becomes the first DNS upstream. BypassAll sets apply_to to
        // "all-tls", and BlockQuic sets quic to "block".
        Assert.Equal(DnsProvider.Quad9.Address, (string?)cfg["dns"]!["upstreams"]![0]!["address"]);
        Assert.Equal(("all-tls", "block"), ((string?)cfg["strategy"]!["apply_to"], (string?)cfg["strategy"]!["quic"]));
        // The stored steps JSON is carried into strategy.steps unchanged.
        Assert.Equal("""[{"op":"split","pos":2}]""", cfg["strategy"]!["steps"]!.ToJsonString());
        Assert.Equal("""["desync.test"]""", cfg["routing"]!["desync_domains"]!.ToJsonString());
        var rules = cfg["user_rules"]!;
        Assert.Equal(("""["blocked.test"]""", """["allowed.test"]""", """["game.exe"]"""),
            (rules["block"]!.ToJsonString(), rules["allow"]!.ToJsonString(), rules["block_apps"]!.ToJsonString()));
        // Hosts entries become an object from name to address array.
        Assert.Equal("""{"intranet.example":["10.0.0.1"]}""", rules["hosts"]!.ToJsonString());
    }

    [Fact]
    public void TechniqueIsDescribedFromItsStoredSteps()
    {
        var settings = NewSettings();
        // With no steps set, the default technique is described. Each step is shown as its op with
        // its argument in parentheses, and steps are joined by " · ".
        Assert.Equal("tlsrec (sni+1)", settings.TechniqueDescription);

        settings.StepsJson = """[{"op":"split","pos":2},{"op":"disorder"}]""";
        Assert.Equal("split (2) · disorder", settings.TechniqueDescription);
    }

    [Fact]
    public void VlessWebSocketProfileKeepsItsTransportThroughTheEngineAndTheEditor()
    {
        var draft = new ProfileDraft
        {
            Name = "ws", Kind = ProxyKind.Vless, Host = "vpn.example.com", Port = "443",
            Uuid = "123e4567-e89b-12d3-a456-426614174000", Transport = ProxyKinds.TransportWs, WsPath = "ws",
        };

        var profile = RouteConfig.Validate(draft, out var errors);
        var outbound = RouteConfig.Outbound(profile!, draft.Secrets);
        // The outbound goes through JSON text and back through FromParsed, as an engine reply
        // would, before returning to the editor.
        var (back, secrets) = RouteConfig.FromParsed(JsonDocument.Parse(outbound.ToJsonString()).RootElement)!.Value;
        var edited = ProfileDraft.From(back, secrets);

        Assert.Empty(errors);
        // The transport goes out under its wire name "websocket", and the path gains a leading
        // slash, "ws" to "/ws", which the edited draft keeps.
        Assert.Equal(("websocket", "/ws"), ((string?)outbound["transport"], (string?)outbound["ws_path"]));
        Assert.Equal((ProxyKinds.TransportWs, "/ws", draft.Uuid), (edited.Transport, edited.WsPath, edited.Uuid));
    }
}
