/*
 * Saves and restores one Steam ID and password pair as a single encrypted file under the local
 * application data folder. Save serializes the pair to JSON, then on Windows wraps it with DPAPI
 * in current-user scope, and elsewhere encrypts it with AES-GCM under a key that PBKDF2 derives
 * from the machine and user names plus a random per-save salt. Load reads the file back through
 * the same platform branch, and on non-Windows it picks a decoder by the blob's leading magic
 * value so older KAC1 blobs still open. The public methods swallow failures: Load reports them as
 * null, and Save and Clear silently do nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Persists Steam credentials between GUI sessions.
/// On Windows: DPAPI encryption tied to the current user account.
/// On other platforms: AES-256-GCM with a PBKDF2-derived machine+user key, in a file only the
/// user may read.
/// Stored at %LocalAppData%\ZalvaDex\credentials.dat.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// These sizes fix the KAC2 header at 4 + 32 + 12 + 16 = 64 bytes, and EncryptNonWindows and
    /// DecryptKac2 hard-code that as offset 64.
    /// </summary>
    private const int Kac2SaltSize = 32;
    private const int Pbkdf2Iterations = 600_000;
    private const int AesKeySize = 32;
    private const int GcmNonceSize = 12;
    private const int GcmTagSize = 16;
    /// <summary>
    /// DecryptNonWindows compares the first four bytes of a non-Windows blob with these values to
    /// choose a decoder; only Kac2Magic is ever written.
    /// </summary>
    private const int Kac1Magic = 0x4B414331;
    private const int Kac2Magic = 0x4B414332;

    /// <summary>
    /// Fields default to empty strings, so a JSON object missing a field loads with an empty value
    /// rather than null.
    /// </summary>
    private class SavedCredential
    {
        public string SteamId { get; set; } = "";
        public string Password { get; set; } = "";
    }

    private static string CredentialPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalvaDex", "credentials.dat");

    // Historical fixed KAC1 salt retained only for migration of existing
    // Linux/macOS credential blobs.
    private static readonly byte[] LegacyAppSalt = Encoding.UTF8.GetBytes("ZalvaDex.CredStore.v1");

    /// <summary>
    /// Returns null when no file exists and also on any read, decrypt, tag check or JSON failure,
    /// so callers cannot tell a missing file from a damaged or unreadable one.
    /// </summary>
    public static (string steamId, string password)? Load()
    {
        try
        {
            if (!File.Exists(CredentialPath))
                return null;

            byte[] blob = File.ReadAllBytes(CredentialPath);

            string json;
            if (OperatingSystem.IsWindows())
            {
                byte[] plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(plain);
            }
            else
            {
                json = DecryptNonWindows(blob);
            }

            var cred = JsonSerializer.Deserialize<SavedCredential>(json);
            // A JSON literal null deserializes to null and is reported as no saved credential.
            return cred is null ? null : (cred.SteamId, cred.Password);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string steamId, string password)
    {
        try
        {
            // The folder is created first because File.WriteAllBytes does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(CredentialPath)!);

            var json = JsonSerializer.Serialize(new SavedCredential { SteamId = steamId, Password = password });
            byte[] blob;
            if (OperatingSystem.IsWindows())
            {
                var plain = Encoding.UTF8.GetBytes(json);
                try
                {
                    blob = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
            else
            {
                blob = EncryptNonWindows(json);
                // Its key comes from the machine and user names, which anyone can read, so the
                // file itself is kept to this user, as DPAPI keeps the blob on Windows.
                File.WriteAllBytes(CredentialPath, []);
                // The mode is applied while the file is still empty, so the encrypted bytes are
                // written into a file that already has the owner-only mode.
                File.SetUnixFileMode(CredentialPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            // Replaces any earlier blob; since only KAC2 is written on non-Windows, this is the
            // step that converts a KAC1 file.
            File.WriteAllBytes(CredentialPath, blob);
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // AES-256-GCM helpers for non-Windows platforms
    //
    // Key derivation: PBKDF2-SHA256(machine_name + ":" + username, per-blob_salt, 600_000)
    //
    // Blob format (KAC2): [0..3] magic "KAC2", [4..35] salt(32), [36..47]
    // nonce(12), [48..63] tag(16), [64..] ciphertext. KAC1 (fixed salt, same
    // machine+user key) remains readable only so existing Linux/macOS
    // credentials migrate transparently when next saved.
    // -------------------------------------------------------------------------

    private static byte[] DeriveKey(byte[] salt)
    {
        // For a given salt the key depends only on these two names, so renaming the machine or
        // user makes stored blobs fail to decrypt, and Load then returns null.
        var material = Encoding.UTF8.GetBytes(Environment.MachineName + ":" + Environment.UserName);
        return Rfc2898DeriveBytes.Pbkdf2(
            material,
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            AesKeySize);
    }

    private static byte[] EncryptNonWindows(string plaintext)
    {
        // A fresh salt and nonce on every save give each blob its own key and nonce.
        byte[] salt = RandomNumberGenerator.GetBytes(Kac2SaltSize);
        byte[] key = DeriveKey(salt);
        byte[] nonce = RandomNumberGenerator.GetBytes(GcmNonceSize);
        byte[] plain = Encoding.UTF8.GetBytes(plaintext);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[GcmTagSize];

        try
        {
            using var aesGcm = new AesGcm(key, GcmTagSize);
            aesGcm.Encrypt(nonce, plain, cipher, tag);

            // GCM ciphertext has the same length as the plaintext, so for example 50 bytes of JSON
            // produce a 114-byte blob.
            var blob = new byte[64 + cipher.Length];
            BitConverter.GetBytes(Kac2Magic).CopyTo(blob, 0);   // [0..3]   magic
            salt.CopyTo(blob, 4);                                // [4..35]  salt
            nonce.CopyTo(blob, 36);                              // [36..47] nonce
            tag.CopyTo(blob, 48);                                // [48..63] tag
            cipher.CopyTo(blob, 64);                             // [64..]   ciphertext
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static string DecryptNonWindows(byte[] blob)
    {
        // Four bytes are needed to read the magic; shorter input throws, and Load turns that into
        // null.
        if (blob.Length < 4)
            throw new CryptographicException("Credential blob too short.");

        int magic = BitConverter.ToInt32(blob, 0);
        if (magic == Kac2Magic)
            return DecryptKac2(blob);
        if (magic == Kac1Magic)
            return DecryptKac1Legacy(blob);

        throw new CryptographicException("Credential blob version mismatch.");
    }

    private static string DecryptKac2(byte[] blob)
    {
        // A blob of exactly 64 bytes decrypts to an empty string, which then fails JSON parsing in
        // Load.
        if (blob.Length < 64)
            throw new CryptographicException("KAC2 blob too short.");

        var salt = new byte[Kac2SaltSize];
        var nonce = new byte[GcmNonceSize];
        var tag = new byte[GcmTagSize];
        var cipher = new byte[blob.Length - 64];

        Buffer.BlockCopy(blob, 4,  salt,   0, Kac2SaltSize);
        Buffer.BlockCopy(blob, 36, nonce,  0, GcmNonceSize);
        Buffer.BlockCopy(blob, 48, tag,    0, GcmTagSize);
        Buffer.BlockCopy(blob, 64, cipher, 0, cipher.Length);

        byte[] key = DeriveKey(salt);
        var plain = new byte[cipher.Length];
        try
        {
            using var aesGcm = new AesGcm(key, GcmTagSize);
            // Decrypt throws when the tag does not match, which covers altered bytes as well as a
            // key derived on another machine or for another user.
            aesGcm.Decrypt(nonce, cipher, tag, plain);
            string result = Encoding.UTF8.GetString(plain);
            CryptographicOperations.ZeroMemory(plain);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static string DecryptKac1Legacy(byte[] blob)
    {
        // KAC1 layout: [0..3] magic, [4..15] nonce, [16..31] tag, [32..] ct.
        // Used the fixed appSalt in derivation, so keep the same salt path.
        if (blob.Length < 32)
            throw new CryptographicException("KAC1 blob too short.");

        var nonce  = new byte[GcmNonceSize];
        var tag    = new byte[GcmTagSize];
        // KAC1 carries no salt field, so its header is 4 + 12 + 16 = 32 bytes and the key comes
        // from LegacyAppSalt.
        var cipher = new byte[blob.Length - 32];

        Buffer.BlockCopy(blob, 4,  nonce,  0, GcmNonceSize);
        Buffer.BlockCopy(blob, 16, tag,    0, GcmTagSize);
        Buffer.BlockCopy(blob, 32, cipher, 0, cipher.Length);

        byte[] key = DeriveKey(LegacyAppSalt);
        var plain = new byte[cipher.Length];
        try
        {
            using var aesGcm = new AesGcm(key, GcmTagSize);
            aesGcm.Decrypt(nonce, cipher, tag, plain);
            string result = Encoding.UTF8.GetString(plain);
            CryptographicOperations.ZeroMemory(plain);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static void Clear()
    {
        // File.Delete does not throw for a missing file; other errors, such as a locked file, are
        // ignored and leave the file in place.
        try { File.Delete(CredentialPath); } catch { }
    }
}
