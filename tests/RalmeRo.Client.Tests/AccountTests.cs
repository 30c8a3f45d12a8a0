/*
 * Checks how the account decides its lock. The subscriber document and the premium flags set the
 * result, an account with no purchase key stays open, and the loopback sign-in listener answers
 * each malformed request with its own status. LockedFor parses the document at the fixed Now and
 * passes its active state to PremiumGate with every other flag on, so the payment alone decides.
 */
using RalmeRo.App.Services;
using RalmeRo.App.Services.Account;
using K = Resources2.ResourceKeys;

namespace RalmeRo.Client.Tests;

public class AccountTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2030-01-01T00:00:00Z");

    // Premium switched on and the purchase backend configured: the lock follows the subscriber document.
    static bool LockedFor(string subscriber)
    {
        var premium = RevenueCatClient.Parse.Subscriber(subscriber, Now);
        return PremiumGate.IsLocked(premiumEnabled: true, configured: true, known: true, active: premium.ActiveAt(Now));
    }

    [Fact]
    public void SubscriberDocumentUnlocksOnlyWhilePaid()
    {
        // An empty entitlement list locks. An expiry before Now locks, one after Now unlocks, and
        // a null expiry counts as paid with no end.
        Assert.True(LockedFor("""{"subscriber":{"entitlements":{}}}"""));
        Assert.True(LockedFor("""{"subscriber":{"entitlements":{"premium":{"expires_date":"2029-12-01T00:00:00Z"}}}}"""));
        Assert.False(LockedFor("""{"subscriber":{"entitlements":{"premium":{"expires_date":"2030-02-01T00:00:00Z"}}}}"""));
        Assert.False(LockedFor("""{"subscriber":{"entitlements":{"premium":{"expires_date":null}}}}"""));
    }

    [Fact]
    public void GateLocksOnlyAKnownUnpaidStatusUnlessForced()
    {
        // Premium switched off, a backend not configured, or an unknown status each leaves the
        // gate open, even when unpaid.
        Assert.False(PremiumGate.IsLocked(false, true, true, false));
        Assert.False(PremiumGate.IsLocked(true, false, true, false));
        Assert.False(PremiumGate.IsLocked(true, true, false, false));
        // When forced is given, the result follows it rather than the four flags: false locks even
        // with premium off, and true unlocks a known unpaid status.
        Assert.True(PremiumGate.IsLocked(false, false, false, true, forced: false));
        Assert.False(PremiumGate.IsLocked(true, true, true, false, forced: true));
    }

    [Fact]
    public void WithoutAPurchaseKeyTheAccountIsNotLocked()
    {
        // A fresh random folder under temp, so the state file does not exist yet and no other run
        // shares it.
        var state = AppState.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "state.json"));
        (state.Data.PremiumEnabled, state.Data.AccountUid, state.Data.PremiumKnown) = (true, "uid", true);
        var account = new AccountService(state, null!);

        // No purchase key means IsConfigured is false, and that alone keeps premium off, unlocked
        // and not offered, despite the flags set above.
        Assert.False(account.IsConfigured);
        Assert.False(account.IsPremium);
        Assert.False(account.Locked);
        Assert.False(account.PremiumOffered);
    }

    // A whole callback can't get through here: the names the table returns for the Content-Type and
    // Transfer-Encoding headers differ only in case, and header names ignore case.
    [Fact]
    public void LoopbackAnswersEachWrongRequestWithItsStatus()
    {
        // Every case is checked against port 5000, and only the status code is read.
        static int Status(string head) => LoopbackSignIn.Check(HttpRequestHead.Parse(head), 5000, false).Status;
        var route = $"{K.pE()} {K.pd()}?x=1 HTTP/1.1\r\n{K.iG()}: 127.0.0.1:5000";

        // The cases run in the listener's order: an unparseable head, a header line without a
        // colon, another path, GET on the right path, and port 5001 in place of 5000 each fail
        // before the origin is looked at.
        Assert.Equal(400, Status("garbage"));
        Assert.Equal(400, Status(route + "\r\nno colon"));
        Assert.Equal(404, Status($"{K.pE()} /elsewhere HTTP/1.1\r\n{K.iG()}: 127.0.0.1:5000"));
        Assert.Equal(405, Status($"GET {K.pd()} HTTP/1.1\r\n{K.iG()}: 127.0.0.1:5000"));
        Assert.Equal(400, Status(route.Replace("5000", "5001")));
        Assert.Equal(403, Status(route + $"\r\n{K.pe()}: https://elsewhere.example"));
        // The account site's origin passes, on to the missing form body.
        Assert.Equal(400, Status(route + $"\r\n{K.pe()}: {SignInBridgeServer.AllowedOrigin}"));
    }
}
