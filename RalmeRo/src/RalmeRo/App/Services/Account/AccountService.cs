using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using RalmeRo.App.Services.Account;
using Launcher = Windows.System.Launcher;

namespace RalmeRo.App.Services;

/// <summary>The signed-in account: who it is and how it signed in.</summary>
public sealed record AccountStatus(string Email, string Uid, string Provider);

/// <summary>
/// The account and premium state the app shows and gates on. Sign-in goes through the browser
/// (<see cref="SignInBridge"/>, <see cref="LoopbackSignIn"/>) and the account server; premium is
/// read from RevenueCat for the account and cached in <see cref="AppState"/>, so the last-known
/// state holds offline. Changed and LockChanged are raised on the UI dispatcher.
/// </summary>
public sealed class AccountService
{
    // The platform the account site's sign-in and checkout pages are opened for.
    private const string Platform = "windows";

    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(10);

    // Activations come often; the entitlement is read back at most this often through them.
    private static readonly TimeSpan RefreshSpacing = TimeSpan.FromSeconds(30);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly AppState _state;
    private readonly DispatcherQueue _dispatcher;

    // The public key is stamped in at build time like the analytics id; none ships, and without it
    // the gate's own rule applies (PremiumGate.IsLocked: not configured, not locked).
    private readonly RevenueCatClient _revenueCat = new(Http, ReadMetadata("RevenueCatPublicKey"));

    // The server session of this run's sign-in; kept in memory only, so deleting the account
    // after a restart asks for a fresh sign-in.
    private string? _session;
    private CancellationTokenSource? _signIn;
    private DateTimeOffset _lastRefresh;
    private bool _wasLocked;

    public AccountService(AppState state, DispatcherQueue dispatcher)
    {
        _state = state;
        _dispatcher = dispatcher;
        _wasLocked = Locked;
    }

    public event EventHandler? Changed;
    public event EventHandler? LockChanged;

    /// <summary>No override is built in: a forced state would bypass the purchase check.</summary>
    public bool? Forced => null;

    public bool IsConfigured => _revenueCat.IsConfigured;

    /// <summary>Premium is switched on by the update manifest (cached from the last one read).</summary>
    public bool PremiumEnabled => _state.Data.PremiumEnabled;

    public AccountStatus? Account => _state.Data.AccountUid is { Length: > 0 } uid
        ? new AccountStatus(_state.Data.AccountEmail ?? "", uid, _state.Data.AccountProvider ?? "")
        : null;

    public bool IsSignedIn => Account is not null;
    public bool IsSigningIn => _signIn is not null;

    /// <summary>The last-known entitlement of the signed-in account.</summary>
    public PremiumInfo Premium
    {
        get
        {
            var d = _state.Data;
            return new PremiumInfo(d.PremiumActive, d.PremiumLifetime,
                d.PremiumExpiresMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(d.PremiumExpiresMs) : null,
                d.PremiumManagementUrl, d.PremiumProductId, d.PremiumStore);
        }
    }

    public bool IsPremium => Forced ?? (IsSignedIn && Premium.ActiveAt(DateTimeOffset.UtcNow));

    /// <summary>A signed-out user's status is known: free.</summary>
    public bool Locked => PremiumGate.IsLocked(PremiumEnabled, IsConfigured,
        !IsSignedIn || _state.Data.PremiumKnown, IsPremium, Forced);

    public bool PremiumOffered => PremiumEnabled && IsConfigured && !IsPremium;

    /// <summary>A subscription (not a lifetime grant) can move to another plan on the site.</summary>
    public bool CanChangePlan => IsPremium && Forced is null && !Premium.Lifetime;

    /// <summary>The last plan change the account server reported; none is read here.</summary>
    public string? PlanChange => null;

    public string? PlanPackage => _state.Data.PremiumPlanPackage;

    /// <summary>Strings key of the last sign-in failure, cleared by the next attempt.</summary>
    public string? ErrorKey { get; private set; }

    public Uri ManageUri => Uri.TryCreate(Premium.ManagementUrl, UriKind.Absolute, out var uri)
        ? uri : WebLinks.ChangePlan(Platform, AppLanguage.Current.Tag);

    public void Start() => _ = RefreshAsync();

    public void OnManifest(UpdateManifest? manifest)
    {
        // Without a manifest (fetch failed) the last one's choice stands.
        if (manifest?.PremiumEnabled is not { } enabled || enabled == _state.Data.PremiumEnabled) return;
        _state.Data.PremiumEnabled = enabled;
        _state.Save();
        Notify();
    }

    /// <summary>The user may be back from a checkout in the browser: read the entitlement again.</summary>
    public void OnWindowActivated()
    {
        if (DateTimeOffset.UtcNow - _lastRefresh >= RefreshSpacing) _ = RefreshAsync();
    }

    public async Task SignInAsync(string provider)
    {
        if (_signIn is not null) return;
        var language = AppLanguage.Current.Tag;
        using var cancel = new CancellationTokenSource();
        using var loopback = new LoopbackSignIn
        {
            DoneUri = WebLinks.SignInDone(language),
            ErrorUri = WebLinks.SignInError(language),
            Accept = callback => RedeemAsync(callback, provider),
        };
        _signIn = cancel;
        ErrorKey = null;
        Notify();
        try
        {
            if (await Launcher.LaunchUriAsync(SignInBridge.PageUri(loopback.Port, loopback.State, Platform, WebLinks.SiteLang(language))))
                await loopback.WaitAsync(SignInTimeout, cancel.Token);
        }
        finally
        {
            _signIn = null;
            Notify();
        }
    }

    public void CancelSignIn() => _signIn?.Cancel();

    public void SignOut()
    {
        var d = _state.Data;
        d.AccountUid = d.AccountEmail = d.AccountProvider = null;
        _session = null;
        ErrorKey = null;
        Store(PremiumInfo.None, null, known: false);
    }

    public async Task<RestoreResult> RestoreAsync(string source)
    {
        if (!IsConfigured) return RestoreResult.NotConfigured;
        if (!IsSignedIn) return RestoreResult.SignedOut;
        if (!await RefreshAsync()) return RestoreResult.Error;
        return IsPremium ? RestoreResult.Restored : RestoreResult.Nothing;
    }

    public async Task<DeleteResult> DeleteAccountAsync()
    {
        if (_session is null) return DeleteResult.ReauthNeeded;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SignInBridgeServer.DeleteAccount);
            request.Headers.Authorization = new("Bearer", _session);
            using var response = await Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                SignOut();
                return DeleteResult.Deleted;
            }
            if (Failure(response.StatusCode) == AuthFailure.SessionInvalid)
            {
                _session = null;
                return DeleteResult.ReauthNeeded;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
        }
        return DeleteResult.Error;
    }

    /// <summary>The site's checkout for the plan; the web purchase is read back on return.</summary>
    public async Task OpenCheckoutAsync(string packageId, string source) =>
        await Launcher.LaunchUriAsync(new Uri(WebLinks.Checkout(packageId, Platform, AppLanguage.Current.Tag).AbsoluteUri
            + "&source=" + Uri.EscapeDataString(source)));

    public async Task OpenChangePlanAsync() =>
        await Launcher.LaunchUriAsync(WebLinks.ChangePlan(Platform, AppLanguage.Current.Tag));

    /// <summary>The current offering's packages, for the account or, signed out, the install's
    /// anonymous RevenueCat id. Throws as <see cref="RevenueCatClient"/> does.</summary>
    public async Task<IReadOnlyList<string>> GetPackagesAsync()
    {
        var d = _state.Data;
        if (Account is null && d.RevenueCatAnonymousId is null)
        {
            d.RevenueCatAnonymousId = "$RCAnonymousID:" + Guid.NewGuid().ToString("N");
            _state.Save();
        }
        return await _revenueCat.GetCurrentPackagesAsync(Account?.Uid ?? d.RevenueCatAnonymousId!);
    }

    // Called by the loopback on a validated callback: the grant and verifier are exchanged at the
    // account server for the account and a session.
    private async Task<bool> RedeemAsync(SignInCallback callback, string provider)
    {
        AuthFailure failure;
        try
        {
            using var response = await Http.PostAsync(SignInBridgeServer.Redeem, new FormUrlEncodedContent(
                [new("grant", callback.Grant), new("verifier", callback.Verifier), new("method", callback.Method)]));
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                var d = _state.Data;
                d.AccountUid = root.GetProperty("uid").GetString();
                d.AccountEmail = root.TryGetProperty("email", out var email) ? email.GetString() : callback.Email;
                d.AccountProvider = provider;
                _session = root.GetProperty("token").GetString();
                _state.Save();
                Notify();
                // The browser's answer doesn't wait for RevenueCat.
                _ = RefreshAsync();
                return true;
            }
            failure = Failure(response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            failure = AuthFailure.Network;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            failure = AuthFailure.Other;
        }
        ErrorKey = failure switch
        {
            AuthFailure.Network => "Could not reach the account server. Check your connection.",
            AuthFailure.SessionInvalid => "The sign-in expired. Sign in again.",
            _ => "Could not sign in. Try again.",
        };
        Notify();
        return false;
    }

    private static AuthFailure Failure(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => AuthFailure.SessionInvalid,
        _ => AuthFailure.Other,
    };

    /// <summary>Reads the account's entitlement (and its plan) from RevenueCat into the cache; on
    /// failure the last-known state stays. False when nothing could be read.</summary>
    private async Task<bool> RefreshAsync()
    {
        if (Account is not { } account || !IsConfigured) return false;
        _lastRefresh = DateTimeOffset.UtcNow;
        try
        {
            var premium = await _revenueCat.GetPremiumAsync(account.Uid);
            var plan = premium.Active
                ? RevenueCatClient.PlanPackage(premium.ProductId, premium.Lifetime,
                    await _revenueCat.GetCurrentPackageProductsAsync(account.Uid))
                : null;
            // Signed out while the request ran: nothing to store.
            if (Account?.Uid != account.Uid) return false;
            Store(premium, plan, known: true);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    private void Store(PremiumInfo premium, string? plan, bool known)
    {
        var d = _state.Data;
        d.PremiumKnown = known;
        d.PremiumActive = premium.Active;
        d.PremiumLifetime = premium.Lifetime;
        d.PremiumExpiresMs = premium.ExpiresUtc?.ToUnixTimeMilliseconds() ?? 0;
        d.PremiumManagementUrl = premium.ManagementUrl;
        d.PremiumProductId = premium.ProductId;
        d.PremiumStore = premium.Store;
        d.PremiumPlanPackage = plan;
        _state.Save();
        Notify();
    }

    // Raises Changed, and LockChanged when the lock moved, on the UI dispatcher.
    private void Notify()
    {
        var locked = Locked;
        var lockChanged = locked != _wasLocked;
        _wasLocked = locked;
        _dispatcher.TryEnqueue(() =>
        {
            Changed?.Invoke(this, EventArgs.Empty);
            if (lockChanged) LockChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    private static string ReadMetadata(string key) =>
        typeof(AccountService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value?.Trim() ?? "";
}
