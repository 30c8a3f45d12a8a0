/*
 * Declares gtcore's C interface: return codes, protocol numbers, the export names
 * NativeCore.TryLoad checks, two structs laid out to match native memory, and source-generated
 * cdecl imports. The stubs marshal string arguments as UTF-8. Every import that returns byte*
 * hands back a native string. NativeCore copies those from the *_json imports through TakeString,
 * which then frees them with GtStringFree. Each callback signature in GtHostCallbacks takes the
 * Ctx value first, which NativeCore.Start fills with a GCHandle to the host.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RalmeRo.Service.Native;

internal static unsafe partial class GtCoreNative
{
    /// <summary>
    /// NativeCore's resolver matches this name to hand out its loaded handle, and
    /// NativeCore.LibraryPath appends ".dll" to it.
    /// </summary>
    internal const string LibraryName = "gtcore";

    /// <summary>
    /// Zero means success and every failure code is negative. NativeCore.Start frees its host
    /// handle on any code other than GtOk.
    /// </summary>
    internal const int GtOk = 0;
    internal const int GtErrInvalidConfig = -1;
    internal const int GtErrAlreadyRunning = -2;
    internal const int GtErrNotRunning = -3;
    internal const int GtErrIo = -4;
    internal const int GtErrUnsupported = -5;
    internal const int GtErrInternal = -99;

    /// <summary>
    /// IP protocol numbers as GtFlowKey.Proto carries them.
    /// </summary>
    internal static class GtIpProto
    {
        /// <summary>
        /// These are the standard IP protocol numbers, 6 for TCP and 17 for UDP.
        /// </summary>
        internal const byte Tcp = 6;
        internal const byte Udp = 17;
    }

    /// <summary>
    /// The host-log sink NativeCore.HostLog writes to; resolved by name, and optional.
    /// </summary>
    internal const string HostLogExport = "gt_host_log";

    /// <summary>
    /// TryLoad checks each name with TryGetExport and frees the library if any one is missing.
    /// Every LibraryImport entry point below is listed here. HostLogExport is left out because it
    /// is optional.
    /// </summary>
    internal static readonly string[] RequiredExports =
    {
        "gt_version",
        "gt_start",
        "gt_stop",
        "gt_reload",
        "gt_network_changed",
        "gt_stats_json",
        "gt_flows_since_json",
        "gt_probe_json",
        "gt_plugin_compile_json",
        "gt_plugin_builtin_json",
        "gt_plugin_info_json",
        "gt_outbound_test_json",
        "gt_outbound_parse_json",
        "gt_domain_check_json",
        "gt_string_free",
    };

    /// <summary>
    /// The field order and sizes are the native layout, because ResolveApp receives this struct by
    /// pointer. Each address buffer holds 16 bytes, enough for an IPv6 address.
    /// </summary>
    internal struct GtFlowKey
    {
        public byte Proto;
        public byte IpVersion;
        public fixed byte SrcIp[16];
        public ushort SrcPort;
        public fixed byte DstIp[16];
        public ushort DstPort;
    }

    /// <summary>
    /// NativeCore.Start builds this on its stack and passes its address to GtStart. Each pointer
    /// holds the address of an UnmanagedCallersOnly thunk.
    /// </summary>
    internal struct GtHostCallbacks
    {
        public nint Ctx;
        public delegate* unmanaged[Cdecl]<nint, byte*, nuint, byte, void> PacketOut;
        public delegate* unmanaged[Cdecl]<nint, int, byte> ProtectSocket;
        /// <summary>
        /// The return value is the number of bytes written into the buffer. NativeCore's thunk
        /// returns 0 when no app is found or the UTF-8 text exceeds capacity.
        /// </summary>
        public delegate* unmanaged[Cdecl]<nint, GtFlowKey*, byte*, nuint, nuint> ResolveApp;
        public delegate* unmanaged[Cdecl]<nint, byte*, void> OnEvent;
        public delegate* unmanaged[Cdecl]<nint, int, byte*, void> OnLog;
    }

    /// <summary>
    /// NativeCore reads this string with PtrToString and does not pass it to GtStringFree.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "gt_version")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtVersion();

    /// <summary>
    /// NativeCore passes -1 as tunFd. The generated stub keeps the UTF-8 copy of configJson alive
    /// only for the duration of the call.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "gt_start", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int GtStart(string configJson, int tunFd, GtHostCallbacks* callbacks);

    [LibraryImport(LibraryName, EntryPoint = "gt_stop")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int GtStop();

    [LibraryImport(LibraryName, EntryPoint = "gt_reload", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int GtReload(string configJson);

    [LibraryImport(LibraryName, EntryPoint = "gt_network_changed")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int GtNetworkChanged();

    [LibraryImport(LibraryName, EntryPoint = "gt_stats_json")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtStatsJson();

    [LibraryImport(LibraryName, EntryPoint = "gt_flows_since_json")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtFlowsSinceJson(ulong afterId, uint max);

    [LibraryImport(LibraryName, EntryPoint = "gt_outbound_test_json", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtOutboundTestJson(string outboundJson, string target);

    [LibraryImport(LibraryName, EntryPoint = "gt_outbound_parse_json", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtOutboundParseJson(string text);

    [LibraryImport(LibraryName, EntryPoint = "gt_domain_check_json", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtDomainCheckJson(string entry);

    [LibraryImport(LibraryName, EntryPoint = "gt_probe_json", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtProbeJson(string probeRequestJson);

    [LibraryImport(LibraryName, EntryPoint = "gt_plugin_compile_json", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtPluginCompileJson(string manifestJson, string rulesDir);

    [LibraryImport(LibraryName, EntryPoint = "gt_plugin_builtin_json")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtPluginBuiltinJson();

    [LibraryImport(LibraryName, EntryPoint = "gt_plugin_info_json", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial byte* GtPluginInfoJson(string rulesDir, string id);

    /// <summary>
    /// TakeString calls this in a finally block, so each returned pointer is freed once, even when
    /// the copy throws.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "gt_string_free")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void GtStringFree(byte* s);
}
