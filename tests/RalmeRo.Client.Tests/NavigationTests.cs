using System.Xml.Linq;
using RalmeRo.App;

namespace RalmeRo.Client.Tests;

public class NavigationTests
{
    /// <summary>Every tab of the main window opens the page named after its tag; the Requester tab's
    /// tag is <c>InternalNames.RequesterTag</c>.</summary>
    [Fact]
    public void EveryTabTagOpensThePageItNames()
    {
        var window = XDocument.Load(Path.Combine(StringResourcesTests.Root, "RalmeRo", "src", "RalmeRo", "App", "MainWindow.xaml"));
        var tags = window.Descendants().Select(e => (string?)e.Attribute("Tag")).OfType<string>().ToList();

        Assert.Contains("requester", tags);
        Assert.All(tags, tag => Assert.Equal(tag + "Page", MainWindow.PageFor(tag).Name, ignoreCase: true));
    }
}
