namespace App.Theming;

/// <summary>
/// Timeout is in milliseconds.
/// </summary>
internal sealed record ProbeRequest2(IReadOnlyList<string> Domains, int TimeoutMs);
