/*
 * Picks the app's display language, stores the user's choice as a tag in a text file under local
 * app data, and otherwise falls back to the OS language preferences. ApplyAtStartup loads the
 * saved choice into Selected, then sets both the Windows App SDK language override and the .NET UI
 * culture. Current prefers Selected and otherwise uses SystemResolved, which runs each OS language
 * tag through Match until one maps onto All. Save only writes or deletes the file and leaves
 * Selected unchanged, so a new choice takes effect at the next ApplyAtStartup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Windows.Globalization;
using Microsoft.UI.Xaml;
using Windows.System.UserProfile;

namespace RalmeRo.App.Services;

public static class AppLanguage
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeRo",
        "language.txt");

    public static AppLanguageInfo Selected { get; private set; }
    /// <summary>
    /// Current cannot be null while All is non-empty, because SystemResolved ends with All[0].
    /// </summary>
    public static AppLanguageInfo Current => Selected ?? SystemResolved;
    public static FlowDirection FlowDirection => Current.RightToLeft
        ? FlowDirection.RightToLeft
        : FlowDirection.LeftToRight;

    public static AppLanguageInfo SystemResolved
    {
        get
        {
            try
            {
                // Tags are tried in the user's order and the first supported one wins; for
                // ["de-AT", "en-US"], "de-AT" has no exact entry but its primary subtag "de"
                // matches Deutsch.
                foreach (string tag in GlobalizationPreferences.Languages)
                {
                    AppLanguageInfo match = Match(tag);
                    if (match != null)
                        return match;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }

            // Reached when no preference matches or the COM call fails; All[0] is English.
            return All[0];
        }
    }

    public static void ApplyAtStartup()
    {
        // Null when the file is missing, unreadable, or holds a tag that is not in All.
        Selected = ReadChoice();
        try
        {
            // This drives Windows App SDK resource lookup, while the culture below drives .NET
            // formatting, so both are set. With no saved choice, the empty override clears any
            // earlier one, so resources follow the system languages.
            ApplicationLanguages.PrimaryLanguageOverride = Selected?.Tag ?? string.Empty;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            || ex is ArgumentException
            || ex is InvalidOperationException)
        {
        }
        // With no saved choice the .NET culture stays at the system default.
        if (Selected == null)
            return;

        try
        {
            // An unknown tag throws CultureNotFoundException, which is swallowed; .NET formatting
            // then keeps the system culture even though the resource override was set above.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(Selected.Tag);
            // The default only affects threads created later, so the calling thread is set
            // explicitly as well.
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture;
        }
        catch (CultureNotFoundException)
        {
        }
    }

    public static void Save(AppLanguageInfo language)
    {
        try
        {
            // Null means follow the system; File.Delete does not throw when the file is absent.
            if (language == null)
                File.Delete(FilePath);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, language.Tag);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    public static AppLanguageInfo ReadChoice()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Trim drops a trailing newline or spaces, so an edited file still matches.
                string tag = File.ReadAllText(FilePath).Trim();
                return All.FirstOrDefault(c => string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }

        return null;
    }

    public static AppLanguageInfo Match(string tag)
    {
        AppLanguageInfo exact = All.FirstOrDefault(c =>
            string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;

        // For "zh-Hant-HK" the parts are zh, Hant, HK, so it maps to zh-TW; "zh-SG" has no
        // traditional marker and maps to zh-CN.
        string[] parts = tag.Split('-');
        string language = parts[0].ToLowerInvariant();
        if (language == "zh")
        {
            bool traditional = parts.Skip(1).Any(p =>
                p.Equals("hant", StringComparison.OrdinalIgnoreCase)
                || p.Equals("tw", StringComparison.OrdinalIgnoreCase)
                || p.Equals("hk", StringComparison.OrdinalIgnoreCase)
                || p.Equals("mo", StringComparison.OrdinalIgnoreCase));
            return All.FirstOrDefault(c => c.Tag == (traditional ? "zh-TW" : "zh-CN"));
        }

        // Compares primary subtags only, so "pt-PT" maps to pt-BR; the earliest entry in All wins,
        // and the result is null when nothing matches.
        return All.FirstOrDefault(c =>
            string.Equals(c.Tag.Split('-')[0], language, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Order matters: index 0 is the system fallback, and primary-subtag matching returns the first
    /// hit.
    /// </summary>
    public static IReadOnlyList<AppLanguageInfo> All { get; } = new[]
    {
        new AppLanguageInfo("en", "English", false),
        new AppLanguageInfo("hi", "हिन्दी", false),
        new AppLanguageInfo("zh-CN", "简体中文", false),
        new AppLanguageInfo("zh-TW", "繁體中文", false),
        new AppLanguageInfo("tr", "Türkçe", false),
        new AppLanguageInfo("ru", "Русский", false),
        new AppLanguageInfo("nl", "Nederlands", false),
        new AppLanguageInfo("de", "Deutsch", false),
        new AppLanguageInfo("fr", "Français", false),
        new AppLanguageInfo("es", "Español", false),
        new AppLanguageInfo("pt-BR", "Português", false),
        new AppLanguageInfo("ar", "العربية", true),
        new AppLanguageInfo("fa", "فارسی", true),
        new AppLanguageInfo("lang-a", "Language A", true),
        new AppLanguageInfo("it", "Italiano", false),
        new AppLanguageInfo("ko", "한국어", false),
        new AppLanguageInfo("ja", "日本語", false),
        new AppLanguageInfo("lang-b", "Language B", true),
        new AppLanguageInfo("lang-c", "Language C", false),
        new AppLanguageInfo("lang-d", "Language D", false),
        new AppLanguageInfo("lang-e", "Language E", false),
    };
}
