using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace RalmeRo.Service.Native;

internal sealed partial class NativeCore : IDisposable
{
    /// <summary>
    /// Shared by every instance; zero means the core is not loaded, and the resolver returns this
    /// value.
    /// </summary>
    private static nint s_libraryHandle;
    private static readonly Lock ResolverLock = new();
    private static bool s_resolverInstalled;
    private static unsafe delegate* unmanaged[Cdecl]<int, byte*, void> s_gtLog;
    private readonly ILogger<NativeCore> _logger;
    private GCHandle _hostHandle;
    /// <summary>
    /// Per-thread flag; exposed through InHostLog.
    /// </summary>
    [ThreadStatic]
    private static bool t_inHostLog;

    /// <summary>
    /// Volatile because other threads read it without taking a lock.
    /// </summary>
    public static volatile bool DebugLogActive;

    public NativeCore(ILogger<NativeCore> logger)
    {
        _logger = logger;
    }

    public bool IsLoaded => s_libraryHandle != 0;
    /// <summary>
    /// The host handle is allocated only while the core is running, so its state tells whether the
    /// core is started.
    /// </summary>
    public bool IsStarted => _hostHandle.IsAllocated;
    /// <summary>Причина, почему ядро не загрузилось (для диагностики в GUI / ошибка запуска).</summary>
    public string? LoadError { get; private set; }
    public string? Version { get; private set; }

    public static string LibraryPath => Path.Combine(AppContext.BaseDirectory, GtCoreNative.LibraryName + ".dll");

    /// <summary>
    /// Returning zero for any other name lets the runtime fall back to its default probing.
    /// </summary>
    private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (string.Equals(libraryName, GtCoreNative.LibraryName, StringComparison.Ordinal))
        {
            return s_libraryHandle;
        }
        return 0;
    }

    /// <summary>
    /// Loads the core once per process (the resolver then hands its handle to every import) and
    /// reads its version once per instance. Never throws: a failure is left in LoadError.
    /// </summary>
    public unsafe bool TryLoad()
    {
        if (IsLoaded && Version is not null)
            return true;
        try
        {
            lock (ResolverLock)
            {
                if (!s_resolverInstalled)
                {
                    NativeLibrary.SetDllImportResolver(typeof(NativeCore).Assembly, Resolve);
                    s_resolverInstalled = true;
                }
                if (!IsLoaded)
                {
                    // Throws with the loader's reason, which the catch below keeps.
                    var handle = NativeLibrary.Load(LibraryPath);
                    foreach (var name in GtCoreNative.RequiredExports)
                    {
                        if (!NativeLibrary.TryGetExport(handle, name, out _))
                        {
                            NativeLibrary.Free(handle);
                            LoadError = $"{LibraryPath} does not export {name}.";
                            return false;
                        }
                    }
                    if (NativeLibrary.TryGetExport(handle, GtCoreNative.HostLogExport, out var log))
                        s_gtLog = (delegate* unmanaged[Cdecl]<int, byte*, void>)log;
                    s_libraryHandle = handle;
                }
            }
            Version = PtrToString(GtCoreNative.GtVersion()) ?? "";
            LoadError = null;
            LogLoaded(LibraryPath, Version);
            return true;
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Starts the core with callbacks into <paramref name="host"/>; returns gt_start's code. The host
    /// handle lives until Stop, and is freed again when the start fails.
    /// </summary>
    public unsafe int Start(string configJson, ICoreHost host)
    {
        EnsureLoaded();
        _hostHandle = GCHandle.Alloc(host);
        var callbacks = new GtCoreNative.GtHostCallbacks
        {
            Ctx = GCHandle.ToIntPtr(_hostHandle),
            PacketOut = &PacketOutThunk,
            ProtectSocket = &ProtectSocketThunk,
            ResolveApp = &ResolveAppThunk,
            OnEvent = &OnEventThunk,
            OnLog = &OnLogThunk,
        };
        // No TUN descriptor is handed over: the core opens its adapter itself.
        var res = GtCoreNative.GtStart(configJson, -1, &callbacks);
        if (res != GtCoreNative.GtOk)
            _hostHandle.Free();
        return res;
    }

    /// <summary>
    /// Writes one service log line into the core's log; t_inHostLog marks the echo that OnCoreLog
    /// drops. Never throws.
    /// </summary>
    public static unsafe void HostLog(int level, string message)
    {
        var log = s_gtLog;
        if (log == null)
            return;
        t_inHostLog = true;
        var text = (byte*)Marshal.StringToCoTaskMemUTF8(message);
        try
        {
            log(level, text);
        }
        catch { /* журнал не должен бросать */ }
        finally
        {
            Marshal.FreeCoTaskMem((nint)text);
            t_inHostLog = false;
        }
    }

    /// <summary>
    /// Stops the core before freeing the handle, since callbacks that arrive until gt_stop returns
    /// still dereference it.
    /// </summary>
    public int Stop()
    {
        if (!IsLoaded)
            return GtCoreNative.GtErrNotRunning;

        var res = GtCoreNative.GtStop();
        // Checked first because Free throws if the handle is not allocated, for example when Stop
        // is called twice.
        if (_hostHandle.IsAllocated)
            _hostHandle.Free();
        return res;
    }

    public int Reload(string configJson)
    {
        EnsureLoaded();
        return GtCoreNative.GtReload(configJson);
    }

    public static bool InHostLog => t_inHostLog;

    public int NetworkChanged()
    {
        EnsureLoaded();
        return GtCoreNative.GtNetworkChanged();
    }

    public unsafe string OutboundTestJson(string outboundJson, string target)
    {
        EnsureLoaded();
        // The non-null assertion takes for granted that the core always returns a string from this
        // call; a null pointer would reach the caller as null.
        return TakeString(GtCoreNative.GtOutboundTestJson(outboundJson, target))!;
    }

    public unsafe string OutboundParseJson(string text)
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtOutboundParseJson(text))!;
    }

    public unsafe string DomainCheckJson(string entry)
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtDomainCheckJson(entry))!;
    }

    /// <summary>
    /// Nullable because the core may return a null pointer, and TakeString then returns null
    /// without freeing anything.
    /// </summary>
    public unsafe string? StatsJson()
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtStatsJson());
    }

    public unsafe string? FlowsSinceJson(ulong afterId, uint max)
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtFlowsSinceJson(afterId, max));
    }

    public unsafe string ProbeJson(string probeRequestJson)
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtProbeJson(probeRequestJson))!;
    }

    public unsafe string PluginCompileJson(string manifestJson, string rulesDir)
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtPluginCompileJson(manifestJson, rulesDir))!;
    }

    /// <summary>Каталог встроенных плагинов (id, name, info-ссылка).</summary>
    public unsafe string? PluginBuiltinJson()
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtPluginBuiltinJson());
    }

    /// <summary>Источники встроенного плагина <paramref name="id"/> для раздела «Инфо».</summary>
    public unsafe string? PluginInfoJson(string rulesDir, string id)
    {
        EnsureLoaded();
        return TakeString(GtCoreNative.GtPluginInfoJson(rulesDir, id));
    }

    /// <summary>
    /// Stops the core only if it was started, so disposing an idle instance never calls into the
    /// native library.
    /// </summary>
    public void Dispose()
    {
        if (_hostHandle.IsAllocated)
            Stop();
    }

    private void EnsureLoaded()
    {
        if (!IsLoaded)
            throw new InvalidOperationException(LoadError ?? "gtcore.dll is not loaded.");
    }

    private static unsafe string? PtrToString(byte* p)
    {
        // Copies without freeing; only for pointers the core still owns.
        return p == null ? null : Marshal.PtrToStringUTF8((nint)p);
    }

    /// <summary>Копия UTF-8 из нативной памяти с <b>немедленным</b> освобождением.</summary>
    private static unsafe string? TakeString(byte* p)
    {
        // Null is returned as is and never passed to gt_string_free.
        if (p == null) return null;
        // Freed in finally so the native buffer is released even if the decode throws.
        try { return Marshal.PtrToStringUTF8((nint)p); }
        finally { GtCoreNative.GtStringFree(p); }
    }

    /// <summary>
    /// Called directly from native threads; an exception escaping here would end the process, so
    /// everything is caught.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnEventThunk(nint ctx, byte* eventJson)
    {
        try
        {
            // Both zero ctx and a freed handle are filtered out; the type check skips targets that
            // are not an ICoreHost.
            if (ctx != 0 && eventJson != null && GCHandle.FromIntPtr(ctx).Target is ICoreHost host)
            {
                var json = Marshal.PtrToStringUTF8((nint)eventJson) ?? string.Empty;
                host.OnCoreEvent(json);
            }
        }
        catch { /* обратный вызов не должен бросать */ }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnLogThunk(nint ctx, int level, byte* message)
    {
        try
        {
            if (ctx != 0 && message != null && GCHandle.FromIntPtr(ctx).Target is ICoreHost host)
            {
                var text = Marshal.PtrToStringUTF8((nint)message) ?? string.Empty;
                host.OnCoreLog(level, text);
            }
        }
        catch { /* обратный вызов не должен бросать */ }
    }

    /// <summary>Packets are written to the adapter by the core itself; nothing to do here.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void PacketOutThunk(nint ctx, byte* packet, nuint length, byte ipVersion)
    {
    }

    /// <summary>Sockets need no protecting from the adapter here; reports success.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte ProtectSocketThunk(nint ctx, int socket) => 1;

    /// <summary>Writes the flow's app identity as UTF-8 into the buffer; 0 when there is none or it does not fit.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe nuint ResolveAppThunk(nint ctx, GtCoreNative.GtFlowKey* key, byte* buffer, nuint capacity)
    {
        try
        {
            if (key == null || buffer == null || AppResolver.Resolve(*key) is not { } app)
                return 0;
            return (nuint)System.Text.Encoding.UTF8.GetBytes(app, new Span<byte>(buffer, (int)capacity));
        }
        catch { return 0; /* обратный вызов не должен бросать */ }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Loaded {Path}, core version {Version}")]
    private partial void LogLoaded(string path, string version);
}
