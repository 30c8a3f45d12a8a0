using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRo.Contracts
{
    /// <summary>One decoded frame from <c>EventsStream</c> (the daemon's WebSocket <c>/api/ws/events</c>). The
    /// frame shape is <c>{"type":"…","ts":"…","version":"…",…type-specific keys}</c>.
    /// <para><see cref="Extra"/> carries any type-specific key that this record doesn't model explicitly.</para></summary>
    public sealed record CoreEvent
    {
        /// <summary>Event type.</summary>
        public string Type { get; init; } = "";

        /// <summary>For engine state transitions.</summary>
        public string? State { get; init; }

        /// <summary>Bounded error detail.</summary>
        public string? Error { get; init; }

        /// <summary>A diverted/blocked host.</summary>
        public string? Host { get; init; }

        /// <summary>The plugin's last status.</summary>
        public string? Plugin { get; init; }

        /// <summary>The slow process's resolved name.</summary>
        public string? App { get; init; }

        /// <summary>In-app notification?</summary>
        public bool? Notify { get; init; }

        /// <summary>Why a chain connect closed (<c>peer_closed_no_bytes</c> | <c>ttfb_timeout</c> |
        /// <c>idle_timeout</c> | <c>app_close</c> | <c>mid_stream_reset</c>).</summary>
        public string? Reason { get; init; }

        /// <summary>For the pre-warm snapshot event.</summary>
        public int? Chains { get; init; }

        /// <summary>What kind of <c>/api/settings</c> change this broadcast announces
        /// (e.g. <c>"playbook_applied"</c>). <c>null</c> ⇒ absent.</summary>
        public string? Change { get; init; }

        /// <summary>Optional human-readable context when <see cref="Change"/> is set. <c>null</c> ⇒ absent.</summary>
        public string? Detail { get; init; }

        /// <summary>Type-specific keys beyond the typed promotions above. Round-tripped via
        /// <see cref="JsonExtensionDataAttribute"/>.</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
