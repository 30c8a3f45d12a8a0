/*
 * Looks up localized UI text through one ResourceLoader created when the type loads. The key
 * constants hold their own names as values. Get turns dots into slashes and returns the resource
 * when it is non-empty. Otherwise it returns the caller's fallback or the key itself, so loader
 * argument or COM errors and a missing loader never surface to callers.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Windows.ApplicationModel.Resources;

namespace RalmeRo.App.Services;

public static class Strings
{
    /// <summary>
    /// Null when creation fails with a COM or missing-file error; every Get then returns the
    /// fallback or the key.
    /// </summary>
    private static readonly ResourceLoader? Loader = Create();

    // Keys of Strings/en-US/Resources.resw, each named as its entry.
    public const string KeyFlowKindDesync = nameof(KeyFlowKindDesync);
    public const string KeyFlowKindDirect = nameof(KeyFlowKindDirect);
    public const string KeyFlowKindBlocked = nameof(KeyFlowKindBlocked);
    public const string KeyFlowKindError = nameof(KeyFlowKindError);
    public const string KeyFlowExplainDesync = nameof(KeyFlowExplainDesync);
    public const string KeyFlowExplainDirect = nameof(KeyFlowExplainDirect);
    public const string KeyFlowExplainBlocked = nameof(KeyFlowExplainBlocked);
    public const string KeyFlowExplainError = nameof(KeyFlowExplainError);
    public const string RequesterAnyProto = nameof(RequesterAnyProto);
    public const string RequesterTcp = nameof(RequesterTcp);
    public const string RequesterUdp = nameof(RequesterUdp);
    public const string RequesterSortNewest = nameof(RequesterSortNewest);
    public const string RequesterSortTraffic = nameof(RequesterSortTraffic);
    public const string RequesterSortName = nameof(RequesterSortName);
    public const string RequesterLive = nameof(RequesterLive);
    public const string RequesterPaused = nameof(RequesterPaused);
    public const string RequesterUpdated = nameof(RequesterUpdated);
    public const string RequesterFilters = nameof(RequesterFilters);
    public const string RequesterHideFilters = nameof(RequesterHideFilters);
    public const string RequesterFilteringBy = nameof(RequesterFilteringBy);
    public const string RequesterApp = nameof(RequesterApp);
    public const string RequesterDomain = nameof(RequesterDomain);
    public const string CommonStart = nameof(CommonStart);
    public const string CommonPause = nameof(CommonPause);

    /// <summary>
    /// Each access calls Get again; nothing is cached here.
    /// </summary>
    public static string PipeServerFailed => Get("PipeServerFailed");
    public static string Disconnected => Get("Disconnected");
    public static string ServiceNotRunning => Get("ServiceNotRunning");
    public static string Unknown => Get("Unknown");

    public static string Get(string key, string? fallback = null)
    {
        if (Loader is not null)
        {
            try
            {
                // Dots map to slashes for resource paths: "ShareSheet.Title" is looked up as
                // "ShareSheet/Title".
                string value = Loader.GetString(key.Replace('.', '/'));
                // An empty value counts as missing and falls through to the fallback.
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            catch (Exception ex) when (ex is ArgumentException or COMException)
            {
            }
        }
        // With no fallback, the key itself is returned, so a missing entry shows its key rather
        // than an empty string.
        return fallback ?? key;
    }

    public static string Localize(string key) => Get(key);

    /// <summary>
    /// The localized string is used as the format pattern; when lookup fails, the key becomes the
    /// pattern.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    private static ResourceLoader? Create()
    {
        try
        {
            return new ResourceLoader();
        }
        catch (Exception ex) when (ex is COMException or FileNotFoundException)
        {
            return null;
        }
    }
}
