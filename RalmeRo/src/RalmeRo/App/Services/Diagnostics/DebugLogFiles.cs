using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RalmeRo.Contracts;

namespace RalmeRo.App.Services.Diagnostics;

/// <summary>
/// Pure helpers behind the sanitized Debug log: sizing, attachment naming,
/// header formatting, bundle writing and temp cleanup. File-system and clock
/// inputs are passed in by the callers.
/// </summary>
public static class DebugLogFiles
{
    /// <summary>Size cap of the debug log.</summary>
    public const long MaxBytes = 8 * 1024 * 1024;

    /// <summary>Platform tag every log header carries.</summary>
    public const string Platform = "Windows";

    /// <summary>Combined byte size of the .1 rollover and the main log
    /// (either file may be missing).</summary>
    public static long TotalSize(string path) =>
        FileSize(path + ".1") + FileSize(path);

    /// <summary>True when either the .1 rollover or the main .log exists.</summary>
    public static bool Exists(string path) =>
        File.Exists(path) || File.Exists(path + ".1");

    /// <summary>An unreadable or missing file counts as 0.</summary>
    private static long FileSize(string path)
    {
        // The length is read through the shared open so a file the core holds still counts.
        try { using var stream = OpenShared(path); return stream.Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return 0; }
    }

    /// <summary>The one shared open recipe: read-shared with write and delete
    /// so the core's writes are never blocked.</summary>
    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>Attachment filename for a send started at the given clock
    /// reading: <see cref="Identifiers.DebugLogAttachmentPrefix"/> +
    /// yyMMdd-HHmm + .txt.</summary>
    public static string AttachmentName(DateTime now) =>
        Identifiers.DebugLogAttachmentPrefix +
        now.ToString("yyMMdd-HHmm", CultureInfo.InvariantCulture) + ".txt";

    /// <summary>The sanitized bundle's lead block: app line, creation time
    /// (UTC) and the given environment lines.</summary>
    public static string Header(
        IEnumerable<string> lines,
        DateTimeOffset createdUtc)
    {
        var builder = new StringBuilder();
        builder.Append("RalmeRo\n");
        // The time is converted to UTC first, so the literal Z is correct for any offset.
        builder.Append("Created: ").Append(createdUtc.UtcDateTime
            .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var line in lines)
            builder.Append(line).Append('\n');
        return builder.ToString();
    }

    /// <summary>Writes header plus the .1 rollover and/or main .log into
    /// destination (created or truncated), streaming each file; returns the
    /// number of log bytes copied, 0 when there was no log.</summary>
    public static long WriteBundle(string path, string header, string destination)
    {
        // The folder may have been removed since the last send.
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        long bytes = 0;
        // Create truncates a bundle left from an earlier send with the same name.
        using var bundle = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read);

        bundle.Write(Encoding.UTF8.GetBytes(header));

        // The rollover is written first so older lines come before newer ones.
        foreach (var current in new[] { path + ".1", path })
        {
            FileStream source;
            // Only a missing file is skipped; other open errors reach the caller.
            try { source = OpenShared(current); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            { continue; }
            using var _ = source;
            var notice = Encoding.UTF8.GetBytes(
                $"-----------------------------------------------------------\nCore log: {Path.GetFileName(current)} ({source.Length} B)\n");
            bundle.Write(notice);
            long start = bundle.Position;
            source.CopyTo(bundle);
            // Only log bytes are counted, not the header or notices, so 0 still means no log
            // content.
            bytes += bundle.Position - start;
        }
        return bytes;
    }

    /// <summary>Deletes .txt attachments older than a day from the temp
    /// folder. A failure simply leaves the stale file behind for the next
    /// sweep.</summary>
    public static void PruneOldAttachments(string folder, DateTime nowUtc)
    {
        try
        {
            if (!Directory.Exists(folder))
                return;
            foreach (var item in Directory.EnumerateFiles(folder, "*.txt"))
            {
                // Every .txt file in the folder older than 24 hours by UTC write time goes,
                // whatever its name.
                if (nowUtc - File.GetLastWriteTimeUtc(item) > TimeSpan.FromDays(1))
                    File.Delete(item);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
