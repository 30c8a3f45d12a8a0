using RalmeRo.App.Services;
using RalmeRo.App.Services.Links;

namespace RalmeRo.Client.Tests;

/// <summary>
/// A link passed among other launch arguments, still wrapped in quotes, is found and parsed into
/// the Inspect target with its host.
/// </summary>
public class DeepLinkTests
{
    [Fact]
    public void LinkOnTheCommandLineOpensInspectForItsHost()
    {
        var link = DeepLink.FindInArguments(["--minimized", "\"" + DeepLink.Scheme + "://inspect/domains?host=example.com\""]);

        Assert.Equal(new DeepLink(DeepLinkTarget.Inspect, "example.com"), DeepLink.Parse(link!));
    }
}
