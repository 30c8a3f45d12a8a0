using System.Text.Json.Nodes;

namespace RalmeRo.App.Services.Account;

/// <summary>
/// The free/paid boundary: whether Premium selectability is locked, and
/// removing the engine config's record of Premium use while it is.
/// </summary>
public static class PremiumGate
{
    // The documented `source` values an app sends from the surface that
    // opened the site; one spelling app-wide, so a misspelling can't
    // silently degrade to the default
    public const string SourceSettings = "settings";
    /// <summary>
    /// These values are compared as exact strings, so changing a spelling changes what is sent.
    /// </summary>
    public const string SourceRoute = "route";
    public const string SourceAppFilter = "requester_app_filter";

    // nav (the account shortcut), link (a link), auto (automatic flows)
    public const string SourceNav = "nav";
    public const string SourceLink = "link";
    public const string SourceAuto = "auto";

    /// <summary>
    /// Whether Premium selectability is locked: the feature is enabled, the
    /// backend configured, the status known and not active.
    /// <paramref name="forced"/>, when set, is the deterministic override.
    /// </summary>
    public static bool IsLocked(bool premiumEnabled, bool configured, bool known, bool active,
        bool? forced = null) =>
        forced is { } value
            ? !value
            : premiumEnabled && configured && known && !active;

    /// <summary>
    /// Removes the engine config's record of Premium use while locked, so a
    /// restart cannot keep serving removed entitlement. Unlocked, or without
    /// the section, the config is left as it was.
    /// </summary>
    /// <returns>Whether the config was changed; callers then restart the
    /// engine.</returns>
    public static bool ApplyToEngineConfig(JsonObject config, bool locked)
    {
        ArgumentNullException.ThrowIfNull(config);

        // the record lives under the proxy-testing section; unlocked (or
        // section absent), the engine's own shape stands
        if (!locked || config[Resources2.ResourceKeys.aK()] is not JsonObject section)
        {
            return false;
        }

        var changed = false;
        // Only a non-null value counts as a change; a value already null leaves changed false and
        // avoids a needless restart.
        if (section[Resources2.ResourceKeys.nm()] is not null)
        {
            // the record of Premium use, gone …
            section[Resources2.ResourceKeys.nm()] = null;
            changed = true;
        }

        // Remove returns false when the key is absent, so a missing entry causes no change.
        if (section.Remove(Resources2.ResourceKeys.aL()))
        {
            // … and the related entry with it
            changed = true;
        }

        // True means at least one of the two edits was made.
        return changed;
    }
}
