using System;
using System.IO;
using System.Security.Cryptography;

namespace SoldeLin.Compatibility;

/// <summary>
/// Per-profile data protection: AES-256-GCM under the 32-byte key in &lt;profile&gt;/profile.key
/// (owner-only, created on first use). Output is nonce(12) || ciphertext || tag(16), so it is
/// always 28 bytes longer than the input. Entropy, when given, is authenticated as associated
/// data; the scope has a single value.
/// </summary>
public static class ProtectedData
{
    private static readonly object gate = new();
    private static string? directory;

    public static void Configure(string directory)
    {
        lock (gate) ProtectedData.directory = Path.GetFullPath(directory);
    }

    public static byte[] Protect(byte[] plain, byte[]? entropy, DataProtectionScope scope)
    {
        byte[] key = Key(), result = new byte[28 + plain.Length];
        try
        {
            using var aes = new AesGcm(key, 16);
            RandomNumberGenerator.Fill(result.AsSpan(0, 12));
            aes.Encrypt(result.AsSpan(0, 12), plain, result.AsSpan(12, plain.Length), result.AsSpan(12 + plain.Length), entropy);
            return result;
        }
        finally { Crypto.Clear(key); }
    }

    /// <summary>Changed, truncated or foreign data throws CryptographicException.</summary>
    public static byte[] Unprotect(byte[] data, byte[]? entropy, DataProtectionScope scope)
    {
        if (data == null || data.Length < 28) throw new CryptographicException("Protected data size");
        byte[] key = Key(), result = new byte[data.Length - 28];
        try
        {
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, result.Length), data.AsSpan(12 + result.Length), result, entropy);
            return result;
        }
        finally { Crypto.Clear(key); }
    }

    // Reads the profile key, creating it if absent. The new key is written to an owner-only
    // temporary file and moved into place without overwriting, so a process sharing the profile
    // never sees a partial key and both end up with the same one.
    private static byte[] Key()
    {
        string root;
        lock (gate) root = directory ?? throw new InvalidOperationException("Data protection is not configured");
        string path = Path.Combine(root, "profile.key");
        if (!File.Exists(path))
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] fresh = Crypto.Random(32);
            try
            {
                using (var output = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    Share = FileShare.None, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                { output.Write(fresh); output.Flush(true); }
                try { File.Move(temporary, path, false); } catch (IOException) when (File.Exists(path)) { }
            }
            finally { Crypto.Clear(fresh); File.Delete(temporary); }
        }
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length != 32) throw new CryptographicException("Profile key size");
        var key = new byte[32];
        input.ReadExactly(key);
        return key;
    }
}
