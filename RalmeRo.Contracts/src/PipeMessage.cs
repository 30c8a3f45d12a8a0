/*
 * Defines the abstract base for messages sent over the pipe. They are serialized polymorphically,
 * with a "type" discriminator string that picks each derived record. The only field every message
 * shares is ReplyTo.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type"),
 JsonDerivedType(typeof(StatusMessage), "status"),
 JsonDerivedType(typeof(StatsMessage), "stats"),
 JsonDerivedType(typeof(FlowsMessage), "flows"),
 JsonDerivedType(typeof(EventMessage), "event"),
 JsonDerivedType(typeof(ErrorMessage), "error"),
 JsonDerivedType(typeof(ProbeMessage), "probe"),
 JsonDerivedType(typeof(ConfigAppliedMessage), "config_applied"),
 JsonDerivedType(typeof(OutboundTestMessage), "outbound_test"),
 JsonDerivedType(typeof(OutboundParseMessage), "outbound_parse"),
 JsonDerivedType(typeof(DomainCheckMessage), "domain_check"),
 JsonDerivedType(typeof(DebugLogClearedMessage), "debug_log_cleared"),
 JsonDerivedType(typeof(PluginStatusMessage), "plugin_status")]
public abstract record PipeMessage
{
    /// <summary>
    /// This is a nullable int, the same type as PipeRequest.Id. A message may leave it null, and it
    /// is null when the JSON omits it.
    /// </summary>
    public int? ReplyTo { get; init; }
}
