using System.Collections.Concurrent;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

public static class ProcessScannerService
{
    /// <summary>
    /// Keys ignore case, so the same executable reached through paths differing only in letter case
    /// shares one hash entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _hashCache =
        new(StringComparer.OrdinalIgnoreCase);

    // Signature results cached by path, so repeated scans of the same running
    // executable don't verify the signature again.
    private static readonly ConcurrentDictionary<string, (bool isSigned, string signer)> _sigCache =
        new(StringComparer.OrdinalIgnoreCase);

    private const int CacheMaxEntries = 1000;
    private static int _evicting;

    // Trim-on-insert for the per-path caches. Once a cache exceeds its cap,
    // the first enumerated keys are removed until it is back to ~75% capacity.
    private static void EvictIfFull<TValue>(ConcurrentDictionary<string, TValue> cache)
    {
        if (cache.Count <= CacheMaxEntries) return;
        // A single flag shared by both caches lets only one eviction run at a time; a caller that
        // loses the race returns without trimming, so a cache can sit above the cap until a later
        // insert.
        if (Interlocked.CompareExchange(ref _evicting, 1, 0) != 0) return;
        try
        {
            // With a cap of 1000, a cache at 1001 entries drops 251 keys to reach 750. Which keys
            // go depends on dictionary enumeration order, not age or use.
            int toRemove = cache.Count - 750; // trim back to ~75% capacity
            foreach (var key in cache.Keys.Take(toRemove))
                cache.TryRemove(key, out _);
        }
        finally { Interlocked.Exchange(ref _evicting, 0); }
    }

    /// <summary>
    /// Full process enumeration with hash, known-cheat and signature checks.
    /// </summary>
    public static List<ProcessInfo> Scan(out bool enumFailed)
    {
        var results = new List<ProcessInfo>();
        // One timestamp for the whole pass keeps every entry in a scan comparable.
        var scanTime = DateTime.UtcNow;

        foreach (var (pid, name, path, nameSkipped) in ProcessEnumerator.GetRunningProcesses(out enumFailed))
        {
            var info = new ProcessInfo
            {
                Pid = pid,
                Name = name,
                Path = path,
                ScanTime = scanTime
            };

            if (nameSkipped)
            {
                // Skip file I/O for skipped processes (no SHA / signature work).
                info.NameSkipped = true;
                results.Add(info);
                continue;
            }

            // Compute SHA-256 and check against known cheat signatures
            info.Sha256 = GetFileHash(path);

            info.IsKnownCheat = CheatSignatureDatabase.IsKnownCheat(info.Sha256, info.Name);

            var (isSigned, signer) = GetSignatureInfo(path);
            info.IsSigned = isSigned;
            info.SignerName = signer;

            results.Add(info);
        }

        return results;
    }

    private static string GetFileHash(string path)
    {
        if (_hashCache.TryGetValue(path, out var cached))
            return cached;

        // Any open or read failure yields an empty hash and is not cached, so the file is retried
        // on the next scan.
        try
        {
            using var stream = File.OpenRead(path);
            var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
            _hashCache[path] = hash;
            EvictIfFull(_hashCache);
            return hash;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the Authenticode signing status and signer name ("" if unsigned). Cached per
    /// path; only the first call per path does the verification, later calls are a
    /// dictionary lookup.
    /// </summary>
    private static (bool isSigned, string signer) GetSignatureInfo(string path)
    {
        // A process with no resolvable path is reported unsigned without touching the verifier or
        // the cache.
        if (string.IsNullOrEmpty(path)) return (false, "");
        if (_sigCache.TryGetValue(path, out var cached)) return cached;

        bool isSigned = SignatureVerifier.IsAuthenticodeSigned(path);
        string signer = isSigned ? SignatureVerifier.GetSignerName(path) : "";
        var result = (isSigned, signer);
        _sigCache[path] = result;
        EvictIfFull(_sigCache);
        return result;
    }
}
