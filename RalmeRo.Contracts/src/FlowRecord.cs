using System;
using System.Collections.Generic;

namespace RalmeRo.Contracts
{
    /// <summary>One flow-log row as returned by <c>GET /api/flows</c>.
    /// Mirrors the SQL columns of the GUI's flow log (gui/flow_log.py#FlowLog._SCHEMA — the SQLite
    /// format is UNCHANGED; only the producer moved): one row per completed SOCKS CONNECT, recorded
    /// AT CONNECTION CLOSE (a connection still open when the proxy stops — e.g. an SSE stream — may
    /// not be recorded). Immutable; <see cref="Id"/> is the gap-free, monotonic, AUTOINCREMENT id
    /// (a page of <c>id &gt; since_id</c> resumes exactly after a backwards clock step).</summary>
    public sealed record FlowRecord
    {
        /// <summary>The <see cref="Action"/> of a flow the engine desynced (the DPI bypass).</summary>
        public const string ActionBypass = "desync";

        /// <summary>Gap-free, monotonic, AUTOINCREMENT id.</summary>
        public ulong Id { get; init; }

        /// <summary>Unix SECONDS at open (wall clock — the GUI's flows table filters by it).</summary>
        public long TStart { get; init; }

        /// <summary>Unix SECONDS at close; <c>null</c> while the connection is still open.</summary>
        public long? TEnd { get; init; }

        /// <summary>Resolved process name, or <c>""</c> when unknown.</summary>
        public string App { get; init; }

        /// <summary>Transport protocol of the flow.</summary>
        public string Proto { get; init; } = "";

        /// <summary>Destination ip.</summary>
        public string DstIp { get; init; }

        /// <summary>Destination port.</summary>
        public int DstPort { get; init; }

        /// <summary>CONNECT hostname, or <c>""</c> for an IP-literal CONNECT.</summary>
        public string Host { get; init; }

        /// <summary>Best-effort TLS SNI extracted from the first client bytes, or <c>""</c> when unavailable at close.</summary>
        public string Sni { get; init; }

        /// <summary>One of <c>direct</c> / <c>block</c> / <c>desync</c>.</summary>
        public string Action { get; init; } = "";

        /// <summary>Chain name when engaged; <c>""</c> otherwise.</summary>
        public string Strategy { get; init; }

        /// <summary>Plugin that produced it (<c>""</c> if none).</summary>
        public string Plugin { get; init; }

        /// <summary>Client → remote.</summary>
        public long BytesUp { get; init; }

        /// <summary>Remote → client.</summary>
        public long BytesDown { get; init; }

        /// <summary>Human-readable cause, or <c>""</c>.</summary>
        public string Error { get; init; }

        /// <summary>Stable bucket name for the failure taxonomy, or <c>""</c>.</summary>
        public string ErrorKind { get; init; }

        /// <summary>Uplink route the flow used: <c>"plugin"</c> / <c>"socks"</c> /
        /// <c>"direct"</c> / <c>""</c> when not upstream-connected.</summary>
        public string Outbound { get; init; }

        /// <summary>Time (ms) from TCP open to the first byte received FROM the remote,
        /// or <c>null</c> when none arrived.</summary>
        public long? TtfbMs { get; init; }

        /// <summary>Normalized teardown reason: <c>"eof"</c> / <c>"error"</c> / <c>"idle_timeout"</c> / <c>"pump_died"</c> / <c>"shutdown"</c>.</summary>
        public string Close { get; init; }

        /// <summary>IP→hostname source: <c>"sni"</c> / <c>"tls_cert"</c> / <c>"dns_cache"</c> / <c>"connect_hostname"</c> / <c>"none"</c>.</summary>
        public string ResolvedBy { get; init; }

        /// <summary>How many split segments were written on fragment/multidisorder paths; <c>null</c> otherwise.</summary>
        public int? Segments { get; init; }

        /// <summary>Which pipeline rung served a connect that had to be rerouted onto another chain; <c>""</c> when none applied.</summary>
        public string Fallback { get; init; }

        /// <summary>Bounded same-connection retries before succeeding/failing.</summary>
        public int? Retries { get; init; }

        /// <summary>Proxy-bypass REASON when this flow's hostname was engaged but the upstream uplink
        /// didn't have a chain — e.g. <c>"no_gtv_chain"</c>.</summary>
        public string Reason { get; init; }
    }

    /// <summary>One page of <c>GET /api/flows</c>: <c>Flows</c> = rows strictly
    /// newer than the querying cursor, <c>LastId</c> = the highest row id in the database, or <c>0</c>
    /// on an empty database.</summary>
    public sealed record FlowsPage
    {
        /// <summary>
        /// Defaults to an empty array so that a page with no rows, or a payload that omits the key,
        /// yields a list callers can enumerate without a null check. Because the list is read-only
        /// and the record is immutable, a page cannot be changed after it is built.
        /// </summary>
        public IReadOnlyList<FlowRecord> Flows { get; init; } = Array.Empty<FlowRecord>();

        /// <summary>
        /// This is the highest id in the whole database rather than the highest id on this page. It
        /// can therefore be greater than the last row in Flows, and it is 0 only when the database
        /// is empty. Passing it back as the next since_id skips straight to the newest rows. To
        /// resume without missing any rows, use the maximum Id within Flows instead, when Flows is
        /// not empty.
        /// </summary>
        public ulong LastId { get; init; }
    }
}
