using System.Collections.Generic;
using System.Text.Json;

namespace RalmeRo.Contracts;

/// <summary>
/// Probe-discovered verdict for one domain. Wire shape — never rename a
/// property.
/// </summary>
public sealed record ProbeResult
{
    public string Domain { get; init; } = "";
    public bool DnsPoisoned { get; init; }
    public bool IpBlocked { get; init; }
    public bool TlsPlainOk { get; init; }
    /// <summary>
    /// Nullable, so readers must handle a result that carries no working strategy.
    /// </summary>
    public ProbeStrategy? WorkingStrategy { get; init; }
    public string Verdict { get; init; } = "";
    public IReadOnlyList<string> SystemIps { get; init; } = [];
    public IReadOnlyList<string> DohIps { get; init; } = [];
}

/// <summary>
/// A strategy is a list of flat step objects. Kept as raw JSON elements so the
/// step schema can evolve without a contracts-level type per field.
/// </summary>
public sealed record ProbeStrategy
{
    /// <summary>
    /// Each element is kept as raw JSON and is not checked against any step schema here, so
    /// consumers must validate the fields they read.
    /// </summary>
    public IReadOnlyList<JsonElement> Steps { get; init; } = [];
}

/// <summary>A full probe-batch report.</summary>
public sealed record ProbeReport
{
    /// <summary>
    /// Defaults to empty, so a report with no results still serializes as an empty array.
    /// </summary>
    public IReadOnlyList<ProbeResult> Results { get; init; } = [];
}
