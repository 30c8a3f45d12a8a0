using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Theming;
using RalmeRo.App.Services.Domains;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.Services.Routing;
using RalmeRo.App.ViewModels;
using RalmeRo.Contracts;

namespace RalmeRo.App.Services;

/// <summary>
/// The user's configuration: DNS provider, desynchronization technique, domain lists, blocked apps,
/// host overrides, proxy profiles and routing rules. Persisted as JSON under
/// <c>%LocalAppData%\GreenTunnel\settings.json</c> and saved on every change.
/// </summary>
public sealed class AppSettings : ObservableObject
{
    /// <summary>
    /// Must stay in canonical form (sorted keys, no spaces) because IsDefaultTechnique compares the
    /// stored string to it with ==.
    /// </summary>
    public const string DefaultStepsJson = """[{"op":"tlsrec","pos":"sni+1"}]""";

    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public const int DefaultPauseMinutes = 15;

    /// <summary>
    /// 0 means "until turned back on". A loaded or assigned value outside this list is rejected, so
    /// PauseChoiceText only sees these numbers.
    /// </summary>
    public static IReadOnlyList<int> PauseChoices { get; } = [5, 15, 30, 60, 120, 0];

    private readonly string _path;
    private readonly List<ProxyProfile> _proxies;
    private readonly List<RouteRule> _routeRules;
    private List<HostEntry> _hosts;
    private List<string> _blockApps;
    private string? _activeRouteId;
    private string? _dnsProviderId;
    private bool _bypassAll,
        _blockQuic;
    private string _stepsJson;
    /// <summary>
    /// While true, Save does nothing. This stops list events and setters fired during construction
    /// or bulk adds from writing the file or raising Changed.
    /// </summary>
    private bool _loading;
    private int _pauseMinutes;
    private bool _alertsUnreachable;
    private bool _debugLog;
    private bool _requesterLog;

    /// <summary>
    /// Number of entries the engine's flight recorder keeps when the requester log is on.
    /// </summary>
    public const int FlowlogCapacity = 2000;

    private AppSettings(string path, SettingsData data, ProxySecretStore secrets)
    {
        // Raised before the list handlers are attached and cleared only at the end, so nothing
        // below can trigger a save of half-built state.
        _loading = true;
        _path = path;
        Secrets = secrets;
        // Unusable and null profiles are dropped, and duplicate ids keep only the first
        // occurrence, because lookups by id elsewhere assume ids are unique.
        _proxies = (data.Proxies ?? []).Where(p => p is not null && p.IsUsable).DistinctBy(p => p.Id, StringComparer.Ordinal).ToList();
        // An active route that points at a profile dropped above falls back to direct.
        _activeRouteId = _proxies.Any(p => p.Id == data.ActiveRouteId) ? data.ActiveRouteId : null;
        _routeRules = (data.RouteRules ?? []).Where(r => r is not null && r.Id.Length > 0).ToList();
        // Runs after filtering so that secrets belonging to discarded profiles are removed too.
        secrets.Prune(_proxies.Select(p => p.Id));
        _dnsProviderId = DnsProvider.All.Any(p => p.Id == data.DnsProviderId) ? data.DnsProviderId : null;
        _bypassAll = data.BypassAll;
        _blockQuic = data.BlockQuic;
        // A missing or non-array stored technique falls back to the default rather than failing
        // the load.
        _stepsJson = CanonicalSteps(data.StepsJson) ?? DefaultStepsJson;
        _pauseMinutes = PauseChoices.Contains(data.PauseMinutes) ? data.PauseMinutes : DefaultPauseMinutes;
        _alertsUnreachable = data.AlertsUnreachable;
        _debugLog = data.DebugLog;
        _requesterLog = data.RequesterLog;

        DesyncList = new(Clean(data.DesyncList));
        // Capped at 10000 to match BlockListFull. Extra entries in the file are silently dropped.
        BlockList = new(Clean(data.BlockList).Take(10000));
        AllowList = new(Clean(data.AllowList));
        _hosts = HostsRules.Clean(data.Hosts);
        _blockApps = AppBlockList.Clean(data.BlockApps);
        // Handlers are attached only after the lists are filled, so the initial contents never
        // trigger a save.
        foreach (var list in new ObservableCollection<string>[] { DesyncList, BlockList, AllowList })
            list.CollectionChanged += OnListChanged;
        _loading = false;
    }

    public event EventHandler? Changed;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GreenTunnel", "settings.json");

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file. Any of these yields default
    /// settings, and the next save overwrites the file.
    /// </summary>
    public static AppSettings Load(string? path = null, ProxySecretStore? secrets = null)
    {
        path ??= DefaultPath;
        SettingsData? data = null;
        try
        {
            if (File.Exists(path))
                data = JsonSerializer.Deserialize(File.ReadAllText(path), SettingsJsonContext.Default.SettingsData);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        // Without a supplied store, a new ProxySecretStore is built with a null argument.
        return new(path, data ?? new(), secrets ?? new(null));
    }

    /// <summary>Id of the chosen <see cref="DnsProvider"/>; null = none.</summary>
    public string? DnsProviderId
    {
        get => _dnsProviderId;
        set
        {
            // SelectedProviders depends on the chosen id, so it is re-announced as well.
            if (SetProperty(ref _dnsProviderId, value, nameof(DnsProviderId)))
            {
                OnPropertyChanged(nameof(SelectedProviders));
                Save();
            }
        }
    }

    /// <summary>Desynchronizes all TLS traffic; off, only the desync list.</summary>
    public bool BypassAll
    {
        get => _bypassAll;
        set { if (SetProperty(ref _bypassAll, value, nameof(BypassAll))) Save(); }
    }

    /// <summary>Block outgoing QUIC so apps fall back to TCP.</summary>
    public bool BlockQuic
    {
        get => _blockQuic;
        set { if (SetProperty(ref _blockQuic, value, nameof(BlockQuic))) Save(); }
    }

    /// <summary>The desynchronization technique as the engine's <c>steps</c> JSON array; <see cref="DefaultStepsJson"/> by default.
    /// Only canonical JSON is stored; input that is not a JSON array is ignored.</summary>
    public string StepsJson
    {
        get => _stepsJson;
        set
        {
            // Invalid input is ignored without notice, so the stored value is always parseable as
            // a JSON array.
            if (CanonicalSteps(value) is not { } canonical)
                return;
            // The comparison uses the canonical text, so re-entering the same steps with different
            // key order or spacing is a no-op.
            if (SetProperty(ref _stepsJson, canonical, nameof(StepsJson)))
            {
                OnPropertyChanged(nameof(IsDefaultTechnique));
                OnPropertyChanged(nameof(TechniqueDescription));
                Save();
            }
        }
    }

    /// <summary>The technique is the default one (the picker checks this entry).</summary>
    public bool IsDefaultTechnique => _stepsJson == DefaultStepsJson;

    /// <summary>"Pause for..." choice: <c>0</c> = until you turn it back on.</summary>
    public int PauseMinutes
    {
        get => _pauseMinutes;
        set
        {
            if (!PauseChoices.Contains(value))
                return;
            if (SetProperty(ref _pauseMinutes, value, nameof(PauseMinutes)))
            {
                OnPropertyChanged(nameof(PauseActionText));
                // notify is false because the pause length does not change the engine config, so
                // Changed listeners are not woken.
                Save(notify: false);
            }
        }
    }

    /// <summary>Show a notification when the chosen DNS provider cannot be reached.</summary>
    public bool AlertsUnreachable
    {
        get => _alertsUnreachable;
        // A UI-only preference, so no Changed event is raised.
        set { if (SetProperty(ref _alertsUnreachable, value, nameof(AlertsUnreachable))) Save(notify: false); }
    }

    /// <summary>Turn on the engine's diagnostic log.</summary>
    public bool DebugLog
    {
        get => _debugLog;
        set { if (SetProperty(ref _debugLog, value, nameof(DebugLog))) Save(); }
    }

    /// <summary>Record each connection's requester into the engine's flight recorder (bounded).</summary>
    public bool RequesterLog
    {
        get => _requesterLog;
        set { if (SetProperty(ref _requesterLog, value, nameof(RequesterLog))) Save(); }
    }

    /// <summary>Config JSON for the engine's flight recorder: enabled with <see cref="FlowlogCapacity"/> entries, or disabled.</summary>
    public static JsonObject FlowlogConfig(bool on) => on
        ? new()
        {
            ["enabled"] = true,
            ["capacity"] = FlowlogCapacity,
        }
        : new() { ["enabled"] = false };

    /// <summary>
    /// Any other value maps to a resource key like Pause_Item_5Min. A minutes value without a
    /// matching resource key gets whatever Strings.Get returns for it.
    /// </summary>
    public static string PauseChoiceText(int minutes) => Strings.Get(minutes switch
    {
        0 => "Pause_Action_Manual",
        60 => "Pause_Item_OneHour",
        120 => "Pause_Item_TwoHours",
        _ => $"Pause_Item_{minutes}Min",
    });

    public string PauseActionText =>
        _pauseMinutes == 0 ? Strings.Get("Pause_Action_Manual") : Strings.Format("Pause_Action_Timed", PauseChoiceText(_pauseMinutes));

    public string TechniqueDescription => TechniqueText.Describe(_stepsJson);

    public ObservableCollection<string> DesyncList { get; }
    public RangeObservableCollection<string> BlockList { get; }
    /// <summary>
    /// Same cap as the load-time Take(10000).
    /// </summary>
    public bool BlockListFull => BlockList.Count >= 10000;
    public ObservableCollection<string> AllowList { get; }

    /// <summary>Executables on the block-by-app list.</summary>
    public IReadOnlyList<string> BlockedApps => _blockApps;

    public bool IsAppBlocked(string app) => AppBlockList.Contains(_blockApps, app);
    /// <summary>
    /// At most 512 apps. SetAppBlocked refuses to add past this.
    /// </summary>
    public bool BlockedAppsFull => _blockApps.Count >= AppBlockList.MaxEntries;

    /// <summary>Adds or removes an executable from the block-by-app list. Returns false when there is nothing to apply
    /// (an invalid id, a no-op, or a full list).</summary>
    public bool SetAppBlocked(string app, bool blocked)
    {
        // The no-op check uses the cleaned id, so differently written forms of an already-listed
        // app return false.
        if (AppBlockList.CleanId(app) is not { } id || IsAppBlocked(id) == blocked)
            return false;
        if (blocked && BlockedAppsFull)
            return false;
        List<string> next = blocked
            ? [.. _blockApps, id]
            : [.. _blockApps.Where(a => !string.Equals(a, id, StringComparison.OrdinalIgnoreCase))];
        // Re-cleaned after every change so the stored list keeps AppBlockList's normalized form.
        _blockApps = AppBlockList.Clean(next);
        OnPropertyChanged(nameof(BlockedApps));
        Save();
        return true;
    }

    /// <summary>Local DNS override entries, re-normalized on every change.</summary>
    public IReadOnlyList<HostEntry> Hosts => _hosts;

    /// <summary>Adds a local DNS override, or replaces the entry currently called <paramref name="original"/>.</summary>
    public void SaveHost(string? original, HostEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        List<HostEntry> next = [.. _hosts];
        // Matches on the current name, so a rename replaces the old entry in place instead of
        // adding a second one.
        int index = original is null ? -1 : next.FindIndex(h => h.Name == original);
        // When replacing, the cap does not apply. A new entry beyond 98 existing ones is dropped,
        // yet Replace still saves and notifies.
        if (index >= 0)
            next[index] = entry; // replace in place
        else if (next.Count < 99)
            next.Add(entry); // append
        Replace(next);
    }

    public void DeleteHost(string name) => Replace([.. _hosts.Where(h => h.Name != name)]);

    public void SetHostEnabled(string name, bool enabled) => Replace(
        _hosts.Select(h => h.Name == name && h.Enabled != enabled ? new HostEntry { Name = h.Name, Ips = h.Ips, Enabled = enabled } : h).ToList());

    /// <summary>Applies a reviewed import: merges new block entries (preserving the existing list and ignoring
    /// duplicates) and replaces the whole host overrides list.</summary>
    public void ApplyHostsImport(HostsImportPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // BlockList is ordered, not sorted, so a HashSet is cheaper than a linear probe before Add.
        HashSet<string> existing = BlockList.ToHashSet(StringComparer.Ordinal);
        // existing.Add returns false for a duplicate, so repeats both within the plan and against
        // the list are skipped. Entries that fail normalization are dropped.
        List<string> added = [.. plan.NewBlock.Select(NormalizeDomain).OfType<string>().Where(existing.Add)];
        // Suppresses the per-change save from AddRange. Replace below then saves once with both
        // the new domains and the new hosts.
        _loading = true;
        // Nothing checks the 10000 cap here, so an import can push BlockList past BlockListFull.
        try { BlockList.AddRange(added); }
        finally { _loading = false; }
        Replace([.. plan.Hosts]);
    }

    private void Replace(List<HostEntry> next)
    {
        // Every host mutation goes through here, so _hosts always holds HostsRules' normalized
        // form.
        _hosts = HostsRules.Clean(next);
        OnPropertyChanged(nameof(Hosts));
        Save();
    }

    /// <summary>The chosen provider first, then the rest in their listed order.</summary>
    public IReadOnlyList<DnsProvider> SelectedProviders
    {
        get
        {
            DnsProvider? chosen = DnsProvider.All.FirstOrDefault(p => p.Id == _dnsProviderId);
            if (chosen is null)
                return DnsProvider.All;
            // When no valid provider is chosen, the full list is returned in its own order.
            return [chosen, .. DnsProvider.All.Where(p => p != chosen)];
        }
    }

    public string DnsChoiceDescription =>
        string.Join(" · ", SelectedProviders.Take(3).Select(p => p.Name)) + Strings.Get("AppSettings_DnsChoiceDescription_Suffix");

    public ProxySecretStore Secrets { get; }

    /// <summary>Proxy profiles — the only profile type this program creates or edits.</summary>
    public IReadOnlyList<ProxyProfile> Proxies => _proxies;

    /// <summary>"Brak (bezpośrednio)" when null — traffic leaves the device directly.</summary>
    public string? ActiveRouteId
    {
        get => _activeRouteId;
        set
        {
            // An id that names no existing profile becomes null, which means direct.
            string? normalized = value is not null && _proxies.Any(p => p.Id == value) ? value : null;
            if (SetProperty(ref _activeRouteId, normalized, nameof(ActiveRouteId)))
            {
                OnPropertyChanged(nameof(ActiveProxy));
                Save();
            }
        }
    }

    public ProxyProfile? ActiveProxy => _proxies.FirstOrDefault(IsActiveProxy);

    public IReadOnlyList<RouteRule> RouteRules => _routeRules;

    /// <summary>Something routes outside the clear — an active proxy, or a non-empty routing rule.</summary>
    public bool UsesPremiumRoute => ActiveProxy is not null || _routeRules.Any(r => !r.IsEmpty);

    /// <summary>
    /// Saves <paramref name="profile"/> and, when supplied, replaces its secrets. <paramref name="profile"/> is stored by
    /// reference, so the caller must not mutate it afterwards.
    /// </summary>
    public void SaveProxy(ProxyProfile profile, ProxySecrets? secrets)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (secrets is not null)
            Secrets.Set(profile.Id, secrets);
        // An existing id keeps its position in the list. A new id goes last.
        int index = _proxies.FindIndex(p => p.Id == profile.Id);
        if (index >= 0)
            _proxies[index] = profile;
        else
            _proxies.Add(profile);
        OnPropertyChanged(nameof(Proxies));
        // The saved profile may be the active one, so ActiveProxy is re-announced even when the
        // active id is unchanged.
        OnPropertyChanged(nameof(ActiveProxy));
        Save();
    }

    /// <summary>Removes a profile, clears the active-route selection if it pointed here, and removes its secrets.</summary>
    public void DeleteProxy(string id)
    {
        // An unknown id returns here, before secrets are touched or anything is saved.
        if (_proxies.RemoveAll(p => p.Id == id) == 0)
            return;
        Secrets.Remove(id);
        if (_activeRouteId == id)
        {
            // Cleared directly rather than through the setter, so only one save happens at the
            // end.
            _activeRouteId = null;
            OnPropertyChanged(nameof(ActiveRouteId));
        }
        OnPropertyChanged(nameof(Proxies));
        OnPropertyChanged(nameof(ActiveProxy));
        Save();
    }

    /// <summary>Adds the rule, or replaces the one with the same <see cref="RouteRule.Id"/>.</summary>
    public void SaveRule(RouteRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        int index = _routeRules.FindIndex(r => r.Id == rule.Id);
        if (index >= 0)
            _routeRules[index] = rule;
        else
            _routeRules.Add(rule);
        OnPropertyChanged(nameof(RouteRules));
        Save();
    }

    public void DeleteRule(string id)
    {
        if (_routeRules.RemoveAll(r => r.Id == id) > 0)
        {
            OnPropertyChanged(nameof(RouteRules));
            Save();
        }
    }

    /// <summary>Moves a rule up (<c>-1</c>) or down (<c>+1</c>).</summary>
    public void MoveRule(string id, int delta)
    {
        int from = _routeRules.FindIndex(r => r.Id == id), to = from + delta;
        // Out-of-range moves, such as the first rule up or the last rule down, and unknown ids are
        // ignored.
        if (from < 0 || to < 0 || to >= _routeRules.Count)
            return;
        (_routeRules[from], _routeRules[to]) = (_routeRules[to], _routeRules[from]);
        OnPropertyChanged(nameof(RouteRules));
        Save();
    }

    /// <summary>Builds the engine's JSON config: DNS servers (the chosen provider first), the desynchronization technique,
    /// the lists, host overrides, diagnostics and routing.</summary>
    public JsonObject BuildEngineConfig()
    {
        JsonArray dns = [];
        foreach (var p in SelectedProviders)
            dns.Add(new JsonObject
            {
                ["kind"] = p.Kind, ["address"] = p.Address,
                ["bootstrap_ips"] = new JsonArray([.. p.BootstrapIps.Select(ip => (JsonNode)ip)]),
            });

        // The stored text is always a canonical array, but an empty array "[]" is also replaced by
        // the default.
        var steps = JsonNode.Parse(_stepsJson) as JsonArray;
        if (steps is null || steps.Count == 0)
            steps = (JsonArray)JsonNode.Parse(DefaultStepsJson)!;

        JsonObject cfg = new()
        {
            ["dns"] = new JsonObject { ["upstreams"] = dns },
            ["strategy"] = new JsonObject
            {
                ["apply_to"] = _bypassAll ? "all-tls" : "listed",
                ["quic"] = _blockQuic ? "block" : "allow",
                ["steps"] = steps,
            },
            ["routing"] = new JsonObject { ["desync_domains"] = ToArray(DesyncList) },
            ["user_rules"] = new JsonObject { ["block"] = ToArray(BlockList), ["allow"] = ToArray(AllowList) },
        };

        // Written only for a non-empty list — clearing it removes the key.
        if (_blockApps.Count > 0)
            cfg["user_rules"]!["block_apps"] = ToArray(_blockApps);

        // Written only for a non-empty list — clearing it removes the key.
        if (HostsRules.ToConfig(_hosts) is { Count: > 0 } hosts)
            cfg["user_rules"]!["hosts"] = hosts;

        if (_debugLog)
            cfg["debug_log"] = new JsonObject { ["capacity_bytes"] = Identifiers.DebugLogMaxBytes };
        cfg["flowlog"] = FlowlogConfig(_requesterLog);

        // Routing is added last and may write into the config built above. Secrets are fetched per
        // profile through the callback.
        RouteConfig.Apply(cfg, _proxies, _activeRouteId, _routeRules, Secrets.Get);
        return cfg;
    }

    /// <summary>Canonical form sent to the engine: recursively sorted object keys with compact separators (<c>,</c>/<c>:</c>).</summary>
    public static string CanonicalSteps(IEnumerable<JsonElement> steps)
    {
        using MemoryStream ms = new();
        // Only the relaxed encoder is carried over, so the output is compact, with no indentation
        // or extra spaces.
        using (var w = new Utf8JsonWriter(ms, new() { Encoder = CanonicalOptions.Encoder }))
        {
            w.WriteStartArray();
            foreach (var step in steps)
                WriteCanonical(w, step);
            w.WriteEndArray();
        }
        // The writer is disposed before this line, which flushes everything to the stream before
        // the bytes are read.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Normalizes a domain entry to its lowercase ASCII form without a leading wildcard; null when it is not a usable domain.
    /// </summary>
    public static string? NormalizeDomain(string? input)
    {
        string host = (input ?? "").Trim().ToLowerInvariant();
        if (host.Length == 0)
            return null;

        // The wildcard is stripped before parsing, because "*" in a host makes Uri.TryCreate fail.
        if (host.StartsWith("*.", StringComparison.Ordinal))
            host = host[2..];
        string probe = host.Contains("://", StringComparison.Ordinal) ? host : $"https://{host}";
        // IdnHost turns a Unicode name into its punycode ASCII form. When parsing fails, the raw
        // text goes on to the checks below.
        if (Uri.TryCreate(probe, UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.IdnHost))
            host = uri.IdnHost;

        host = host.Trim('.');
        // Checked again after the trim, for input like ".*.example.com".
        if (host.StartsWith("*.", StringComparison.Ordinal))
            host = host[2..];
        // Requires at least one dot and only ASCII letters, digits, '-' and '.'. "localhost" or "a
        // b.com" give null.
        return host.Contains('.', StringComparison.Ordinal) && host.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')
            ? host
            : null;
    }

    private void OnListChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Save();

    private void Save(bool notify = true)
    {
        // Also skips the Changed event while loading or bulk-adding.
        if (_loading)
            return;
        SettingsData data = new()
        {
            DnsProviderId = _dnsProviderId,
            BypassAll = _bypassAll, BlockQuic = _blockQuic, StepsJson = _stepsJson,
            DesyncList = [.. DesyncList], BlockList = [.. BlockList], AllowList = [.. AllowList], BlockApps = [.. _blockApps],
            Hosts = [.. _hosts],
            Proxies = [.. _proxies],
            ActiveRouteId = _activeRouteId, RouteRules = [.. _routeRules],
            PauseMinutes = _pauseMinutes, AlertsUnreachable = _alertsUnreachable,
            DebugLog = _debugLog, RequesterLog = _requesterLog,
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a side file and then moving it over the target means a crash mid-write
            // leaves the old file intact.
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(data, SettingsJsonContext.Default.SettingsData));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        if (notify)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string? CanonicalSteps(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return null;
            return CanonicalSteps(doc.RootElement.EnumerateArray());
        }
        catch (JsonException) { return null; }
    }

    private static void WriteCanonical(Utf8JsonWriter w, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                w.WriteStartObject();
                // Keys are sorted ordinally, so {"pos":..,"op":..} and {"op":..,"pos":..} give the
                // same text. Array order is kept.
                foreach (var p in e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    w.WritePropertyName(p.Name);
                    WriteCanonical(w, p.Value);
                }
                w.WriteEndObject();
                break;
            case JsonValueKind.Array:
                w.WriteStartArray();
                foreach (var item in e.EnumerateArray())
                    WriteCanonical(w, item);
                w.WriteEndArray();
                break;
            default:
                // Scalars are copied as they are, so number spelling such as 1.0 versus 1 is not
                // normalized.
                e.WriteTo(w);
                break;
        }
    }

    private bool IsActiveProxy(ProxyProfile profile) => profile.Id == _activeRouteId;

    private static JsonArray ToArray(IEnumerable<string> list) => new(list.Select(h => (JsonNode)h).ToArray());

    private static IEnumerable<string> Clean(IEnumerable<string>? items) =>
        (items ?? []).Select(item => DomainEntries.CleanStored(item, NormalizeDomain)).OfType<string>().Distinct(StringComparer.Ordinal);
}
