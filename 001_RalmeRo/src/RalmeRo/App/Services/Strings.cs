using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Windows.ApplicationModel.Resources;

namespace RalmeRo.App.Services;

public static class Strings
{
    private static readonly ResourceLoader? Loader = Create();

    /// <summary>
    /// Returns the fallback, or the key itself, when the loader is missing, throws, or gives an
    /// empty string, so callers always get non-null text.
    /// </summary>
    public static string Get(string key, string? fallback = null)
    {
        if (Loader is not null)
        {
            try
            {
                string value = Loader.GetString(key.Replace('.', '/'));
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            catch (Exception ex) when (ex is ArgumentException or COMException)
            {
            }
        }
        return fallback ?? key;
    }

    public static string Localize(string key) => Get(key);

    /// <summary>
    /// The localized text is the format pattern, so its placeholders must match args.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// A null loader makes every lookup fall back instead of failing at type initialization.
    /// </summary>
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
