namespace RalmeRo.App.ViewModels;

/// <summary>
/// One entry in the diagnostics app filter: a name and its display label.
/// </summary>
public sealed record AppChoice(string Name, string Label);
