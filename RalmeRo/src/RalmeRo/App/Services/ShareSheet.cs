/*
 * Shares a fixed localized message. It logs the request, then tries the Windows share UI for the
 * app's window. If that fails, it puts the text on the clipboard and calls the copied callback
 * only when that copy succeeds.
 */
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;

namespace RalmeRo.App.Services;

public static class ShareSheet
{
    /// <summary>
    /// Window whose DataTransferManager already has OnDataRequested attached, so repeated shares on
    /// one window don't add the handler twice.
    /// </summary>
    private static nint s_registeredWindow;

    public static void Share(string source, Action copied)
    {
        ArgumentNullException.ThrowIfNull(copied);

        Analytics.Log(Analytics.Events.ShareInvoked, (Analytics.P.Source, source));

        nint window = App.Current?.WindowHandle ?? 0;
        // A zero handle, from no current app or window, goes straight to the clipboard.
        if (window != 0 && TryShowUi(window))
            return;
        if (TryCopyToClipboard())
            copied();
    }

    private static bool TryShowUi(nint window)
    {
        try
        {
            if (s_registeredWindow != window)
            {
                DataTransferManagerInterop.GetForWindow(window).DataRequested += OnDataRequested;
                s_registeredWindow = window;
            }
            DataTransferManagerInterop.ShowShareUIForWindow(window);
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // Any listed interop failure falls back to the clipboard; if only ShowShareUIForWindow
            // threw, the window stays recorded as registered.
            return false;
        }
    }

    private static void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs e)
    {
        // Fills the package requested by the share UI with the same body text used by the
        // clipboard fallback, plus a title.
        DataPackage data = e.Request.Data;
        data.Properties.Title = Strings.Get("ShareSheet.Title");
        data.SetText(Strings.Get("ShareSheet.Body"));
    }

    private static bool TryCopyToClipboard()
    {
        try
        {
            var package = new DataPackage();
            package.SetText(Strings.Get("ShareSheet.Body"));
            Clipboard.SetContent(package);
            return true;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
