/*
 * Keeps state.json in the data directory. Write stamps each record with the current boot time,
 * worked out from system uptime. Read turns a missing or unreadable file into a snapshot with
 * every flag off. The Snapshot ThisBoot checks let was_on and paused count only when the file was
 * written during the current boot.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRo.Contracts;

namespace RalmeRo.Service.Engine;

/// Локальный файл состояния: намерения, которые нельзя потерять между
/// перезапусками службы и системы.
///
/// start_on_boot — автозапуск; was_on — состояние включения; paused и
/// pause_until — пауза; plugins — выбранные плагины; boot_time — время
/// загрузки, при которой файл был записан.
internal static class ServiceState
{
    public static string Path => System.IO.Path.Combine(Identifiers.DataDirectory, "state.json");

    /// Чтение состояния; отсутствующий или нечитаемый файл означает все флаги выключены
    public static Snapshot Read()
    {
        try
        {
            // A missing file, or a root that isn't an object, gives the all-off defaults.
            if (!File.Exists(Path) || JsonNode.Parse(File.ReadAllText(Path)) is not JsonObject root) return new Snapshot(false, false, false, null);
            var startStored = TryBool(root, "start_on_boot", out var start);
            var wasOn = TryBool(root, "was_on", out var w) && w;
            // Without a boot time, ThisBoot is false, so was_on and paused are not applied to this
            // boot.
            long? boot = root["boot_time"] is JsonValue bv && bv.TryGetValue<long>(out var bt) ? bt : null;
            var paused = TryBool(root, "paused", out var p) && p;
            // The end time is kept only when paused is true. An unpaused file never reports a
            // PauseUntil.
            var until = root["pause_until"] is JsonValue uv && uv.TryGetValue<long>(out var ut)
                ? DateTimeOffset.FromUnixTimeSeconds(ut) : (DateTimeOffset?)null;
            // Непустые идентификаторы плагинов без повторов; null — записи нет
            var plugins = root["plugins"] is JsonArray pa
                ? pa.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                    .OfType<string>().Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToArray()
                : null;
            // Без ключа start_on_boot автозапуск следует за was_on
            return new Snapshot(startStored ? start : wasOn, startStored, wasOn, boot, paused,
                paused ? until : null, plugins);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or FormatException)
        {
            // Only I/O, access, JSON and format failures give the defaults. Any other exception
            // reaches the caller.
            return new Snapshot(false, false, false, null);
        }
    }

    public readonly record struct Snapshot(
        bool StartOnBoot,
        bool StartOnBootStored,
        bool WasOn,
        long? BootTime,
        bool Paused = false,
        DateTimeOffset? PauseUntil = null,
        IReadOnlyList<string>? Plugins = null)
    {
        /// <summary>
        /// The boot time is recomputed from now minus uptime, so it drifts between calls. For
        /// example, a stored 1000 against a current 1090 differs by 90 s, which is within 120 s, so
        /// it counts as the same boot.
        /// </summary>
        public bool ThisBoot => BootTime is { } bt
            && Math.Abs(bt - CurrentBootTime()) <= (long)SameBootTolerance.TotalSeconds;

        public bool WasOnThisBoot => WasOn && ThisBoot;
        public bool PausedThisBoot => Paused && ThisBoot;
    }

    /// Запись состояния вместе с временем текущей загрузки.
    public static void Write(bool startOnBoot, bool wasOn, bool paused = false, DateTimeOffset? pauseUntil = null,
        IReadOnlyList<string>? plugins = null)
    {
        var obj = new JsonObject
        {
            ["start_on_boot"] = startOnBoot,
            ["was_on"] = wasOn,
            ["boot_time"] = CurrentBootTime(),
        };
        if (paused)
        {
            obj["paused"] = true;
            // A pause without an end time stores only paused.
            if (pauseUntil is { } until) obj["pause_until"] = until.ToUnixTimeSeconds();
        }
        // A null or empty list writes no key, so Read returns null plugins for it.
        if (plugins is { Count: > 0 })
            obj["plugins"] = new JsonArray(plugins.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());
        DataDirectory.WritePrivateFile(Path, obj.ToJsonString());
    }

    /// Время начала текущей загрузки в секундах Unix.
    private static long CurrentBootTime() =>
        (DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64)).ToUnixTimeSeconds();

    private static bool TryBool(JsonObject o, string name, out bool value)
    {
        value = false;
        // A key holding a non-boolean value counts as absent. A non-boolean start_on_boot
        // therefore falls back to following was_on.
        return o[name] is not null && o[name] is JsonValue v && v.TryGetValue(out value);
    }

    /// <summary>
    /// Two minutes of slack in ThisBoot for the drift in CurrentBootTime.
    /// </summary>
    private static readonly TimeSpan SameBootTolerance = TimeSpan.FromMinutes(2);
}
