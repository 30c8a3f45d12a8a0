namespace App.Theming;

/// <summary>Names of the client's files under LocalApplicationData.</summary>
internal static class Constants
{
    /// <summary>The folder of settings.json (AppSettings.DefaultPath).</summary>
    public const string SettingsFolder = "GreenTunnel";
    public const string ProxySecretsFileName = "proxy-secrets.dat";
}
