using System.Security.Cryptography;

namespace NotifyMeWhen.Watches;

/// <summary>
/// DPAPI is Windows-only; off Windows <see cref="SecretProtector"/> uses this instead: AES-GCM
/// under a random key kept in a file only the service's account can read, in its data folder.
/// The entropy is bound in as associated data, as DPAPI binds it.
/// </summary>
internal static class LocalProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    public static byte[] Protect(byte[] plain, byte[] entropy)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(Key.Value, TagSize)) aes.Encrypt(nonce, plain, cipher, tag, entropy);
        return [.. nonce, .. tag, .. cipher];
    }

    /// <summary>Throws CryptographicException when the value was tampered with or made under another key.</summary>
    public static byte[] Unprotect(byte[] data, byte[] entropy)
    {
        if (data.Length < NonceSize + TagSize) throw new CryptographicException("The protected value is too short.");
        var plain = new byte[data.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(Key.Value, TagSize))
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain, entropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey()
    {
        var folder = Settings.x.ProgramDataPath.Length > 0 ? Settings.x.ProgramDataPath : AppContext.BaseDirectory;
        var path = Path.Combine(folder, "secrets.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(folder);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
