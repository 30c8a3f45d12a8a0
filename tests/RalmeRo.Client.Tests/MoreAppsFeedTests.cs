using RalmeRo.App.Services.MoreApps;

namespace RalmeRo.Client.Tests;

/// <summary>
/// Reads the app feed into cards. A repeated id keeps its first entry, an app without a Windows
/// icon is dropped, names are trimmed, and "featured" maps to ComingSoon.
/// </summary>
public class MoreAppsFeedTests
{
    [Fact]
    public void FeedEntriesFillTheirCards()
    {
        const string json = """
            {"version": 1, "apps": [
              {"id": "notes", "name": " Notes ", "icon": {"windows": "https://cdn.example/notes.png"},
               "featured": true, "home": "https://notes.example/", "i18n": {"en": "Take notes", "de": " ", "_c": "x"}},
              {"id": "notes", "name": "Again", "icon": {"windows": "https://cdn.example/2.png"}},
              {"id": "mac_only", "name": "Mac", "icon": {"macos": "https://cdn.example/m.png"}}
            ]}
            """;

        var app = Assert.Single(MoreAppsFeed.Parse(json)!);

        Assert.Equal(("notes", "Notes", "https://cdn.example/notes.png", true, "https://notes.example/"),
            (app.Id, app.Name, app.Icon, app.ComingSoon, app.Link));
        // The German text is blank, so the English text is used in its place.
        Assert.Equal("Take notes", app.BodyFor("de"));
    }
}
