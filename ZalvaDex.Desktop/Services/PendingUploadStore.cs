using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Durable local store of scan sessions whose upload has not yet been confirmed
/// by a successful API response (crash / network failure / logout / update exit).
/// </summary>
/// <remarks>
/// <para>
/// Staged bundles live in the staging directory resolved by
/// <see cref="SessionManager.GetStagingDir"/>; per-scan crash-recovery state lives
/// under <see cref="TempRoot"/>.
/// </para>
/// <para>
/// The session key of a staged bundle is kept beside it as a DPAPI-CurrentUser
/// protected sidecar (<c>&lt;zip&gt;.key</c>), so only this Windows user can read it.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public static class PendingUploadStore
{
    /// <summary>Plaintext minimal-metadata checkpoint inside the per-scan temp dir.</summary>
    public const string CheckpointFileName = "checkpoint.json";
    /// <summary>DPAPI-protected session key inside the per-scan temp dir.</summary>
    public const string SessionKeyFileName = "session.key";

    /// <summary>
    /// Checkpoint JSON is read back into SessionData during crash recovery; Populate lets
    /// collections that the model already initialises be filled in place rather than replaced.
    /// </summary>
    internal static readonly JsonSerializerOptions CheckpointJson = new()
    {
        // Default for non-constructor-bound properties is create-new; this
        // opts into mutate-in-place.
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    // DPAPI entropy for the staged session-key sidecar (distinct from auth entropy).
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("KTPAC-pending-key-v1");

    /// <summary>Path of the DPAPI-protected session-key sidecar of a staged bundle.</summary>
    public static string KeySidecarPath(string zipPath) => zipPath + ".key";

    /// <summary>
    /// Holds the new key during a rekey; once the bundle has been replaced and before this file is
    /// renamed to .key, it is the only key that decrypts the bundle.
    /// </summary>
    private static string PendingKeySidecarPath(string zipPath) => zipPath + ".key.new";

    /// <summary>DPAPI-protect the session key into the sidecar; false when that failed.</summary>
    public static bool WriteKeySidecar(string zipPath, byte[] sessionKey)
    {
        try
        {
            // CurrentUser scope plus the fixed entropy means only this Windows user, with the same
            // entropy bytes, can unprotect the sidecar.
            byte[] protectedBlob = ProtectedData.Protect(sessionKey, Entropy, DataProtectionScope.CurrentUser);
            // The sidecar is overwritten without a temp file; if it fails, the bundle stays on
            // disk without a readable key and a later rekey returns false for it.
            File.WriteAllBytes(KeySidecarPath(zipPath), protectedBlob);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Read + DPAPI-unprotect the sidecar key, or null if missing/unreadable.</summary>
    public static byte[]? TryReadKeySidecar(string zipPath)
    {
        try
        {
            var sidecar = KeySidecarPath(zipPath);
            return File.Exists(sidecar)
                ? ProtectedData.Unprotect(File.ReadAllBytes(sidecar), Entropy, DataProtectionScope.CurrentUser)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Best-effort delete of a pending bundle AND its key sidecars (<c>.key</c> and
    /// <c>.key.new</c>) on the confirmed-upload path.
    /// </summary>
    public static void DeleteWithSidecar(string zipPath)
    {
        // Each delete has its own try so that a locked bundle does not stop the removal of its key
        // sidecars, or the other way round.
        try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
        try
        {
            var sidecar = KeySidecarPath(zipPath);
            if (File.Exists(sidecar)) File.Delete(sidecar);
        }
        catch { }
        // A .key.new left by a rekey that crashed is removed too, so no orphaned key copy remains
        // once the upload is confirmed.
        try
        {
            var pending = PendingKeySidecarPath(zipPath);
            if (File.Exists(pending)) File.Delete(pending);
        }
        catch { }
    }

    /// <summary>
    /// Staged <c>ELLEREL_AC_*.zip</c> bundles in the staging dir, oldest first.
    /// Empty when the directory is missing or cannot be listed.
    /// </summary>
    public static List<string> EnumeratePending()
    {
        try
        {
            var dir = SessionManager.GetStagingDir();
            if (!Directory.Exists(dir))
            {
                return new List<string>();
            }

            // Ordering by last write time hands out older bundles first; a rekey rewrites the
            // bundle and so moves it to the end of this order.
            return Directory.EnumerateFiles(dir, "ELLEREL_AC_*.zip")
                .OrderBy(File.GetLastWriteTimeUtc)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Re-protect an encrypted staged bundle to the current session key: decrypt it
    /// with the <c>.key</c> or <c>.key.new</c> sidecar, re-apply the manifest HMAC
    /// (keeping the decrypted contents unchanged if that fails), re-encrypt, then
    /// rotate the key sidecar. A bundle that is not encrypted returns true; false
    /// when no sidecar key decrypts the bundle or on any I/O failure.
    /// </summary>
    public static bool TryRekeyForUpload(string zipPath, byte[] currentSessionKey)
    {
        try
        {
            byte[] container = File.ReadAllBytes(zipPath);
            // Fewer than 4 bytes cannot carry the encryption marker, so such a file is treated as
            // cleartext and passed on unchanged.
            if (container.Length < 4
                || !TamperEvidentPackager.LooksEncrypted(container.AsSpan(0, 4)))
            {
                return true; // already cleartext
            }

            // .key is tried first because it is canonical; .key.new covers a crash that happened
            // between the commit move and the key rename.
            byte[]? plaintext = TryDecryptWith(container, TryReadKeySidecar(zipPath));
            // A bundle only .key.new opens has that key made canonical first, so writing the next
            // .key.new below never overwrites the one key that opens it.
            if (plaintext is null && (plaintext = TryDecryptWith(container, TryReadPendingKeySidecar(zipPath))) is not null)
                File.Move(PendingKeySidecarPath(zipPath), KeySidecarPath(zipPath), overwrite: true);
            if (plaintext is null)
            {
                return false; // left on disk for a future attempt
            }

            byte[] rehmaced;
            // If the manifest HMAC cannot be redone, the decrypted contents are still resealed
            // under the current key instead of the upload being blocked.
            try { rehmaced = TamperEvidentPackager.RekeyManifestHmac(plaintext, currentSessionKey); }
            catch
            {
                rehmaced = plaintext;
            }

            byte[] resealed = TamperEvidentPackager.EncryptContainer(rehmaced, currentSessionKey);
            // When the HMAC step fell back, rehmaced and plaintext are the same array, and it is
            // zeroed just once below.
            if (!ReferenceEquals(rehmaced, plaintext))
            {
                CryptographicOperations.ZeroMemory(rehmaced);
            }
            CryptographicOperations.ZeroMemory(plaintext);

            // Crash-safe key rotation. A crash anywhere in the rotation must leave
            // at least one sidecar key that decrypts the .zip. Protocol:
            //   1. write the NEW DPAPI key copy to <zip>.key.new
            //   2. write the re-keyed container to <zip>.rekey
            //   3. rename <zip>.rekey over <zip> — THE commit point
            //   4. rename <zip>.key.new over <zip>.key — the new key is now canonical
            // Crash before 3: zip still old-key-sealed → original .key decrypts it.
            // Crash after 3: zip sealed with the new key → .key.new decrypts it.
            var keyPending = PendingKeySidecarPath(zipPath);
            // The new key copy is written before the bundle is replaced, so a decrypting key
            // exists at every step of the rotation.
            File.WriteAllBytes(keyPending, ProtectedData.Protect(
                currentSessionKey, Entropy, DataProtectionScope.CurrentUser));

            var tempZip = zipPath + ".rekey";
            File.WriteAllBytes(tempZip, resealed);
            // File.Move with overwrite replaces the bundle in one rename; before this line only
            // the old key opens the bundle, after it only the new one.
            File.Move(tempZip, zipPath, overwrite: true); // commit point
            File.Move(keyPending, KeySidecarPath(zipPath), overwrite: true);
            return true;
        }
        catch
        {
            // Any failure leaves the bundle and whichever sidecars already exist; the next attempt
            // tries both key files again.
            return false;
        }
    }

    private static byte[]? TryDecryptWith(byte[] container, byte[]? key)
    {
        if (key is null)
        {
            return null;
        }

        try
        {
            return TamperEvidentPackager.DecryptContainer(container, key);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Read + DPAPI-unprotect the <c>.key.new</c> sidecar, or null if missing/unreadable.</summary>
    private static byte[]? TryReadPendingKeySidecar(string zipPath)
    {
        try
        {
            var pending = PendingKeySidecarPath(zipPath);
            return File.Exists(pending)
                ? ProtectedData.Unprotect(File.ReadAllBytes(pending), Entropy, DataProtectionScope.CurrentUser)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Root temp dir for per-scan crash-recovery state.
    /// </summary>
    public static string TempRoot
        => Path.Combine(Path.GetTempPath(), "ZalvaDex");

    /// <summary>
    /// DPAPI-protect the per-scan session key into the temp dir so an app crash
    /// mid-scan leaves a recoverable checkpoint. The protected blob is
    /// decryptable only by this Windows user.
    /// </summary>
    public static void WriteSessionKeyForRecovery(string sessionTempDir, byte[] sessionKey)
    {
        // This uses the same entropy as the staged sidecar, so a key recovered from here can be
        // written straight into a bundle sidecar.
        var protectedBlob = ProtectedData.Protect(sessionKey, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(sessionTempDir, SessionKeyFileName), protectedBlob);
    }

    /// <summary>
    /// Attempt crash recovery for every leftover session temp dir: checkpoint
    /// present + key present → rebuild the bundle as a recovered crash and delete
    /// the temp dir. Returns the number of bundles recovered.
    /// </summary>
    public static int RecoverCrashedSessions()
    {
        var recovered = 0;
        try
        {
            if (!Directory.Exists(TempRoot))
            {
                return 0;
            }

            // Each directory is handled on its own; one bad checkpoint is logged and the rest are
            // still recovered.
            foreach (var dir in Directory.EnumerateDirectories(TempRoot))
            {
                string? zipPath = null;
                try
                {
                    var checkpointPath = Path.Combine(dir, CheckpointFileName);
                    var keyPath = Path.Combine(dir, SessionKeyFileName);
                    // A directory missing either file (for example, a scan that was cleaned up
                    // halfway) is skipped and left on disk.
                    if (!File.Exists(checkpointPath) || !File.Exists(keyPath))
                    {
                        continue; // not a recoverable crash artifact
                    }

                    var sessionKey = ProtectedData.Unprotect(
                        File.ReadAllBytes(keyPath), Entropy, DataProtectionScope.CurrentUser);
                    // A checkpoint that holds only "null" deserialises to null and is skipped, and
                    // its directory is not deleted.
                    var checkpoint = JsonSerializer.Deserialize<SessionData>(
                        File.ReadAllText(checkpointPath), CheckpointJson);
                    if (checkpoint is null)
                    {
                        continue;
                    }

                    // The end reason is always overwritten, so the bundle reads as recovered even
                    // if the checkpoint recorded another reason.
                    checkpoint.SessionEndReason = "recovered-crash";
                    // SessionEnd unset → use the last checkpoint write time.
                    checkpoint.SessionEnd ??= File.GetLastWriteTimeUtc(checkpointPath);

                    var stagingDir = SessionManager.GetStagingDir();
                    Directory.CreateDirectory(stagingDir);
                    // zipPath is assigned before packaging so that the failure log can name the
                    // target bundle.
                    zipPath = TamperEvidentPackager.GetStagedZipPath(checkpoint, stagingDir);
                    // A normal scan that finished right before the crash already
                    // wrote its bundle — don't rebuild that one, just clean up.
                    // One whose key sidecar is missing is rebuilt, as the key is still only here.
                    if (File.Exists(zipPath) && File.Exists(KeySidecarPath(zipPath))
                        && File.GetLastWriteTimeUtc(zipPath) >= File.GetLastWriteTimeUtc(checkpointPath))
                    {
                        try { Directory.Delete(dir, recursive: true); } catch { }
                        continue;
                    }

                    // The key sidecar is written to the path that PackageEncrypted returns, so the
                    // bundle can be rekeyed later for upload. Without it the temp dir holds the only
                    // key copy, so it is kept for another try.
                    if (!WriteKeySidecar(
                        TamperEvidentPackager.PackageEncrypted(
                            checkpoint, sessionKey, stagingDir, dir,
                            new List<InputEvent>(), null, null, 50d, null), // no in-memory events at recovery
                        sessionKey))
                        throw new IOException("The recovered bundle's key sidecar could not be written.");
                    // If an earlier step throws, this zeroing is skipped and the key stays in
                    // memory until it is collected.
                    CryptographicOperations.ZeroMemory(sessionKey);
                    // The temp directory is removed only after the bundle and its sidecar are
                    // written, so a failure before this point allows another try on the next
                    // start.
                    try { Directory.Delete(dir, recursive: true); } catch { }
                    recovered++;
                }
                catch (Exception dirEx)
                {
                    // Record the per-checkpoint failure in the durable
                    // bundle-failure log — never a key or raw event.
                    BundleFailureLog.Append(
                        BundleFailureStage.Package,
                        AuthenticationService.ClientVersion,
                        zipPath: zipPath,
                        ex: dirEx,
                        stagingDir: TryResolveStagingDir());
                }
            }
        }
        catch
        {
        }

        return recovered;
    }

    /// <summary>
    /// Staging directory for the bundle-failure log, or null when it cannot be
    /// resolved. Never throws.
    /// </summary>
    private static string? TryResolveStagingDir()
    {
        try
        {
            return SessionManager.GetStagingDir();
        }
        catch
        {
            return null;
        }
    }
}
