using System;
using System.Security.Cryptography;
using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Protects stored passwords with Windows DPAPI so they are never written to disk in plain text.
/// A protected value is stored as "dpapi:" + Base64(ciphertext). The ciphertext can only be
/// decrypted by the same Windows user account that protected it (DataProtectionScope.CurrentUser).
/// </summary>
public static class SecretProtector
{
    private const string Prefix = "dpapi:";
    /// <summary>
    /// The entropy is a fixed extra input, so a value protected under a different entropy can't be
    /// unprotected here, even by the same user.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("NotifyMeWhen.WatchSecret.v1");

    public static bool IsProtected(string? value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Encrypts a plain value for storage. Empty/null values pass through unchanged.</summary>
    public static string Protect(string? plain)
    {
        // Empty and null are returned as given, so "no password" is stored as nothing rather than
        // as ciphertext.
        if (string.IsNullOrEmpty(plain)) return plain!;
        var cipher = OperatingSystem.IsWindows() ? ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser) : LocalProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy);
        return Prefix + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Decrypts a stored value. Empty/null returns empty. A legacy plain value (no prefix) is
    /// returned as‑is so existing configs keep working; a value encrypted by another account
    /// (or tampered with) fails to decrypt and returns empty rather than throwing.
    /// </summary>
    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return string.Empty;
        // A value without the prefix is taken as plain text; it is only protected the next time
        // Protect is called on it.
        if (!IsProtected(stored)) return stored; // legacy plain text
        try
        {
            var cipher = Convert.FromBase64String(stored[Prefix.Length..]);
            var plain = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser) : LocalProtectedData.Unprotect(cipher, Entropy);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }
}
