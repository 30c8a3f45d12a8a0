/*
 * Resolves app ids to display names and icons, keeping one mutable entry per id in a static cache.
 * The first request for an id returns an entry named from the id alone and starts a background
 * lookup. For a path, the lookup reads the file's version info and shell icon. Otherwise it reads
 * the package's display name and logo. It then overwrites the entry's fields and raises Changed,
 * so callers read Name and Icon again when that event fires. NotifyChanged folds bursts of updates
 * into one low-priority dispatcher callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using RalmeRo.App.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel;
using Windows.Foundation.Metadata;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RalmeRo.App.Services;

/// <summary>
/// Resolves a selected-app identifier to a friendly name and a small icon.
/// An id is either a package family name or the full path of a standalone
/// program.
/// </summary>
public static partial class AppCatalog
{
    /// <summary>
    /// Entry never starts a lookup for this id; its fallback name stays "System", since the id has
    /// no backslash or underscore.
    /// </summary>
    public const string SystemId = "System";

    /// <summary>Between names listed on one line.</summary>
    public const string Separator = ", ";

    /// <summary>
    /// ResolveAsync updates the cached entry in place, so later calls to Name and Icon see the
    /// resolved values.
    /// </summary>
    private sealed class CatalogEntry(string name)
    {
        public string Name { get; set; } = name;
        public ImageSource? Icon { get; set; }
    }

    // Entries start with a fallback name and are filled in once the
    // background lookup has finished.
    static readonly Dictionary<string, CatalogEntry> s_entries = new(StringComparer.Ordinal);
    /// <summary>
    /// True while a Changed callback is queued, so further notifications are dropped until that
    /// callback runs.
    /// </summary>
    static bool s_changePending;

    public static event EventHandler? Changed;

    public static string Name(string id) => Entry(id).Name;

    public static ImageSource? Icon(string id) => Entry(id).Icon;

    /// <summary>
    /// An id with any backslash is treated as a file path; every other id is treated as a package
    /// family name.
    /// </summary>
    public static bool IsPath(string id)
        => id.Contains('\\', StringComparison.Ordinal);

    static CatalogEntry Entry(string id)
    {
        // A cache hit returns the stored entry, so each id is looked up at most once per process,
        // even when that lookup failed.
        if (s_entries.TryGetValue(id, out var entry)) return entry;

        entry = new CatalogEntry(FallbackName(id));
        s_entries[id] = entry;

        // Empty ids and SystemId keep their fallback name. The lookup task is discarded rather
        // than awaited; ResolveAsync catches its own exceptions.
        if (id.Length > 0 && id != SystemId)
            _ = ResolveAsync(id, entry);

        return entry;
    }

    /// <summary>
    /// For example, "C:\Tools\app.exe" gives "app" and "Sample.Editor_abc123" gives
    /// "Sample.Editor". A path ending in a backslash has an empty file name, so the whole id is
    /// returned; i &gt; 0 also keeps ids whose only underscore is the first character.
    /// </summary>
    static string FallbackName(string id)
    {
        if (IsPath(id))
        {
            var pathFile = System.IO.Path.GetFileNameWithoutExtension(id);
            return pathFile.Length > 0 ? pathFile : id;
        }

        var i = id.LastIndexOf('_');
        return i > 0 ? id[..i] : id;
    }

    static async Task ResolveAsync(string id, CatalogEntry entry)
    {
        try
        {
            // WinRT package lookups can block; keep them off the UI thread.
            var (name, stream, exeIcon) = await Task.Run(() => LoadInfoAsync(id));

            var changed = false;
            // A blank name leaves the fallback in place; the name is compared untrimmed but stored
            // trimmed.
            if (!string.IsNullOrWhiteSpace(name) && name != entry.Name)
            {
                entry.Name = name.Trim();
                changed = true;
            }

            // For paths LoadInfoAsync returns no stream, and for packages it returns no pixels, so
            // in practice only one branch runs.
            if (exeIcon is not null)
            {
                // Premultiplied BGRA pixels from ExeIcon.
                var bitmap = new WriteableBitmap(ExeIconPixels, ExeIconPixels);
                // ExeIcon returns 48×48×4 = 9216 bytes, which exactly fills the bitmap's pixel
                // buffer.
                using (var pixels = bitmap.PixelBuffer.AsStream())
                    await pixels.WriteAsync(exeIcon);
                // Without Invalidate the bitmap keeps showing its old contents after the raw
                // write.
                bitmap.Invalidate();
                entry.Icon = bitmap;
                changed = true;
            }
            else if (stream is not null)
            {
                using (stream)
                {
                    // The logo is decoded at IconSize logical pixels wide.
                    var image = new BitmapImage { DecodePixelWidth = (int)IconSize, DecodePixelType = DecodePixelType.Logical };
                    await image.SetSourceAsync(stream);
                    entry.Icon = image;
                    changed = true;
                }
            }

            // One notification per lookup, even when both the name and the icon changed.
            if (changed) NotifyChanged();
        }
        catch (Exception) { } // best effort; the raw id stays
    }

    /// <summary>
    /// At most one of Stream and ExeIcon is non-null; all three are null when no package matches.
    /// </summary>
    static async Task<(string? Name, IRandomAccessStream? Stream, byte[]? ExeIcon)> LoadInfoAsync(string id)
    {
        if (IsPath(id))
        {
            string? displayName = null;
            try
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(id);
                // FileDescription is preferred, then ProductName; the result is null when both are
                // blank.
                displayName = !string.IsNullOrWhiteSpace(info.FileDescription)
                    ? info.FileDescription
                    : !string.IsNullOrWhiteSpace(info.ProductName)
                        ? info.ProductName
                        : null;
            }
            catch (Exception) { } // file may not exist (yet)

            byte[]? pixels = null;
            try { pixels = ExeIcon(id); } catch (Exception) { }

            return (displayName, null, pixels);
        }

        // An empty user security id means the current user; only the first matching package is
        // used.
        var package = new PackageManager()
            .FindPackagesForUser(string.Empty, id)
            .FirstOrDefault();
        if (package is null) return (null, null, null);

        IRandomAccessStream? logoStream = null;
        try
        {
            // The sized-logo method exists only on newer systems; otherwise the package's Logo URI
            // is opened as a file.
            if (ApiInformation.IsMethodPresent(
                "Windows.ApplicationModel.Package", "GetLogoAsRandomAccessStreamReference"))
            {
                logoStream = await package
                    .GetLogoAsRandomAccessStreamReference(new Windows.Foundation.Size(32, 32))
                    .OpenReadAsync();
            }
            else
            {
                var logo = package.Logo;
                if (logo is { IsFile: true })
                {
                    var file = await StorageFile.GetFileFromPathAsync(logo.LocalPath);
                    logoStream = await file.OpenReadAsync();
                }
            }
        }
        catch (Exception) { } // best effort; keep the name

        // The display name is returned even when the logo could not be opened.
        return (package.DisplayName, logoStream, null);
    }

    /// <summary>
    /// Decode width for package logos, while ExeIconPixels is the side length of extracted program
    /// icons.
    /// </summary>
    const uint IconSize = 32;
    const int ExeIconPixels = 48;

    /// <summary>Premultiplied 48×48 BGRA pixels of the file's first icon;
    /// icons without alpha take their transparency from the mask. Null when
    /// the icon cannot be read.</summary>
    static unsafe byte[]? ExeIcon(string path)
    {
        nint large = 0;
        // Index 0 asks for the file's first icon, and the last argument requests a 48-pixel size.
        if (SHDefExtractIconW(path, 0, 0, &large, null, ExeIconPixels) != 0 || large == 0)
            return null;

        IconInfo info = default;
        // The screen device context is needed only as the context argument of GetDIBits.
        var screen = GetDC(0);
        try
        {
            // Icons without a color bitmap are rejected. Returning here still runs the finally
            // block, which frees whatever was acquired.
            if (GetIconInfo(large, &info) == 0 || info.Color == 0) return null;

            // 48 × 48 pixels × 4 bytes (BGRA) = 9216 bytes.
            const int len = ExeIconPixels * ExeIconPixels * 4;
            var bytes = new byte[len];
            // 64 bytes hold the 40-byte header; the rest stays zeroed.
            var bmi = stackalloc byte[64];

            // GetDIBits returns the number of scan lines copied, so anything other than 48 counts
            // as failure; usage 0 requests RGB colors.
            fixed (byte* target = bytes)
                if (GetDIBits(screen, info.Color, 0, ExeIconPixels, target,
                    BitmapInfoHeader(bmi, ExeIconPixels), 0) != ExeIconPixels)
                    return null;

            // If every alpha byte is zero, the icon is treated as having no alpha channel.
            var hasAlpha = false;
            for (var i = 3; i < len; i += 4)
                if (bytes[i] != 0) { hasAlpha = true; break; }

            if (!hasAlpha && info.Mask != 0)
            {
                var mask = new byte[len];
                fixed (byte* target = mask)
                    GetDIBits(screen, info.Mask, 0, ExeIconPixels, target,
                        BitmapInfoHeader(bmi, ExeIconPixels), 0);

                // A zero mask byte marks an opaque pixel and a nonzero one a transparent pixel;
                // only the first byte of each mask pixel is read.
                for (var i = 0; i < len; i += 4)
                    bytes[i + 3] = mask[i] == 0 ? (byte)255 : (byte)0;
            }

            // WriteableBitmap expects premultiplied alpha.
            for (var i = 0; i < len; i += 4)
            {
                // For example, a channel value of 200 with alpha 128 becomes 200 × 128 / 255 =
                // 100; fully opaque pixels are left unchanged.
                var alpha = bytes[i + 3];
                if (alpha < 255)
                {
                    bytes[i] = (byte)(bytes[i] * alpha / 255);
                    bytes[i + 1] = (byte)(bytes[i + 1] * alpha / 255);
                    bytes[i + 2] = (byte)(bytes[i + 2] * alpha / 255);
                }
            }

            return bytes;
        }
        finally
        {
            // GetIconInfo creates both bitmaps for the caller to delete; info starts zeroed, so
            // nothing is deleted if that call was never reached.
            if (info.Color != 0) DeleteObject(info.Color);
            if (info.Mask != 0) DeleteObject(info.Mask);
            ReleaseDC(0, screen);
            DestroyIcon(large);
        }

        // Clearing the buffer leaves biCompression at 0, which requests uncompressed pixels.
        static byte* BitmapInfoHeader(byte* bmi, int side)
        {
            new Span<byte>(bmi, 64).Clear();
            *(int*)bmi = 40;                // BITMAPINFOHEADER.biSize
            *(int*)(bmi + 4) = side;        // biWidth
            *(int*)(bmi + 8) = -side;       // biHeight — top-down
            *(short*)(bmi + 12) = 1;        // biPlanes
            *(short*)(bmi + 14) = 32;       // biBitCount
            return bmi;
        }
    }

    /// <summary>
    /// When a dispatcher exists, any number of calls before the queued callback runs raise Changed
    /// only once.
    /// </summary>
    static void NotifyChanged()
    {
        if (s_changePending) return;
        var queue = DispatcherQueue.GetForCurrentThread();
        // Without a dispatcher, each call raises Changed immediately and nothing is coalesced.
        if (queue is null)
        {
            // No dispatcher on this thread — notify directly.
            Changed?.Invoke(null, EventArgs.Empty);
            return;
        }

        s_changePending = true;
        queue.TryEnqueue(DispatcherQueuePriority.Low, static () =>
        {
            // The flag is cleared before invoking, so handlers that cause further changes can
            // queue another notification.
            s_changePending = false;
            Changed?.Invoke(null, EventArgs.Empty);
        });
    }

    /// <summary>
    /// The field order and sizes must follow the native ICONINFO layout; handles are pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int IsIcon;
        public uint HotspotX;
        public uint HotspotY;
        public nint Mask;
        public nint Color;
    }

    [DllImport("user32.dll")]
    private static extern unsafe int GetIconInfo(nint icon, IconInfo* info);

    [DllImport("user32.dll")]
    private static extern int DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    private static extern unsafe int GetDIBits(nint dc, nint bitmap, uint start,
        uint lines, byte* bits, byte* bitsInfo, uint colorUse);

    [DllImport("gdi32.dll")]
    private static extern int DeleteObject(nint handle);

    /// <summary>
    /// LibraryImport uses a source generator, which requires the containing class to be partial.
    /// </summary>
    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int SHDefExtractIconW(string iconFile, int index, uint locationFlags,
        nint* hicon, nint* hiconSmall, uint size);
}
