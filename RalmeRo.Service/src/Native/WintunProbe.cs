using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RalmeRo.Service.Native;

/// <summary>
/// Wintun — внешний компонент: пользователь кладёт <c>wintun.dll</c> рядом с исполняемыми
/// файлами; сервис только проверяет его наличие.
/// </summary>
internal static class WintunProbe
{
    /// <summary>
    /// Only this exact file next to the executable is checked; search paths are never consulted.
    /// </summary>
    public const string FileName = "wintun.dll";

    public static string LibraryPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// <c>true</c> — адаптер на месте; иначе в <paramref name="reason"/> — причина.
    /// Проверяем не только наличие файла, но и что это действительно Wintun.
    /// </summary>
    public static bool IsAvailable(out string? reason)
    {
        var path = LibraryPath;
        if (!File.Exists(path))
        {
            reason = $"wintun.dll not found in {AppContext.BaseDirectory}";
            return false;
        }

        // Loading also catches files built for the wrong architecture, which a plain existence
        // check would let through.
        if (!NativeLibrary.TryLoad(path, out var handle))
        {
            reason = $"Failed to load {path} (wrong architecture or damaged file).";
            return false;
        }

        // Проверяем экспорт API, чтобы не принять чужую DLL за wintun.
        if (!NativeLibrary.TryGetExport(handle, "WintunCreateAdapter", out _))
        {
            reason = $"{path} is not a Wintun library.";
            return false;
        }

        reason = null;
        return true;
    }
}
