namespace RalmeRo.App.Services;

/// <summary>Product-event names of a plugin switched on or off.</summary>
public static class AnalyticsEvents
{
    public const string PluginToggled = "plugin_toggled";
}

public static class AnalyticsParams
{
    public const string Plugin = "plugin", State = "state", StateOn = "on", StateOff = "off";
}
