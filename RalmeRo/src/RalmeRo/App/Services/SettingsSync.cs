/*
 * Builds the engine configuration from the app settings and passes it through the premium gate,
 * using the current lock state. It then sends the result to the service, but only while the client
 * is connected. The gate is skipped when no lock callback is given, since the lock then counts as
 * off.
 */
using System.Text.Json.Nodes;
using RalmeRo.App.Services.Account;
using RalmeRo.App.Services.Routing;
using RalmeRo.Contracts;

namespace RalmeRo.App.Services;

public sealed class SettingsSync(ServiceClient client, AppSettings settings, Func<bool>? isLocked = null)
{
    public JsonObject BuildConfig()
    {
        var config = settings.BuildEngineConfig();
        PremiumGate.ApplyToEngineConfig(config, isLocked?.Invoke() ?? false);
        return config;
    }

    /// <summary>
    /// Reads the settings config without the premium gate, so the gate does not affect this check.
    /// </summary>
    public bool HasRoute => settings.BuildEngineConfig().ContainsKey(EngineConfigKeys.Route);

    public async Task<ConfigAppliedMessage?> PushAsync(CancellationToken ct = default)
    {
        // Returns null when disconnected, on I/O or timeout errors, or when the reply is not a
        // ConfigAppliedMessage.
        if (!client.IsConnected)
            return null;
        try
        {
            return await client.SetConfigAsync(BuildConfig(), ct) as ConfigAppliedMessage;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            return null;
        }
    }
}
