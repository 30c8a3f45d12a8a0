using System;
using System.IO;
using System.Text.Json;
using App.Theming;

namespace RalmeRo.App.Services;

/// <summary>
/// Per-user state persisted as JSON; Load always returns an instance, even when the file cannot be
/// read or written.
/// </summary>
public sealed class AppState
{
    private readonly string _path;

    private AppState(string path, AppStateData data)
    {
        _path = path;
        Data = data;
    }

    public AppStateData Data { get; }

    /// Crash-marker file the crash reporter writes; lives next to the state file.
    public static string CrashPath(string? statePath = null)
        => Path.Combine(Path.GetDirectoryName(statePath ?? DefaultPath)!, "crash.json");

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeRo",
        "state.json");

    public static AppState Load(string? path = null)
    {
        path ??= DefaultPath;

        AppStateData? loaded = null;
        try
        {
            if (File.Exists(path))
            {
                loaded = JsonSerializer.Deserialize(
                    File.ReadAllText(path),
                    AppJsonContext.Default.AppStateData);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt or unreadable state file is not worth blocking startup for;
            // fall back to defaults (which simply re-runs onboarding).
        }

        // A missing file means neither "seen" nor "accepted": running a build from
        // before this guard (which never wrote the marker) must not be locked out.
        var hadState = loaded is not null;
        // Any null from a missing file, a failed read or a JSON "null" falls back to fresh
        // defaults, so Data is never null.
        var state = new AppState(path, loaded ?? new AppStateData());
        state.Data.OnboardingDone ??= hadState;
        // A stable pseudonymous identifier, minted once.
        state.Data.AnalyticsClientId ??= Guid.NewGuid().ToString("D");
        // Counted before the save below, so the very first launch is stored as 1 and every cold
        // start writes the file once.
        state.Data.Launches++;
        state.Save();
        return state;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a sibling temp file and then moving it over the real one means a crash
            // mid-write leaves the old state intact rather than a truncated file.
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(Data, AppJsonContext.Default.AppStateData));
            // overwrite: true replaces an existing state file in one step; without it the second
            // save would throw IOException and be swallowed.
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Persistence failure must not take down the app.
        }
    }
}
