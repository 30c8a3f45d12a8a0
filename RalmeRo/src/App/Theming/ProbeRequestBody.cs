/*
 * Immutable record pairing a list of domains with a millisecond timeout.
 */
namespace App.Theming;

internal sealed record ProbeRequestBody(IReadOnlyList<string> Domains, int TimeoutMs);
