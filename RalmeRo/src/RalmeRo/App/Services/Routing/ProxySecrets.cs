namespace RalmeRo.App.Services.Routing;

/// <summary>
/// Carrier of the sensitive fields used by proxy kinds, held in
/// <see cref="ProxySecretStore"/> rather than persisted in plaintext
/// <c>settings.json</c> with the profiles.
/// </summary>
public sealed record ProxySecrets(
    string? Password = null,
    string? PrivateKey = null,
    string? PresharedKey = null,
    string? Uuid = null)
{
    /// <summary>
    /// Shared empty instance; records compare by value, so a fresh empty instance still equals this
    /// one.
    /// </summary>
    public static ProxySecrets None { get; } = new();

    /// <summary>
    /// Null and empty string both count as absent, so a set holding only empty strings is empty.
    /// </summary>
    public bool IsEmpty
        => string.IsNullOrEmpty(Password) && string.IsNullOrEmpty(PrivateKey) && string.IsNullOrEmpty(PresharedKey) && string.IsNullOrEmpty(Uuid);
}
