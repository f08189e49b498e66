using System.Security.Cryptography;
using System.Text;

namespace DraveVel.App;

/// <summary>
/// Keeps the device token on disk, encrypted with Windows DPAPI (the key is tied to the
/// current Windows user, so another account or machine cannot read it).
/// </summary>
public static class TokenStore
{
    private static string PathOnDisk => Path.Combine(AppSettings.DataDir, "token.bin");

    // An extra DPAPI salt on top of the per-user binding DPAPI already gives.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DraveVel.token.v1");

    /// <summary>
    /// Returns null when no token file exists or it cannot be decrypted; other I/O errors are not
    /// caught and reach the caller.
    /// </summary>
    public static string? Load()
    {
        try
        {
            if (!File.Exists(PathOnDisk))
            {
                return null;
            }
            var encrypted = File.ReadAllBytes(PathOnDisk);
            // Unprotect only succeeds for the same Windows user and the same Entropy bytes;
            // changing the entropy string makes every saved token fail here and be cleared.
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            // The stored token no longer decrypts under this Windows account.
            // Start clean: the caller then registers a fresh device.
            Clear();
            return null;
        }
    }

    public static void Save(string token)
    {
        var plain = Encoding.UTF8.GetBytes(token);
        var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // Overwrites any previous token; the file holds only DPAPI ciphertext, never the plain
        // token.
        File.WriteAllBytes(PathOnDisk, encrypted);
    }

    public static void Clear()
    {
        if (File.Exists(PathOnDisk))
        {
            File.Delete(PathOnDisk);
        }
    }
}
