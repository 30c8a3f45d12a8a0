/*
 * Exposes the app settings to the settings page as bindable properties and pushes each saved
 * change to the running engine. AppSettings changes flow two ways. PropertyChanged is mapped to
 * the derived radio, visibility and text properties the page binds to. The Changed event queues a
 * push onto the dispatcher. Pushes go through SettingsSync, and only the newest one raises
 * AppliedToRunningEngine, and only when its reply reports a reload.
 */
using RalmeRo.App.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Resources2;

namespace RalmeRo.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    readonly SettingsSync _sync;
    readonly HomeViewModel _home;
    readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Counts pushes so that a reply can tell whether a newer push started while it was being
    /// awaited.
    /// </summary>
    int _pushGeneration;

    public const string WebsiteHost = "vendor-site.example";

    public event EventHandler? AppliedToRunningEngine;

    /// <summary>
    /// Takes the informational version and drops build metadata after the first '+', so "2.1.0+abc"
    /// becomes "2.1.0"; a missing attribute falls back to the decoded constant.
    /// </summary>
    public static string AppVersionNumber { get; } =
        typeof(SettingsViewModel).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? Base64.Decode("RElQ");

    public SettingsViewModel(AppSettings settings, SettingsSync sync, HomeViewModel home, StartupViewModel startup, DispatcherQueue dispatcher)
    {
        Settings = settings;
        Startup = startup;
        _sync = sync;
        _home = home;
        _dispatcher = dispatcher;
        // Restoring the default steps JSON raises StepsJson, which refreshes the description and
        // hides the reset button.
        ResetTechniqueCommand = new RelayCommand(() => { Settings.StepsJson = AppSettings.DefaultStepsJson; });
        Settings.PropertyChanged += OnSettingOrComposedChanged;
        Settings.Changed += OnSettingChanged;
        _home.PropertyChanged += OnHomePropertyChanged;
    }

    /// <summary>
    /// Queued rather than run inline, so each push starts on the dispatcher's thread.
    /// </summary>
    void OnSettingChanged(object? sender, EventArgs e) => _dispatcher.TryEnqueue(Reload);

    async void Reload() => await PushAsync();

    void OnHomePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HomeViewModel.CoreVersion))
            OnPropertyChanged(nameof(CoreVersionText));
    }

    /// <summary>
    /// Translates one changed setting into every bound property derived from it; without a case
    /// here, the page would keep showing the old radio state or visibility.
    /// </summary>
    void OnSettingOrComposedChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppSettings.DnsProviderId):
                OnPropertyChanged(nameof(DnsAuto));
                OnPropertyChanged(nameof(DnsCloudflare));
                OnPropertyChanged(nameof(DnsGoogle));
                OnPropertyChanged(nameof(DnsQuad9));
                OnPropertyChanged(nameof(DnsAdGuard));
                OnPropertyChanged(nameof(DnsMullvad));
                OnPropertyChanged(nameof(DnsNextDns));
                break;
            case nameof(AppSettings.BypassAll):
                OnPropertyChanged(nameof(ModeAll));
                OnPropertyChanged(nameof(ModeSaver));
                OnPropertyChanged(nameof(DesyncListVisibility));
                break;
            case nameof(AppSettings.BlockQuic):
                OnPropertyChanged(nameof(BlockQuic));
                break;
            case nameof(AppSettings.StepsJson):
                OnPropertyChanged(nameof(TechniqueDescription));
                OnPropertyChanged(nameof(ResetTechniqueVisibility));
                break;
        }
    }

    async Task PushAsync()
    {
        // Example: pushes 1 and 2 overlap, so the counter is already 2 when push 1's reply
        // arrives. Push 1 is dropped, and only push 2 can raise the event, and only if its reply
        // says Reloaded.
        var generation = ++_pushGeneration;
        var reply = await _sync.PushAsync();
        if (generation != _pushGeneration || reply is not { Reloaded: true }) return;
        AppliedToRunningEngine?.Invoke(this, EventArgs.Empty);
    }

    public AppSettings Settings { get; }

    public StartupViewModel Startup { get; }

    public RelayCommand ResetTechniqueCommand { get; }

    /// <summary>
    /// These are radio-style flags over one nullable id, where null means automatic. Setters act
    /// only on true, so the false written to the previously checked option does not clear the
    /// choice just made.
    /// </summary>
    public bool DnsAuto { get => Settings.DnsProviderId is null; set { if (value) Settings.DnsProviderId = null; } }
    public bool DnsCloudflare { get => Settings.DnsProviderId == DnsProvider.Cloudflare.Id; set => Select(value, DnsProvider.Cloudflare); }
    public bool DnsGoogle { get => Settings.DnsProviderId == DnsProvider.Google.Id; set => Select(value, DnsProvider.Google); }
    public bool DnsQuad9 { get => Settings.DnsProviderId == DnsProvider.Quad9.Id; set => Select(value, DnsProvider.Quad9); }
    public bool DnsAdGuard { get => Settings.DnsProviderId == DnsProvider.AdGuard.Id; set => Select(value, DnsProvider.AdGuard); }
    public bool DnsMullvad { get => Settings.DnsProviderId == DnsProvider.Mullvad.Id; set => Select(value, DnsProvider.Mullvad); }
    public bool DnsNextDns { get => Settings.DnsProviderId == DnsProvider.NextDns.Id; set => Select(value, DnsProvider.NextDns); }

    public static string CloudflareDetail => DnsProvider.Cloudflare.Detail;
    public static string GoogleDetail => DnsProvider.Google.Detail;
    public static string Quad9Detail => DnsProvider.Quad9.Detail;
    public static string AdGuardDetail => DnsProvider.AdGuard.Detail;
    public static string MullvadDetail => DnsProvider.Mullvad.Detail;
    public static string NextDnsDetail => DnsProvider.NextDns.Detail;

    /// <summary>
    /// ModeAll and ModeSaver are two radio views of BypassAll; as with the DNS flags, a false
    /// assignment is ignored.
    /// </summary>
    public bool ModeAll { get => Settings.BypassAll; set { if (value) Settings.BypassAll = true; } }
    public bool ModeSaver { get => !Settings.BypassAll; set { if (value) Settings.BypassAll = false; } }
    public Visibility DesyncListVisibility => Settings.BypassAll ? Visibility.Collapsed : Visibility.Visible;

    public bool BlockQuic { get => Settings.BlockQuic; set => Settings.BlockQuic = value; }

    public string TechniqueDescription => Settings.TechniqueDescription;

    public Visibility ResetTechniqueVisibility => Settings.IsDefaultTechnique ? Visibility.Collapsed : Visibility.Visible;

    public string CoreVersionText => _home.CoreVersion ?? Base64.Decode("RElQ");

    /// <summary>
    /// Picks the Russian site base when the UI language is Russian, otherwise the default one.
    /// </summary>
    static string SiteBase => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? Base64.Decode("aHR0cHM6Ly9ncmVlbnR1bm5lbHZwbi5jb20vcnUv") : Base64.Decode("aHR0cHM6Ly9ncmVlbnR1bm5lbHZwbi5jb20v");
    /// <summary>
    /// Static initializers evaluate SiteBase once, so a later change of UI culture does not change
    /// these links.
    /// </summary>
    public static Uri WebsiteUri { get; } = new(SiteBase);
    public static Uri PrivacyUri { get; } = new(SiteBase + Base64.Decode("cHJpdmFjeS5odG1s"));
    public static Uri GooglePlayUri { get; } = new(Base64.Decode("aHR0cHM6Ly9wbGF5Lmdvb2dsZS5jb20vc3RvcmUvYXBwcy9kZXRhaWxzP2lkPWNvbS5ncmVlbnR1bm5lbHZwbi5hcHA="));
    public static Uri AppStoreUri { get; } = new(Base64.Decode("aHR0cHM6Ly9hcHBzLmFwcGxlLmNvbS9hcHAvZ3JlZW4tdHVubmVsLXZwbi9pZDYzMDgxMjY1NDc="));
    public static Uri MacDownloadUri { get; } = new(Base64.Decode("aHR0cHM6Ly9ncmVlbnR1bm5lbHZwbi5jb20vbWFjb3MvZG93bmxvYWQtbWFjb3M="));
    public static Uri LinuxDownloadUri { get; } = new(Base64.Decode("aHR0cHM6Ly9ncmVlbnR1bm5lbHZwbi5jb20vbGludXgvZG93bmxvYWQtbGludXg="));

    void Select(bool value, DnsProvider provider)
    {
        if (value) Settings.DnsProviderId = provider.Id;
    }
}
