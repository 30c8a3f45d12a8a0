namespace RalmeRo.Contracts;

/// <summary>
/// Names and paths used by both the GUI and the Service.
/// </summary>
public static class Identifiers
{
    public const string ProductName = "GreenTunnel VPN";
    public const string ServiceName = "RalmeRo";
    public const string ServiceDisplayName = "GreenTunnel VPN Service";
    public const string PipeName = "RalmeRo";
    /// <summary>
    /// Must stay the full pipe path form of PipeName; change the two together or the two ends will
    /// look for different pipes.
    /// </summary>
    public const string PipePath = @"\\.\pipe\RalmeRo";
    public const string AppExecutableName = "RalmeRo.exe";
    public const string NativeLibraryName = "gtcore";
    public const string DataFolderName = "RalmeRo";
    /// <summary>The process value of a service crash report (crash.json).</summary>
    public const string ServiceProcess = CrashReport.ProcessService;
    /// <summary>Conversation id of the debug-log mail drafts, so a mail client threads them together.</summary>
    public const string DebugLogSubject = "ralmero-debug-log";
    /// <summary>Start of the debug-log attachment's file name.</summary>
    public const string DebugLogAttachmentPrefix = "RalmeRo-debug-";

    /// <summary>Rotate debug.log once it exceeds this many bytes (one .1 kept).</summary>
    public const long DebugLogMaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Built from the machine-wide common application data folder, so the GUI and the service get
    /// the same path whatever account each runs as. It is recomputed on every access.
    /// </summary>
    public static string DataDirectory
        => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            DataFolderName);

    /// <summary>
    /// Recent lines of a service that died before it could hand them over.
    /// </summary>
    public static string ServiceCrashPath => System.IO.Path.Combine(DataDirectory, "crash.json");

    public static string RulesDirectory => System.IO.Path.Combine(DataDirectory, "rules");
    public static string ConfigPath => System.IO.Path.Combine(DataDirectory, "config.json");
    public static string LogsDirectory => System.IO.Path.Combine(DataDirectory, "logs");
    public static string DebugLogPath => System.IO.Path.Combine(LogsDirectory, "debug.log");
    /// <summary>
    /// The rotation target for debug.log, holding one older file. Each rotation replaces the
    /// previous .1, so at most two files use about twice DebugLogMaxBytes.
    /// </summary>
    public static string DebugLogOldPath => DebugLogPath + ".1";
}
