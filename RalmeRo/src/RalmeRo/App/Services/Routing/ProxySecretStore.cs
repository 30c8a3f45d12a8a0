/*
 * Keeps per-card proxy credentials in one file encrypted with DPAPI plus fixed entropy, read into
 * an in-memory map the first time any member needs it. Get, Set, Remove and Prune all work on that
 * one cached map. Set and Prune change it in place and then rewrite the whole file, or delete the
 * file once the map is empty. Read failures load as an empty map and write failures are swallowed,
 * so the cache can hold changes the file lacks.
 */
using System.Text.Json;
using App.Theming;
using RalmeRo.App.Services.Account;

namespace RalmeRo.App.Services.Routing;

/// <summary>
/// The authentication a remote proxy server needs, kept per server card in a DPAPI-protected
/// JSON file of its own. Deleting the file puts every server back at "no authentication required".
/// </summary>
public sealed class ProxySecretStore(string? path = null)
{
    /// <summary>
    /// The same bytes go to Protect and Unprotect, so the file only reads back with this exact
    /// value.
    /// </summary>
    private static readonly byte[] Entropy = "RalmeRo.proxy-secrets.v1"u8.ToArray();

    /// <summary>
    /// Stays null until the first Load; after that the file is not reread, so outside edits go
    /// unseen by this instance.
    /// </summary>
    private Dictionary<string, ProxySecrets>? _cache;

    /// <summary>The file the secrets are kept in.</summary>
    public string FilePath { get; } = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Constants.SettingsFolder, Constants.ProxySecretsFileName);

    /// <summary>The secrets held for one server's card, or <see cref="ProxySecrets.None"/>.</summary>
    public ProxySecrets Get(string id) =>
        Load().TryGetValue(id, out var secrets) ? secrets : ProxySecrets.None;

    /// <summary>Stores secrets for one server's card. <see cref="ProxySecrets.IsEmpty"/> removes it.</summary>
    public void Set(string id, ProxySecrets secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);

        var map = Load();
        if (secrets.IsEmpty)
        {
            // Removing an id that is not stored returns without touching the file.
            if (!map.Remove(id)) return;
        }
        else
        {
            map[id] = secrets;
        }
        Save(map);
    }

    /// <summary>Drops one.</summary>
    public void Remove(string id) => Set(id, ProxySecrets.None);

    /// <summary>
    /// Drops every secret whose card is not among <paramref name="keep"/>.
    /// </summary>
    public void Prune(IEnumerable<string> keep)
    {
        // The set uses ordinal comparison, like the map, so ids differing only in case count as
        // different cards.
        var ids = keep.ToHashSet(StringComparer.Ordinal);
        var map = Load();
        var stale = map.Keys.Where(id => !ids.Contains(id)).ToList();
        // Nothing stale means no rewrite of the file.
        if (stale.Count == 0) return;

        foreach (var id in stale)
            map.Remove(id);
        Save(map);
    }

    private Dictionary<string, ProxySecrets> Load()
    {
        // The cached map is returned even when it came from a failed read.
        if (_cache is not null) return _cache;

        var map = new Dictionary<string, ProxySecrets>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(FilePath))
            {
                using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(
                    Dpapi.Unprotect(File.ReadAllBytes(FilePath), Entropy)));
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var entry in doc.RootElement.EnumerateObject())
                    {
                        // Non-object entries are skipped, and non-string fields read as null.
                        if (entry.Value.ValueKind != JsonValueKind.Object) continue;

                        var secrets = new ProxySecrets(
                            Read(entry.Value, "password"), Read(entry.Value, "key"),
                            Read(entry.Value, "psk"), Read(entry.Value, "uuid"));
                        // An entry with no usable field is left out, so it vanishes from the file
                        // at the next Save.
                        if (!secrets.IsEmpty) map[entry.Name] = secrets;
                    }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or JsonException or DpapiException or PlatformNotSupportedException)
        {
            // An unreadable file is treated as empty; what it had stops applying.
        }

        // The map is cached even after a failed read, so the next Save replaces the unreadable
        // file with only what was set since.
        _cache = map;
        return map;
    }

    private void Save(Dictionary<string, ProxySecrets> map)
    {
        try
        {
            // An empty map deletes the file instead of writing an empty object.
            if (map.Count == 0)
            {
                File.Delete(FilePath);
                return;
            }

            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                foreach (var (id, secrets) in map)
                {
                    // Each card id becomes a property name. Its four fields are written only when
                    // non-empty, so null and "" both reload as null.
                    writer.WriteStartObject(id);
                    Write(writer, "password", secrets.Password);
                    Write(writer, "key", secrets.PrivateKey);
                    Write(writer, "psk", secrets.PresharedKey);
                    Write(writer, "uuid", secrets.Uuid);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }

            var bytes = Dpapi.Protect(buffer.ToArray(), Entropy);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The data is written to a side file and moved over the target, so a write that fails
            // partway leaves the previous file intact.
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or DpapiException or PlatformNotSupportedException)
        {
            // Not stored; the cached copy still holds it.
        }
    }

    private static string? Read(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static void Write(Utf8JsonWriter writer, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value)) writer.WriteString(name, value);
    }
}
