using System.Text.Json;

namespace RalmeRo.App.Services.MoreApps;

/// <summary>One row of the "More apps from this project" page.</summary>
/// <param name="Id">Stable identifier.</param>
/// <param name="Name">The app's display name; shown as-is, not localized.</param>
/// <param name="Icon">Asset filename of the app's icon.</param>
/// <param name="ComingSoon">Draws the flag above the card.</param>
/// <param name="Body">Description, keyed by language code; see <see cref="BodyFor"/>.</param>
/// <param name="Link">Destination of the card.</param>
public sealed record FeedApp(
    string Id,
    string Name,
    string Icon,
    bool ComingSoon,
    IReadOnlyDictionary<string, string> Body,
    string Link)
{
    /// <summary>The description in <paramref name="language"/>, falling back to English.</summary>
    public string BodyFor(string language) =>
        Body.TryGetValue(language, out var text) ? text
        : Body.TryGetValue("en", out var fallback) ? fallback
        : "";
}
