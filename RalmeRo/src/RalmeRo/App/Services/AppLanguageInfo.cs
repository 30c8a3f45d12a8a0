using Microsoft.UI.Xaml;

namespace RalmeRo.App.Services;

/// <summary>One language the app can run in.</summary>
public sealed record AppLanguageInfo(string Tag, string Name, bool RightToLeft);
