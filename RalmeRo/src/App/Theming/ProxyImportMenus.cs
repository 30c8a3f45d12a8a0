using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Routing;
using RalmeRo.Contracts;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace App.Theming;

/// <summary>
/// The import menu of the route page and the proxy editor: a proxy link or a WireGuard config from
/// the clipboard (as text, or a picture of its QR code), or the QR code in an image file. The text
/// goes through the service's outbound parse; a readable outbound comes back as a new profile with
/// its secrets and the imported text, anything else as a string key.
/// </summary>
internal static class ProxyImportMenus
{
    /// <summary>The tooltip of the button that opens the menu.</summary>
    public static string GetToggleLabel(bool tunnel) => Strings.Get(tunnel ? "import.tunnelTip" : "import.proxyTip");

    public static MenuFlyout BuildImportMenu(Button anchor, bool tunnel,
        Action<ProxyProfile, ProxySecrets, string> onImported, Action<string> onError)
    {
        var paste = new MenuFlyoutItem { Text = Strings.Get(tunnel ? "import.clipboardConfig" : "import.clipboardLink"), Icon = new FontIcon { Glyph = "\uE77F" } };
        paste.Click += async (_, _) => await RunAsync(anchor, ReadClipboardAsync, onImported, onError);
        var image = new MenuFlyoutItem { Text = Strings.Get("import.qrImage"), Icon = new FontIcon { Glyph = "\uE8B9" } };
        image.Click += async (_, _) => await RunAsync(anchor, PickQrImageAsync, onImported, onError);
        var menu = new MenuFlyout();
        menu.Items.Add(paste);
        menu.Items.Add(image);
        return menu;
    }

    /// <summary>The profile a parse reply carries, or null with the key of what went wrong: the
    /// core's parse error, the service's error, or an outbound type this app cannot edit.</summary>
    internal static (ProxyProfile Profile, ProxySecrets Secrets)? ReadParseReply(PipeMessage reply, out string errorKey)
    {
        errorKey = "";
        var error = reply is ErrorMessage failed ? failed.Error.Message : "";
        if (reply is OutboundParseMessage parsed && RouteConfig.TryParseResult(parsed.Result, out var outbound, out error)
            && RouteConfig.FromParsed(outbound) is { } imported)
            return imported;
        errorKey = RouteConfig.ImportErrorKey(error);
        return null;
    }

    /// <summary>Reads the text (null when the user cancelled), parses it and reports the outcome. The
    /// button stays disabled meanwhile so one import runs at a time.</summary>
    private static async Task RunAsync(Button anchor, Func<Task<string?>> read,
        Action<ProxyProfile, ProxySecrets, string> onImported, Action<string> onError)
    {
        anchor.IsEnabled = false;
        try
        {
            string? text;
            // A busy clipboard or an unreadable image counts as nothing read.
            try { text = await read(); }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException or ArgumentException) { text = ""; }
            if (text is null) return;
            if (RalmeRo.App.App.Current?.Service is not { } service)
            {
                onError("ServiceNotRunning");
                return;
            }
            PipeMessage reply;
            try { reply = await service.OutboundParseAsync(text.Trim()); }
            catch (Exception ex) when (ex is IOException or TimeoutException)
            {
                onError("ServiceNotRunning");
                return;
            }
            if (ReadParseReply(reply, out var key) is { } imported)
                onImported(imported.Profile, imported.Secrets, text);
            else
                onError(key);
        }
        finally
        {
            anchor.IsEnabled = true;
        }
    }

    private static async Task<string?> ReadClipboardAsync()
    {
        var view = Clipboard.GetContent();
        if (view.Contains(StandardDataFormats.Text))
            return await view.GetTextAsync();
        if (!view.Contains(StandardDataFormats.Bitmap))
            return "";
        using var stream = await (await view.GetBitmapAsync()).OpenReadAsync();
        return await BarcodeDecoder.DecodeFileAsync(stream) ?? "";
    }

    private static async Task<string?> PickQrImageAsync()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" })
            picker.FileTypeFilter.Add(type);
        // A desktop app ties the picker to its window; 0 when there is none.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, RalmeRo.App.App.Current?.WindowHandle ?? 0);
        if (await picker.PickSingleFileAsync() is not { } file)
            return null;
        using var stream = await file.OpenReadAsync();
        return await BarcodeDecoder.DecodeFileAsync(stream) ?? "";
    }
}
