/*
 * Combines the route setting and the account lock into one view: route choices are refused while
 * the account is locked, and the relevant settings, account and lock notifications are merged into
 * a single Changed event that listeners subscribe to.
 */
using System;
using System.ComponentModel;
using RalmeRo.App.Services.Routing;

namespace RalmeRo.App.Services;

public sealed class RouteSelection
{
    private readonly AppSettings _settings;
    private readonly AccountService _account;

    public RouteSelection(AppSettings settings, AccountService account)
    {
        _settings = settings;
        _account = account;
        _settings.PropertyChanged += OnSettingsChanged;
        _account.Changed += OnAccountChanged;
        _account.LockChanged += OnLockChanged;
    }

    public event EventHandler? Changed;

    public AppSettings Settings => _settings;

    public bool Locked => _account.Locked;

    /// <summary>
    /// Reports direct while locked, even if a proxy is still stored as active.
    /// </summary>
    public ProxyProfile? InEffect => Locked ? null : _settings.ActiveProxy;

    // Null is the direct connection. While the account is locked, only that
    // is accepted.
    public bool Select(string? id)
    {
        if (Locked)
        {
            // Choosing direct while locked reports success without writing the setting.
            return id is null;
        }

        // Reselecting the current route returns early, so nothing is written or logged.
        if (_settings.ActiveRouteId == id)
        {
            return true;
        }

        _settings.ActiveRouteId = id;
        Analytics.Log("Route selected", ("From", _settings.ActiveProxy?.Kind ?? "direct"));
        return true;
    }

    public void Delete(string id)
    {
        var was = _settings.ActiveRouteId;
        _settings.DeleteProxy(id);
        // The log entry is written only when the deleted route was the selected one and the
        // account is unlocked.
        if (was == id && !Locked)
        {
            Analytics.Log("Route selected", ("From", "direct"));
        }
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other settings changes are not forwarded, so listeners only refresh when the route, the
        // list or its rules may differ; the lock comes through OnLockChanged.
        if (e.PropertyName == nameof(AppSettings.ActiveRouteId)
            || e.PropertyName == nameof(AppSettings.Proxies)
            || e.PropertyName == nameof(AppSettings.RouteRules))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnAccountChanged(object? sender, EventArgs e) =>
        Changed?.Invoke(this, EventArgs.Empty);

    private void OnLockChanged(object? sender, EventArgs e) =>
        Changed?.Invoke(this, EventArgs.Empty);
}
