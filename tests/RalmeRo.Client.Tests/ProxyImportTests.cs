using System.Text.Json;
using App.Theming;
using RalmeRo.App.Services.Routing;
using RalmeRo.Contracts;

namespace RalmeRo.Client.Tests;

/// <summary>The import menu's reading of the service's outbound-parse reply (shaped as the core answers;
/// the outbound type is the kind's own wire name).</summary>
public class ProxyImportTests
{
    /// <summary>
    /// Clone detaches the root element from its JsonDocument so the message keeps a usable copy.
    /// </summary>
    static PipeMessage Parsed(string result) => new OutboundParseMessage(JsonDocument.Parse(result).RootElement.Clone());

    static string KeyFor(PipeMessage reply)
    {
        // A failed read returns null and gives its string key through the out parameter.
        Assert.Null(ProxyImportMenus.ReadParseReply(reply, out var key));
        return key;
    }

    [Fact]
    public void ParsedLinkBecomesANewProfileWithItsSecrets()
    {
        // The type is written as the kind's wire name from Raw(). The password comes back in the
        // secrets, separate from the profile.
        var (profile, secrets) = ProxyImportMenus.ReadParseReply(Parsed($$$"""
            {"ok":true,"outbound":{"type":"{{{ProxyKind.Socks5.Raw()}}}","name":"Office","server":"proxy.test","server_port":1081,"username":"u","password":"p"}}
            """), out _)!.Value;

        Assert.Equal(("Office", "proxy.test", 1081, "u", "p"), (profile.Name, profile.Host, profile.Port, profile.Username, secrets.Password));
    }

    [Fact]
    public void UnreadableRepliesGiveTheKeyOfWhatWentWrong()
    {
        // ok false gives the invalid-JSON key whatever the error text says. An unknown outbound
        // type, or an engine error in place of a parse reply, gives the invalid-link key.
        Assert.Equal("greentunnel.Invalidjson", KeyFor(Parsed("""{"ok":false,"error":"invalid JSON at offset 3"}""")));
        Assert.Equal("greentunnel.Invalidlink", KeyFor(Parsed("""{"ok":true,"outbound":{"type":"tor","server":"x"}}""")));
        Assert.Equal("greentunnel.Invalidlink", KeyFor(new ErrorMessage(new EngineError("core_unavailable", "gtcore is not loaded"))));
    }
}
