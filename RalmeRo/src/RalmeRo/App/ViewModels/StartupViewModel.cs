/*
 * Backs two startup toggles: opening the app at login, handled locally by StartupRegistration, and
 * turning protection on at boot, which is held by the service and read from its status messages.
 * Status and connection events are marshalled onto the dispatcher. A status without StartOnBoot,
 * or a lost connection, marks the boot setting unknown, which blocks its setter.
 */
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.Contracts;
using Microsoft.UI.Dispatching;

namespace RalmeRo.App.ViewModels;

public sealed class StartupViewModel : ObservableObject
{
    readonly ServiceClient _client;
    bool _openAtLogin;
    bool _protectionAtStartup;
    bool _protectionAtStartupKnown;
    bool _busy;

    public StartupViewModel(ServiceClient client, DispatcherQueue dispatcher)
    {
        _client = client;
        _openAtLogin = StartupRegistration.IsOn;
        if (_openAtLogin) StartupRegistration.RefreshPath();
        _client.StatusChanged += (_, status) => dispatcher.TryEnqueue(() => Apply(status));
        _client.ConnectionChanged += (_, connected) => dispatcher.TryEnqueue(() => { if (!connected) ProtectionAtStartupKnown = false; });
    }

    public bool OpenAtLogin
    {
        get => _openAtLogin;
        set
        {
            if (value == _openAtLogin) return;
            // Stores what SetEnabled returns, so if the change does not take, the toggle shows the
            // real state. The notification fires even then, so a bound switch snaps back.
            _openAtLogin = StartupRegistration.SetEnabled(value);
            OnPropertyChanged(nameof(OpenAtLogin));
        }
    }

    public bool ProtectionAtStartup
    {
        get => _protectionAtStartup;
        set
        {
            if (value == _protectionAtStartup || !ProtectionAtStartupKnown) return;
            _ = SetAsync(value);
        }
    }

    public bool ProtectionAtStartupKnown
    {
        get => _protectionAtStartupKnown;
        private set => SetProperty(ref _protectionAtStartupKnown, value);
    }

    public void Refresh()
    {
        var value = StartupRegistration.IsOn;
        if (SetProperty(ref _openAtLogin, value, nameof(OpenAtLogin)) && value)
            StartupRegistration.RefreshPath();
    }

    void Apply(StatusMessage status)
    {
        if (status.StartOnBoot is not { } atStartup) { ProtectionAtStartupKnown = false; return; }
        ProtectionAtStartupKnown = true;
        // While a set is in flight, incoming status does not overwrite the optimistic value.
        if (!_busy) SetProperty(ref _protectionAtStartup, atStartup, nameof(ProtectionAtStartup));
    }

    async Task SetAsync(bool value)
    {
        _busy = true;
        SetProperty(ref _protectionAtStartup, value, nameof(ProtectionAtStartup));

        bool? atStartup = null;
        try
        {
            if (await _client.SetStartupAsync(value) is StatusMessage { StartOnBoot: { } known } )
                atStartup = known;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) { }
        finally { _busy = false; }

        // Settles on the service's answer, then the last known status, then the previous value.
        // For example, turning protection on with a timeout and no prior status leaves it false.
        SetProperty(ref _protectionAtStartup, atStartup ?? _client.LastStatus?.StartOnBoot ?? !value, nameof(ProtectionAtStartup));
    }
}
