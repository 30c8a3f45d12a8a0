using RalmeRo.App.Services.Diagnostics;

namespace RalmeRo.Client.Tests;

/// <summary>
/// Bundles a rotated debug log, with its ".1" rollover, under a header, oldest text first.
/// </summary>
public class DebugLogFilesTests
{
    [Fact]
    public void BundleTakesTheRolloverBeforeTheLog()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var log = Path.Combine(dir, "debug.log");
        File.WriteAllText(log + ".1", "older\n");
        // Exists is already true when only the rollover file is present.
        Assert.True(DebugLogFiles.Exists(log));
        File.WriteAllText(log, "newer\n");

        var bundle = Path.Combine(dir, "out", "bundle.txt");
        var copied = DebugLogFiles.WriteBundle(log, "HEADER\n", bundle);

        // Both files are six bytes, so 12. The header is not part of the copied count, and the
        // "out" folder is created by WriteBundle.
        Assert.Equal(12, DebugLogFiles.TotalSize(log));
        Assert.Equal(12, copied);
        var text = File.ReadAllText(bundle);
        Assert.StartsWith("HEADER\n", text);
        Assert.True(text.IndexOf("older", StringComparison.Ordinal) < text.IndexOf("newer", StringComparison.Ordinal));
    }
}
