using System.Security.Cryptography;

namespace RalmeRo.App.Services.Account;

/// <summary>Windows DPAPI for the current user: what one Windows account protects, only that account
/// on that machine can read back.</summary>
public static class Dpapi
{
    public static byte[] Protect(byte[] data, byte[] entropy) =>
        Run(() => ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser));

    public static byte[] Unprotect(byte[] data, byte[] entropy) =>
        Run(() => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser));

    // Off Windows ProtectedData throws PlatformNotSupportedException, which is left to the caller.
    private static byte[] Run(Func<byte[]> call)
    {
        try { return call(); }
        catch (CryptographicException ex) { throw new DpapiException(ex); }
    }
}

/// <summary>DPAPI refused the data: another user's or machine's, damaged, or other entropy.</summary>
public sealed class DpapiException(Exception inner) : Exception(inner.Message, inner);
