namespace App.Theming;

/// <summary>Names of the client's files under LocalApplicationData.</summary>
internal static class Constants
{
    /// <summary>The folder of settings.json (AppSettings.DefaultPath).</summary>
    public static readonly string SettingsFolder =
        Path.GetFileName(Path.GetDirectoryName(RalmeRo.App.Services.AppSettings.DefaultPath))!;
    public const string ProxySecretsFileName = "proxy-secrets.dat";
}
