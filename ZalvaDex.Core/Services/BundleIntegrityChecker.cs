/*
 * Checks a zipped evidence bundle against its own manifest.json and against the entry list
 * expected for its client version. Inspect collects the file names, reads the manifest's
 * fileHashes map and hmac string, and takes a version floor from marker entries. It then reports
 * missing required entries, SHA-256 mismatches, listed-but-absent entries and duplicate names in a
 * Result. The HMAC is not verified here: the caller passes hmacValid in, and Result only combines
 * it with whether the manifest carried an hmac.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvaDex.Core.Services;

public static class BundleIntegrityChecker
{
    /// <summary>
    /// Thresholds are tested newest first, so "0.7.6" gets Req070 and "0.4.9" gets ReqLegacy. A
    /// string Version.TryParse rejects, such as "1" or "", also falls back to ReqLegacy.
    /// </summary>
    public static IReadOnlyList<string> RequiredEntriesFor(string clientVersion)
    {
        if (!Version.TryParse(clientVersion, out var v))
            return ReqLegacy;

        if (v >= new Version(0, 7, 7)) return Req077;
        if (v >= new Version(0, 7, 0)) return Req070;
        if (v >= new Version(0, 5, 0)) return Req050;
        return ReqLegacy;
    }

    static readonly string[] Req077 =
    [
        "manifest.json", "verdict_summary.json", "summary.txt",
        "game_file_integrity.json", "game_video_settings.json", "hardware_fingerprint.json",
        "input_coverage.json", "input_log.jsonl",
        "network_scans.json", "process_scans.json", "system_environment.json",
        "usb_devices.json",
    ];

    static readonly string[] Req070 =
    [
        "manifest.json", "verdict_summary.json", "summary.txt",
        "capture_diagnostics.json", "driver_scan.json",
        "game_file_integrity.json", "hardware_fingerprint.json", "input_log.jsonl",
        "network_scans.json", "peripheral_scan.json", "process_scans.json",
        "system_environment.json", "usb_devices.json",
    ];

    static readonly string[] Req050 =
    [
        "manifest.json", "summary.txt", "driver_scan.json", "game_file_integrity.json",
        "hardware_fingerprint.json", "input_log.jsonl", "mouse_events.jsonl", "mouse_telemetry.jsonl",
        "peripheral_scan.json", "process_scans.json", "system_environment.json", "usb_devices.json",
    ];

    static readonly string[] ReqLegacy =
    [
        "manifest.json", "input_log.jsonl", "peripheral_scan.json", "process_scans.json",
    ];

    /// <summary>An entry's existence is itself a floor on the client version.</summary>
    static readonly (string Entry, Version Floor)[] VersionFloorMarkers =
    [
        ("input_coverage.json", new Version(0, 7, 7)),
        ("game_video_settings.json", new Version(0, 7, 1)),
        ("capture_diagnostics.json", new Version(0, 6, 3)),
        ("verdict_summary.json", new Version(0, 5, 5)),
    ];

    /// <summary>
    /// Returns the highest floor among the markers present, or null when none are present; a bundle
    /// holding verdict_summary.json and capture_diagnostics.json gets 0.6.3.
    /// </summary>
    static Version? MarkerFloor(HashSet<string> members)
    {
        Version? floor = null;
        foreach (var (entry, version) in VersionFloorMarkers)
            if (members.Contains(entry) && (floor == null || version > floor))
                floor = version;
        return floor;
    }

    static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Evidence redacted by design, not tampering: the bundle is signed (RawBundleHash:hmac) so it
    /// must be redacted BEFORE signing and can't be "fixed" later — the player never re-uploads, so
    /// their YAML never exists unredacted on the server, and (since 0.7.6.0) the raw file isn't sent
    /// at all. The manifest hash stays as the proof of which file the player scanned.
    /// Nothing else gets this exemption, and it never excuses a MISSING entry.
    /// </summary>
    static bool IsRedactionExempt(string name) =>
        name.StartsWith("peripheral_configs/", StringComparison.Ordinal)
        || name.StartsWith("peripheral_configs\\", StringComparison.Ordinal);

    public sealed record Result(
        IReadOnlyList<string> MissingRequired,
        IReadOnlyList<string> HashMismatches,
        IReadOnlyList<string> ListedButAbsent,
        bool HmacPresent,
        bool? HmacValid,
        bool ManifestReadable,
        IReadOnlyList<string>? DuplicateEntries = null,
        string? ClaimedClientVersion = null,
        string? EvidenceVersionFloor = null,
        string? TokenClientVersion = null)
    {
        /// <summary>The bundle's own evidence implies a newer client than its metadata claims.</summary>
        public bool VersionUnderstated => EvidenceVersionFloor != null;

        /// <summary>metadata.client_version and the token's client_version disagree.</summary>
        public bool VersionDisagreesWithToken
        {
            get
            {
                if (TokenClientVersion == null || ClaimedClientVersion == null) return false;
                // When both strings parse, they are compared as normalized versions; otherwise the
                // fallback is a case-insensitive text comparison.
                if (Version.TryParse(TokenClientVersion, out var a) && Version.TryParse(ClaimedClientVersion, out var b))
                    return Normalize(a) != Normalize(b);
                return !string.Equals(TokenClientVersion, ClaimedClientVersion, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The HMAC counts only when the manifest had an hmac and the caller reported it invalid,
        /// so a null hmacValid is no finding. VersionDisagreesWithToken is not part of this
        /// roll-up.
        /// </summary>
        public bool AnyFinding => MissingRequired.Count > 0 || HashMismatches.Count > 0
            || ListedButAbsent.Count > 0 || (DuplicateEntries?.Count ?? 0) > 0
            || VersionUnderstated || !ManifestReadable || (HmacPresent && HmacValid == false);
    }

    public static Result Inspect(ZipArchive zip, string clientVersion, bool? hmacValid = null,
        string? tokenClientVersion = null)
    {
        // Entries with an empty Name are directory entries, so they are dropped; paths are kept as
        // FullName, which is the form manifest keys and required names use.
        var names = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).Select(e => e.FullName).ToList();
        var members = new HashSet<string>(names, StringComparer.Ordinal);

        // Any FullName that occurs more than once is listed once, sorted ordinally so the output
        // order is stable.
        var duplicates = names
            .GroupBy(n => n, StringComparer.Ordinal).Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        Dictionary<string, string>? recorded = null;
        string? hmac = null;
        var manifestOk = false;

        try
        {
            var manifestEntry = zip.GetEntry("manifest.json");
            if (manifestEntry != null)
            {
                using var manifestStream = manifestEntry.Open();
                using var doc = JsonDocument.Parse(manifestStream);
                // This is set only after the parse succeeds, so malformed JSON leaves it false via
                // the catch. A parsed manifest with no fileHashes object leaves recorded null, and
                // the hash checks below are skipped.
                manifestOk = true;
                if (doc.RootElement.TryGetProperty("fileHashes", out var hashes)
                    && hashes.ValueKind == JsonValueKind.Object)
                {
                    recorded = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var p in hashes.EnumerateObject())
                    {
                        // Hash values that are not strings are ignored rather than recorded.
                        if (p.Value.ValueKind == JsonValueKind.String)
                            recorded[p.Name] = p.Value.GetString() ?? "";
                    }
                }
                if (doc.RootElement.TryGetProperty("hmac", out var h) && h.ValueKind == JsonValueKind.String)
                    hmac = h.GetString();
            }
        }
        catch
        {
            manifestOk = false;
        }

        var floor = MarkerFloor(members);
        var claimed = Version.TryParse(clientVersion, out var cv) ? cv : null;
        string? understatedFloor = null;
        // The floor is used only when it exceeds the claim or the claim does not parse. For
        // example, a claim of "0.6.0" with game_video_settings.json present gives the floor
        // "0.7.1", which selects Req070.
        if (floor != null && (claimed == null || floor > claimed))
            understatedFloor = floor.ToString();

        var missing = RequiredEntriesFor(understatedFloor ?? clientVersion)
            .Where(r => !members.Contains(r)).ToList();

        var mismatches = new List<string>();
        var absent = new List<string>();
        if (recorded != null)
        {
            foreach (var (name, expectedHash) in recorded)
            {
                var entry = zip.GetEntry(name);
                // A listed file that is not in the zip is reported unless it is redaction-exempt.
                if (entry == null) { if (!IsRedactionExempt(name)) absent.Add(name); continue; }
                try
                {
                    using var s = entry.Open();
                    var bytes = ReadAll(s);
                    // The manifest hash is compared case-insensitively, so recorded uppercase hex
                    // still matches. A redaction-exempt entry (a pre-0.7.6 bundle's redacted
                    // copy) keeps the hash of the file as scanned, so its difference is no finding.
                    var actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
                    if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase) && !IsRedactionExempt(name))
                        mismatches.Add(name);
                }
                catch
                {
                    // A failure to open or read the entry is treated as a mismatch.
                    mismatches.Add(name);
                }
            }
        }

        return new Result(missing, mismatches, absent, hmac != null, hmacValid, manifestOk, duplicates,
            ClaimedClientVersion: clientVersion,
            EvidenceVersionFloor: understatedFloor,
            TokenClientVersion: tokenClientVersion);
    }

    /// <summary>
    /// Buffers the whole entry in memory so it can be hashed in a single call.
    /// </summary>
    static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
