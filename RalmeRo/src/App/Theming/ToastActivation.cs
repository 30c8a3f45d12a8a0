/*
 * Shows Windows toast notifications from an unpackaged process and routes toast clicks back into
 * the app. RegisterActivator writes per-user registry entries that tie the app identity to a class
 * ID and a launch command, then registers an in-process class factory with COM. When a toast is
 * clicked, COM asks that factory for an ActivationCallback, whose Activate call raises the
 * Activated event with the toast's argument string. ShowToast builds the toast XML, escaping every
 * caller-supplied piece, and ParseQuery reverses the BuildQueryString encoding used for those
 * arguments.
 */
using System.Runtime.InteropServices;
using System.Security;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Microsoft.Win32;

namespace App.Theming;

/// <summary>
/// Toasts for an unpackaged host: an AppUserModelID and a custom COM activator are registered
/// under HKCU so that clicking a toast hands its arguments back to the app through
/// <see cref="Activated"/>. Every registry/COM failure degrades to false — notifications must
/// never take the app down.
/// </summary>
internal static class ToastActivation
{
    public const string Aumid = "TalviNix.RalmeRo";

    public const string ActivatedArgument = "-ToastActivated";

    /// <summary>
    /// Parsed once, when the type is first used. Every registry path, registry value and COM
    /// registration below uses this same class ID.
    /// </summary>
    private static readonly Guid ActivatorClsid = new(Resources2.ResourceKeys.ME());

    /// <summary>Raised with the toast's activation arguments.</summary>
    public static event Action<string>? Activated;

    /// <summary>
    /// The cookie stays zero unless CoRegisterClassObject succeeded, so this can be false even
    /// after RegisterActivator returned true.
    /// </summary>
    public static bool IsRegistered => s_cookie != 0;
    private static uint s_cookie;

    /// <returns>true when the registry entries were written.</returns>
    public static bool RegisterActivator(string appName, string iconPath)
    {
        try
        {
            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException(Resources2.ResourceKeys.lV());
            // The ID is formatted and upper-cased once, so the value written under the AUMID key
            // and the server key path spell it the same way.
            var clsid = ActivatorClsid.ToString(Resources2.ResourceKeys.bk()).ToUpperInvariant();

            // CreateSubKey opens or creates the key under HKCU, so no elevation is needed, and
            // running it again just overwrites the values.
            using (var aumid = Registry.CurrentUser.CreateSubKey(Resources2.ResourceKeys.lv()))
            {
                aumid.SetValue(Resources2.ResourceKeys.lW(), appName);
                aumid.SetValue(Resources2.ResourceKeys.lw(), iconPath);
                aumid.SetValue(Resources2.ResourceKeys.lX(), clsid);
            }
            // The server key's value is built from the current executable path, wrapped in
            // resource strings, so COM knows what to launch for this class ID.
            using (var server = Registry.CurrentUser.CreateSubKey(Resources2.ResourceKeys.lx() + clsid + Resources2.ResourceKeys.lY()))
                server.SetValue(Resources2.ResourceKeys.Ew(), Resources2.ResourceKeys.Lr() + exe + Resources2.ResourceKeys.ly());

            // A static readonly field cannot be passed by ref, so a local copy is used.
            var activatorClsid = ActivatorClsid;
            // Local-server, multiple-use registration keeps the factory available to this process
            // for repeated clicks; the returned cookie goes straight into s_cookie.
            var rc = CoRegisterClassObject(ref activatorClsid, new ComClassFactory(), ClsctxLocalServer,
                RegclsMultipleUse, out s_cookie);
            if (rc < 0) s_cookie = 0; // HRESULT failure: toasts still show, clicks are not delivered
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException
            or SecurityException or InvalidOperationException or COMException)
        {
            return false;
        }
    }

    public static void ShowToast(string title, string message, string arguments,
        IEnumerable<(string, string)> buttons, string tag, string group)
    {
        // Each button tuple's two strings are escaped and wrapped in resource fragments. Concat
        // enumerates the button sequence once.
        var actionsXml = string.Concat(buttons.Select(b =>
            Resources2.ResourceKeys.Vk() + EscapeXml(b.Item1) + Resources2.ResourceKeys.VL()
            + EscapeXml(b.Item2) + Resources2.ResourceKeys.Vl()));
        // With no buttons, a resource string replaces the whole actions wrapper instead of
        // emitting an empty wrapper.
        var xml = Resources2.ResourceKeys.lZ() + EscapeXml(arguments) + Resources2.ResourceKeys.lz()
            + Resources2.ResourceKeys.MA() + EscapeXml(title)
            + Resources2.ResourceKeys.Ma() + EscapeXml(message)
            + Resources2.ResourceKeys.MB()
            + (actionsXml.Length > 0 ? Resources2.ResourceKeys.Mb() + actionsXml + Resources2.ResourceKeys.MC() : Resources2.ResourceKeys.Ew())
            + Resources2.ResourceKeys.Mc();
        var doc = new XmlDocument();
        // LoadXml throws on malformed markup, and nothing here catches it, so the exception
        // reaches the caller.
        doc.LoadXml(xml);
        // Tag and Group together identify the toast, so a later toast with the same pair replaces
        // it.
        var toast = new ToastNotification(doc) { Tag = tag, Group = group };
        ToastNotificationManager.CreateToastNotifier(Resources2.ResourceKeys.MD()).Show(toast);
    }

    /// <summary>Parses a "k1=v1&amp;k2=v2" activation payload back into a dictionary.</summary>
    public static Dictionary<string, string> ParseQuery(string? args)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null payload falls back to a resource string. RemoveEmptyEntries skips runs such as
        // "&&".
        foreach (var part in (args ?? Resources2.ResourceKeys.Ew()).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits the pair, so "a=b=c" yields key "a" and value "b=c".
            var eq = part.IndexOf('=', StringComparison.Ordinal);
            var key = eq < 0 ? part : part[..eq];
            var val = eq < 0 ? Resources2.ResourceKeys.Ew() : Uri.UnescapeDataString(part[(eq + 1)..]);
            // The indexer is used rather than Add, so duplicate keys do not throw and the last one
            // wins: "x=1&x=2" gives x = "2".
            dict[Uri.UnescapeDataString(key)] = val;
        }
        return dict;
    }

    /// <summary>Query-string encoding for activation arguments.</summary>
    public static string BuildQueryString(params (string, string)[] pairs) =>
        string.Join(Resources2.ResourceKeys.Md(), pairs.Select(p =>
            Uri.EscapeDataString(p.Item1) + Resources2.ResourceKeys.lP() + Uri.EscapeDataString(p.Item2)));

    /// <summary>
    /// With no subscribers the arguments are dropped.
    /// </summary>
    private static void OnActivated(string data) => Activated?.Invoke(data);

    /// <summary>
    /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into entities. It returns null for
    /// null input, which falls back to a resource string.
    /// </summary>
    internal static string EscapeXml(string s) => SecurityElement.Escape(s) ?? Resources2.ResourceKeys.Ew();

    // --- COM surface ---------------------------------------------------------------

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("53E31837-6600-4A81-9395-75CFFE746F94")]
    private interface INotificationActivationCallback
    {
        /// <summary>
        /// The method layout has to match the native interface exactly, because COM calls through
        /// the vtable by position.
        /// </summary>
        void Activate(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string invokedArgs,
            nint dataHandle,
            uint dataCount);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000001-0000-0000-C000-000000000046")]
    private interface IClassFactory
    {
        /// <summary>
        /// PreserveSig hands the HRESULT back to COM as a return value instead of turning it into
        /// an exception.
        /// </summary>
        [PreserveSig] int CreateInstance(nint outer, ref Guid iid, out nint instance);
        [PreserveSig] int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    private sealed class ComClassFactory : IClassFactory
    {
        /// <summary>
        /// CLASS_E_NOAGGREGATION, returned when a caller asks to aggregate.
        /// </summary>
        private const int ClassENoAggregation = unchecked((int)0x80040110);

        public int CreateInstance(nint outer, ref Guid iid, out nint instance)
        {
            instance = 0;
            if (outer != 0) return ClassENoAggregation;
            // Each request gets a new callback. The temporary IUnknown reference is released in
            // finally, so the caller holds only the reference added by QueryInterface.
            var punk = Marshal.GetIUnknownForObject(new ActivationCallback());
            try { return Marshal.QueryInterface(punk, in iid, out instance); }
            finally { Marshal.Release(punk); }
        }

        /// <summary>
        /// Lock requests are accepted and ignored; the server lives as long as the process.
        /// </summary>
        public int LockServer(bool fLock) => 0;
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    private sealed class ActivationCallback : INotificationActivationCallback
    {
        /// <summary>
        /// Only invokedArgs is forwarded, and null becomes a resource string. The AUMID and the
        /// dataHandle/dataCount input data are not read.
        /// </summary>
        public void Activate(string appUserModelId, string invokedArgs, nint dataHandle, uint dataCount) =>
            OnActivated(invokedArgs ?? Resources2.ResourceKeys.Ew());
    }

    /// <summary>
    /// Returns an HRESULT; a negative value means failure, which RegisterActivator checks.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(
        ref Guid rclsid,
        [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
        uint dwClsContext,
        uint flags,
        out uint lpdwRegister);

    /// <summary>
    /// CLSCTX_LOCAL_SERVER and REGCLS_MULTIPLEUSE.
    /// </summary>
    private const uint ClsctxLocalServer = 0x4;
    private const uint RegclsMultipleUse = 1;
}
