using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalmeRo.Service.Native;

/// <summary>
/// Resolves the app identity that owns a flow's local endpoint.
/// </summary>
internal static partial class AppResolver
{
    /// <summary>Identity reported for the kernel System process.</summary>
    internal const string SystemId = "System";
    /// <summary>Map size cap; the map is cleared when it is full.</summary>
    private const int PidCacheMax = 2048;

    /// <summary>
    /// These are Win32 values: AF_INET, AF_INET6, TCP_TABLE_OWNER_PID_ALL, UDP_TABLE_OWNER_PID,
    /// MIB_TCP_STATE_LISTEN, ERROR_INSUFFICIENT_BUFFER and PROCESS_QUERY_LIMITED_INFORMATION.
    /// </summary>
    private const uint AfInet = 2;
    private const uint AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int UdpTableOwnerPid = 1;
    private const uint TcpStateListen = 2;
    private const uint ErrorInsufficientBuffer = 122;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [LibraryImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
    private static unsafe partial uint GetExtendedTcpTable(byte* table, uint* size, int order, uint af, int tableClass, uint reserved);

    [LibraryImport("iphlpapi.dll", EntryPoint = "GetExtendedUdpTable")]
    private static unsafe partial uint GetExtendedUdpTable(byte* table, uint* size, int order, uint af, int tableClass, uint reserved);

    [LibraryImport("kernel32.dll", EntryPoint = "OpenProcess")]
    private static partial nint OpenProcess(uint access, int inherit, uint pid);

    [LibraryImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static partial int CloseHandle(nint handle);

    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW")]
    private static unsafe partial int QueryFullProcessImageNameW(nint process, uint flags, char* name, uint* size);

    [LibraryImport("kernel32.dll", EntryPoint = "GetPackageFamilyName")]
    private static unsafe partial int GetPackageFamilyName(nint process, uint* length, char* name);

    private static readonly AppResolver.OwnerTable Tcp = new(tcp: true);
    private static readonly AppResolver.OwnerTable Udp = new(tcp: false);
    private static readonly Lock PidLock = new();
    /// <summary>
    /// Entries are stamped with Stopwatch ticks, which PidTtl is measured in.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<uint, (string Id, long At)> PidCache = new();

    /// <summary>How long an owner table is trusted before re-reading: bounds
    /// PID-reuse drift; a miss re-reads at most once regardless.</summary>
    private static readonly long TableMaxAge = Stopwatch.Frequency;
    /// <summary>TTL for the PID → identity cache.</summary>
    private static readonly long PidTtl = Stopwatch.Frequency * 5;

    /// <summary>
    /// Gets the owning app of a flow by its source endpoint. null = couldn't
    /// attribute (unsupported protocol or IP version, no owning socket, or the
    /// process couldn't be opened).
    /// </summary>
    public static string? Resolve(in GtCoreNative.GtFlowKey key)
    {
        var table = key.Proto switch
        {
            GtCoreNative.GtIpProto.Tcp => Tcp,
            GtCoreNative.GtIpProto.Udp => Udp,
            _ => null
        };
        if (table is null || key.IpVersion is not (4 or 6)) return null;
        unsafe
        {
            fixed (byte* addr = key.SrcIp)
            {
                // IPv4 sources become IPv4-mapped, so both families share one key space in the
                // owner table.
                uint pid = table.Lookup(Endpoint.Address(addr, key.IpVersion == 4), key.SrcPort);
                // A PID of 0 means no owner was found; Parse never stores PID 0.
                return pid is 0 ? null : IdOf(pid);
            }
        }
    }

    /// <summary>
    /// PIDs get reused: drops the owner snapshots and the PID → identity cache
    /// so a recycled PID can't carry the previous process's identity.
    /// </summary>
    public static void Reset()
    {
        Tcp.Reset();
        Udp.Reset();
        lock (PidLock) PidCache.Clear();
    }

    private static string? IdOf(uint pid)
    {
        // PID 4 is the kernel System process.
        if (pid is 4) return SystemId;
        long now = Stopwatch.GetTimestamp();
        lock (PidLock)
        {
            // Expired entries fall through and are queried again.
            if (PidCache.TryGetValue(pid, out var hit) && now - hit.At < PidTtl) return hit.Id;
        }
        // The query runs outside the lock so a slow process query doesn't block other lookups. Two
        // callers may query the same PID at once; the last write wins.
        var id = QueryId(pid);
        lock (PidLock)
        {
            // The cache is cleared wholesale rather than evicted, which bounds it at 2048 entries.
            if (PidCache.Count >= PidCacheMax) PidCache.Clear();
            // A null identity is cached too, so a process that can't be opened isn't retried until
            // its TTL passes.
            PidCache[pid] = (id, now);
        }
        return id;
    }

    /// <summary>
    /// Packaged apps are identified by their immutable package family name
    /// (UWP, Store and MSIX). Plain Win32 processes fall back to their full
    /// executable path. Returns null if the process can't be opened — an
    /// exited process's flows are moot anyway.
    /// </summary>
    private static unsafe string? QueryId(uint pid)
    {
        nint h = OpenProcess(ProcessQueryLimitedInformation, 0, pid);
        if (h == 0) return null;
        try
        {
            // One buffer serves both queries.
            const int cap = 1 << 10; // 1024 UTF-16 chars, stack-allocated
            char* buf = stackalloc char[cap];
            uint n = cap;
            // GetPackageFamilyName returns 0 only for packaged processes. n > 1 rejects an empty
            // name, because n counts the terminator.
            if (GetPackageFamilyName(h, &n, buf) == 0 && n > 1)
            {
                // `n` includes the terminator.
                return new string(buf, 0, (int)n - 1);
            }

            // The first call overwrote n, so it has to be reset to the capacity.
            n = cap;
            if (QueryFullProcessImageNameW(h, 0, buf, &n) != 0 && n > 0)
            {
                // On success, n excludes the terminator.
                return new string(buf, 0, (int)n);
            }

            return null;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    private readonly record struct Endpoint(UInt128 Addr, ushort Port) : IEquatable<Endpoint>
    {
        /// <summary>IPv4-mapped any address (::ffff:0.0.0.0).</summary>
        public static readonly UInt128 V4Any = Mapped(0);

        /// <summary>Network-order bytes → the table's canonical form (IPv4s mapped).</summary>
        public static unsafe UInt128 Address(byte* p, bool v4)
        {
            if (v4) return Mapped(unchecked((uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3])));
            UInt128 v = 0;
            // The 16 bytes are read big-endian, so byte 0 ends up most significant.
            for (int i = 0; i < 16; i++) v = (v << 8) | p[i];
            return v;
        }
        public static UInt128 Mapped(uint v4) => ((UInt128)0xFFFF << 32) | v4;
        /// <summary>
        /// Port from the table's network-order DWORD.
        /// </summary>
        public static ushort PortOf(uint raw) => unchecked((ushort)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF)));
    }

    /// <summary>
    /// One protocol's owner table, refreshed lazily: re-read when a lookup
    /// misses or the snapshot is older than <see cref="TableMaxAge"/>.
    /// Reads are serialized (one scratch buffer); the snapshot swap is atomic.
    /// </summary>
    private sealed class OwnerTable(bool tcp)
    {
        /// <summary>
        /// A snapshot is never changed after it is published; a refresh builds a new one.
        /// </summary>
        private sealed record Snapshot(System.Collections.Generic.Dictionary<Endpoint, uint> Owners, long At);

        private readonly Lock _refresh = new();
        /// <summary>Reused across reads: grown on demand and kept at the
        /// high-water mark.</summary>
        private byte[] _buffer = new byte[1 << 16];
        /// <summary>
        /// Readers take the snapshot without the lock; volatile makes them see a fully built one.
        /// </summary>
        private volatile Snapshot? _snapshot;

        public unsafe uint Lookup(UInt128 addr, ushort port)
        {
            long now = Stopwatch.GetTimestamp();
            var snap = _snapshot;
            // This is the fast path. A stale snapshot or a miss falls through to a serialized
            // re-read.
            if (snap is not null && now - snap.At < TableMaxAge)
            {
                uint hit = Find(snap, addr, port);
                if (hit != 0) return hit;
            }

            using (_refresh.EnterScope())
            {
                snap = _snapshot;
                // Re-read unless another caller refreshed since this lookup began.
                if (snap is null || snap.At < now)
                {
                    snap = Read();
                    _snapshot = snap;
                }
            }
            // This can still be 0 if the socket closed or isn't in the table yet.
            return Find(snap, addr, port);
        }

        private uint Find(Snapshot snap, UInt128 addr, ushort port)
        {
            if (snap.Owners.TryGetValue(new Endpoint(addr, port), out var hit)) return hit;
            // TCP rows match only on the exact endpoint.
            if (tcp) return 0;
            // A UDP socket bound to a wildcard address matches too.
            if (addr >> 32 == 0xFFFF
                && snap.Owners.TryGetValue(new Endpoint(Endpoint.V4Any, port), out hit)) return hit;
            // Last comes the IPv6 unspecified address ::. IPv4 flows reach this too, so a socket
            // bound to :: can claim them.
            return snap.Owners.TryGetValue(new Endpoint(0, port), out hit) ? hit : 0;
        }

        private Snapshot Read()
        {
            // Sized from the previous snapshot's count.
            var owners = new System.Collections.Generic.Dictionary<Endpoint, uint>(
                _snapshot?.Owners.Count ?? 256);
            // IPv4 is read first, so with TryAdd its row wins when an IPv6 row repeats the same
            // endpoint.
            ReadFamily(AfInet, owners);
            ReadFamily(AfInet6, owners);
            // The snapshot is stamped after the read, so a caller that began before this refresh
            // sees At ≥ its start and doesn't read again.
            return new Snapshot(owners, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Reads one address family's table, growing the buffer (up to four
        /// attempts) while the table doesn't fit.
        /// </summary>
        private unsafe void ReadFamily(uint af, System.Collections.Generic.Dictionary<Endpoint, uint> owners)
        {
            // After four failures, or on any other error, this family is simply missing from the
            // snapshot.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // size is in/out; on ERROR_INSUFFICIENT_BUFFER it receives the size the table
                // needs.
                uint size = (uint)_buffer.Length;
                uint r;
                fixed (byte* b = _buffer)
                {
                    r = tcp
                        ? GetExtendedTcpTable(b, &size, 0, af, TcpTableOwnerPidAll, 0)
                        : GetExtendedUdpTable(b, &size, 0, af, UdpTableOwnerPid, 0);
                    if (r == 0) { Parse(b, size, af == AfInet, owners); return; }
                }
                if (r != ErrorInsufficientBuffer) return;
                // Grow with headroom: the table can grow between calls.
                _buffer = new byte[Math.Max(size + 16384u, (uint)_buffer.Length * 2)];
            }
        }

        /// <summary>
        /// Parses the MIB owner-PID rows: row size and the offsets of the local
        /// address, local port and PID per protocol and family. Listening TCP
        /// sockets are skipped.
        /// </summary>
        private unsafe void Parse(byte* p, uint size, bool v4, System.Collections.Generic.Dictionary<Endpoint, uint> owners)
        {
            (int stride, int addrAt, int portAt, int pidAt) = (tcp, v4) switch
            {
                (true, true) => (24, 4, 8, 20),
                (true, false) => (56, 0, 20, 52),
                (false, true) => (12, 0, 4, 8),
                _ => (28, 0, 20, 24),
            };
            // The first DWORD is the row count, followed by the rows.
            uint count = *(uint*)p;
            // The check uses long arithmetic so a huge count can't overflow. For example, 3 TCPv4
            // rows need 4 + 3 × 24 = 76 bytes.
            if (size < 4 || count * (long)stride > size - 4) return;
            for (int i = 0; i < count; i++)
            {
                byte* row = p + 4 + i * stride;
                uint pid = *(uint*)(row + pidAt);
                // Rows with PID 0 have no owning process to attribute.
                if (pid is 0) continue;
                // The state DWORD sits at offset 0 in IPv4 rows and at 48 in IPv6 rows. Skipping
                // listeners keeps them from claiming the local endpoint of a connection.
                if (tcp && *(uint*)(row + (v4 ? 0 : 48)) == TcpStateListen) continue;
                // The port is the low two bytes of a network-order DWORD; for example, raw 0x5000
                // gives port 80.
                var key = new Endpoint(Endpoint.Address(row + addrAt, v4), Endpoint.PortOf(*(uint*)(row + portAt)));
                // Duplicate endpoints: first row wins.
                owners.TryAdd(key, pid);
            }
        }

        /// <summary>
        /// Invalidates the owner snapshot so the next lookup rebuilds it
        /// (<see cref="Lookup"/>); the PID → identity cache is cleared separately.
        /// </summary>
        public void Reset() => _snapshot = null;
    }
}
