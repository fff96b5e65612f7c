// Stand-in for Windows DPAPI on Linux: real reversible encryption (AES-GCM) bound to the user
// through a random key kept in the user's profile, with the caller's entropy mixed in. Only the
// members SYDATRA calls. Not Windows' DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0
}

public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag);
        return [FormatVersion, .. nonce, .. tag, .. cipher];
    }

    /// <summary>Throws CryptographicException for data of another user, other entropy, or
    /// changed bytes.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != FormatVersion)
            throw new CryptographicException("The data is not protected data.");
        var nonce = encryptedData.AsSpan(1, NonceSize);
        var tag = encryptedData.AsSpan(1 + NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(1 + NonceSize + TagSize);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    /// <summary>HMAC of the entropy under the user's key, made on first use in the user's
    /// profile and readable by that user only.</summary>
    private static byte[] DeriveKey(byte[]? entropy)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "SYDATRA");
        var path = Path.Combine(folder, "dpapi-standin.key");
        byte[] userKey;
        lock (KeyLock)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(folder);
                var fresh = RandomNumberGenerator.GetBytes(32);
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var stream = new FileStream(path, options))
                    stream.Write(fresh);
            }
            userKey = File.ReadAllBytes(path);
        }
        return HMACSHA256.HashData(userKey, entropy ?? []);
    }
}
