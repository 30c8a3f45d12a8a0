using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RalmeRo.App.ViewModels;
using RalmeRo.Contracts;
using Windows.System;

namespace RalmeRo.App.Services.Diagnostics;

/// <summary>
/// Debug log send: writes the sanitized .txt bundle to a temp folder and hands
/// it to the mail draft sender. When that fails, the bundle is moved to
/// Documents, revealed in Explorer and a mailto link is opened.
/// </summary>
public static class DebugLogSender
{
    /// <summary>Extra line after the tech lines.</summary>
    private const string ExtraTechLine = "<tech-line>";

    /// <summary>First argument of the subject format.</summary>
    private const string SubjectTag = "<subject-tag>";

    /// <summary>Set when a send falls back to saving the bundle: the path the
    /// bundle was left at.</summary>
    public static string SavedPath { get; private set; }

    /// <summary>Temp folder the sanitized bundle is written to.</summary>
    private static string TempFolder => Path.Combine(Path.GetTempPath(), "Goggle");

    /// <summary>Sends the sanitized debug log. Reads the passed-in view model
    /// up front; the bundle is written on a background thread.</summary>
    public static async Task<DebugLogSendResult> SendAsync(
        AppSettings settings,
        HomeViewModel home,
        bool premium)
    {
        string logPath = Identifiers.DebugLogPath;
        // This cheap check skips building the header when both files are missing or empty.
        if (DebugLogFiles.TotalSize(logPath) == 0)
            return DebugLogSendResult.Empty;

        var version = typeof(DebugLogSender).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "?";
        string build = typeof(DebugLogSender).Assembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "?";
        // View model values are read here, before any await.
        string engineMode = home.EngineMode;
        List<string> extra =
        [
            .. SupportEmail.TechLines(
                appVersion: version,
                build: build,
                core: home.CoreVersion,
                os: $"{Environment.OSVersion.Version}/{Architecture()}",
                device: SupportEmail.GetWindowsVersionLabel(),
                language: AppLanguage.Current.Tag,
                protection: home.State.ToString().ToLowerInvariant(),
                bypassAll: settings.BypassAll,
                stepsJson: settings.StepsJson,
                dnsProviderId: settings.DnsProviderId,
                blockQuic: settings.BlockQuic,
                routeKind: App.Current?.Routing?.InEffect?.Kind),
            ExtraTechLine,
            "engineMode=" + (engineMode ?? "none"),
            "routeRules=" + settings.RouteRules.Count,
            "plan=" + (premium ? "premium" : "free"),
            "debugLog=" + (settings.DebugLog ? "on" : "off")
        ];
        // The file name uses local time while the header uses UTC. Two sends in the same minute
        // share a name.
        var now = DateTime.Now;
        string fileName = DebugLogFiles.AttachmentName(now);
        string temp = Path.Combine(TempFolder, fileName);
        // The sweep swallows its own errors, so it never stops the send.
        DebugLogFiles.PruneOldAttachments(TempFolder, DateTime.UtcNow);
        long bytes;
        try
        {
            var header = DebugLogFiles.Header(extra, DateTimeOffset.UtcNow);
            // The copy runs off the calling thread because the log can be up to several megabytes.
            bytes = await Task.Run(() => DebugLogFiles.WriteBundle(logPath, header, temp));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DebugLogSendResult.Failed;
        }
        // The logs can be emptied between the size check and the copy.
        if (bytes == 0)
            return DebugLogSendResult.Empty;
        string subject = Strings.Format(
            "gt.log.subject", SubjectTag, version);
        string body = Strings.Get("gt.log.body");

        // On success the bundle stays in the temp folder until a later sweep removes it.
        if (await MailDraftSender.OpenWithAttachmentAsync(Identifiers.DebugLogSubject,
            subject, body, temp))
            return DebugLogSendResult.MailOpened;

        string savedPath = temp;
        try
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Without a Documents folder the bundle stays in the temp folder.
            if (documents.Length > 0)
            {
                savedPath = Path.Combine(documents, fileName);
                // Overwrite is on because a save from the same minute has the same name.
                File.Move(temp, savedPath, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            savedPath = temp;
        }
        // This is set only on the fallback path and keeps the last value across sends.
        SavedPath = savedPath;
        OpenInShell(savedPath);

        try
        {
            // A mailto link carries only subject and body; the user attaches the revealed file.
            await Launcher.LaunchUriAsync(SupportEmail.MailtoUri(subject, body));
        }
        catch (Exception)
        {
            // No mail handler is not a failure: the log is already saved.
        }
        return DebugLogSendResult.Saved;
    }

    /// <summary>Reveals the saved log in Explorer with the file preselected.</summary>
    private static void OpenInShell(string path)
    {
        try
        {
            // The path is quoted so spaces survive /select. Disposing the handle does not close
            // Explorer.
            using var process = Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            {
                UseShellExecute = false
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>OS architecture, lowercased.</summary>
    private static string Architecture() =>
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
}
