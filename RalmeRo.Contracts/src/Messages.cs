/*
 * Records that all derive from PipeMessage and carry engine status, statistics, flow pages,
 * events, errors and operation results. The probe, outbound and domain-check results stay as
 * untyped JsonElement payloads.
 */
using System.Text.Json;

namespace RalmeRo.Contracts;

/// <summary>
/// Everything after CoreVersion defaults to null, so a sender can leave those fields unset instead
/// of sending false or empty values.
/// </summary>
public sealed record StatusMessage(EngineState State, EngineError Error, string CoreVersion,
    string? Mode = null, string? SocksListen = null, string? Condition = null, string? ModeFallback = null,
    bool? StartOnBoot = null, bool? Paused = null, DateTimeOffset? PausedUntil = null) : PipeMessage;
public sealed record StatsMessage(CoreStats Stats) : PipeMessage;
public sealed record FlowsMessage(FlowsPage Page) : PipeMessage;
public sealed record EventMessage(CoreEvent Event) : PipeMessage;
public sealed record ErrorMessage(EngineError Error) : PipeMessage;
public sealed record ProbeMessage(JsonElement Result) : PipeMessage;
/// <summary>
/// Rc is nullable, so it can be absent.
/// </summary>
public sealed record ConfigAppliedMessage(bool Saved, bool Reloaded, int? Rc) : PipeMessage;
public sealed record OutboundTestMessage(JsonElement Result) : PipeMessage;
public sealed record OutboundParseMessage(JsonElement Result) : PipeMessage;
public sealed record DomainCheckMessage(JsonElement Result) : PipeMessage;
