using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RalmeRo.Contracts;

/// <summary>
/// The process at the other end of the pipe, for both ends. On Windows the pipe names it; elsewhere
/// a .NET named pipe is a Unix domain socket and the peer's credentials name it.
/// </summary>
public static partial class PipePeer
{
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;
    private const uint ServiceRunning = 4;

    /// <summary>Null when the pid can't be read; the server then treats the client as unknown.</summary>
    public static int? ClientProcessId(NamedPipeServerStream pipe) => OperatingSystem.IsWindows()
        ? GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) ? (int)pid : null
        : PeerProcessId(pipe);

    public static int? ServerProcessId(NamedPipeClientStream pipe) => OperatingSystem.IsWindows()
        ? GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid) ? (int)pid : null
        : PeerProcessId(pipe);

    /// <summary>
    /// The process of the running service <paramref name="serviceName"/>; null, with the reason,
    /// when it is not running or there is no Windows service manager.
    /// </summary>
    public static int? ServiceProcessId(string serviceName, out string? error)
    {
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            error = "No Windows service manager.";
            return null;
        }
        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        var service = manager == 0 ? 0 : OpenServiceW(manager, serviceName, ServiceQueryStatus);
        try
        {
            if (service == 0 || !QueryServiceStatusEx(service, ScStatusProcessInfo, out var status,
                    (uint)Marshal.SizeOf<ServiceStatusProcess>(), out _))
            {
                error = $"Service {serviceName} can't be queried (error {Marshal.GetLastPInvokeError()}).";
                return null;
            }
            if (status.CurrentState != ServiceRunning)
            {
                error = $"Service {serviceName} is not running.";
                return null;
            }
            return (int)status.ProcessId;
        }
        finally
        {
            if (service != 0) CloseServiceHandle(service);
            if (manager != 0) CloseServiceHandle(manager);
        }
    }

    /// <summary>Full path of the process's executable; null when it can't be read.</summary>
    public static string? ProcessImagePath(int pid)
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? Process.GetProcessById(pid).MainModule?.FileName
                : new FileInfo($"/proc/{pid}/exe").LinkTarget;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Paths compare without case on Windows, exactly elsewhere.</summary>
    public static bool SamePath(string? path, string expected) =>
        path is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(expected),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // The pipe's handle is the connected socket; SO_PEERCRED gives the peer's struct ucred {pid, uid, gid}.
    private static int? PeerProcessId(PipeStream pipe)
    {
        try
        {
            using var socket = new Socket(new SafeSocketHandle(pipe.SafePipeHandle.DangerousGetHandle(), ownsHandle: false));
            Span<byte> credentials = stackalloc byte[12];
            return socket.GetRawSocketOption(SolSocket, SoPeerCred, credentials) == credentials.Length
                ? BinaryPrimitives.ReadInt32LittleEndian(credentials)
                : null;
        }
        catch (Exception e) when (e is SocketException or InvalidOperationException or ObjectDisposedException
            or PlatformNotSupportedException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint OpenSCManagerW(string? machineName, string? databaseName, uint access);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint OpenServiceW(nint manager, string serviceName, uint access);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryServiceStatusEx(nint service, int infoLevel, out ServiceStatusProcess status,
        uint size, out uint needed);

    [LibraryImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseServiceHandle(nint handle);
}
