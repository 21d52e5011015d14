using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Packages a session into the evidence zip that SessionBundleReader reads, signs its manifest
/// with the 32-byte session key from login and seals the zip in an AES-256-GCM container keyed by
/// the same key. The cleartext zip exists only in memory.
/// </summary>
public static class TamperEvidentPackager
{
    // Container: [0..3] magic "ZDB1", [4..15] nonce, [16..31] tag, [32..] the encrypted zip.
    private static ReadOnlySpan<byte> Magic => "ZDB1"u8;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int HeaderSize = 4 + NonceSize + TagSize;

    /// <summary>
    /// Folders of the per-scan temp dir that go into the bundle under the same relative names:
    /// screenshots, game files copied for review (their BundleReviewPath) and the player's
    /// configs, already redacted when they were collected.
    /// </summary>
    private static readonly string[] TempDirFolders = ["screenshots", "review_files", "game_configs"];

    /// <summary>
    /// The staged bundle's path, fixed by the player and the session start so crash recovery can
    /// tell whether a normal stop already wrote it. The Steam ID's colons become underscores, as
    /// Windows allows no colon in a file name.
    /// </summary>
    public static string GetStagedZipPath(SessionData session, string stagingDir) =>
        Path.Combine(stagingDir, $"ELLEREL_AC_{session.SteamId.Replace(':', '_')}_{session.SessionStart:yyyyMMdd_HHmmss}.zip");

    /// <summary>
    /// Writes the encrypted bundle of the session to <see cref="GetStagedZipPath"/> in
    /// outputDir and returns that path. A null stream (nothing recorded, as at crash recovery)
    /// leaves its entry out, which the reader reports as Absent rather than Unreadable.
    /// </summary>
    public static string PackageEncrypted(
        SessionData session,
        byte[] sessionKey,
        string outputDir,
        string tempDir,
        IReadOnlyList<InputEvent> inputEvents,
        IReadOnlyList<MouseEvent>? mouseEvents,
        IReadOnlyList<MouseTelemetrySample>? telemetry,
        double inhumanReactionMs,
        IReadOnlyList<MouseMotionBucket>? motion)
    {
        var entries = new List<(string Name, byte[] Bytes, DateTime Modified)>();
        void Add(string name, byte[] bytes) => entries.Add((name, bytes, DateTime.Now));
        void AddJson(string name, object? value) => Add(name, JsonSerializer.SerializeToUtf8Bytes(value));

        AddJson("screenshots.json", session.Screenshots);
        AddJson("capture_diagnostics.json", session.CaptureDiagnostics);
        AddJson("socd_violations.json", session.SnapTapViolations);
        AddJson("input_anomalies.json", session.InputAnomalies);
        AddJson("mouse_anomalies.json", session.MouseAnomalies);
        AddJson("mouse_bursts.json", session.MouseBursts);
        AddJson("process_scans.json", session.ProcessScans);
        AddJson("overlay_scans.json", session.OverlayScans);
        AddJson("network_scans.json", session.NetworkScans);
        AddJson("config_bind_findings.json", session.ConfigBindFindings);
        AddJson("wheel_turbo_bursts.json", session.WheelTurboBursts);
        AddJson("input_multiplication_bursts.json", session.InputMultiplicationBursts);
        AddJson("scan_failures.json", session.ScanFailures);
        // Whole-object entries are written even when null ("null"), so a scan that produced
        // nothing still leaves its required entry in place and reads back as null.
        AddJson("peripheral_scan.json", session.PeripheralScan);
        AddJson("mouse_config.json", session.MouseConfig);
        AddJson("game_file_integrity.json", session.GameFileIntegrity);
        AddJson("final_game_file_integrity.json", session.FinalGameFileIntegrity);
        AddJson("driver_scan.json", session.DriverScan);
        AddJson("usb_devices.json", session.UsbDeviceScan);
        AddJson("system_environment.json", session.SystemEnvironment);
        AddJson("game_video_settings.json", session.GameVideoSettings);
        AddJson("gpu_driver_profile.json", session.GpuDriverProfile);
        AddJson("steam_active_user.json", session.SteamActiveUser);
        AddJson("weapon_timeline.json", session.Weapons);
        AddJson("socd_coverage.json", session.SocdCoverage);
        AddJson("hardware_fingerprint.json", session.HardwareFingerprint);
        // Unrecorded coverage is written as null so the reader does not take zero counts as
        // measured.
        AddJson("input_coverage.json", session.InputCoverageRecorded
            ? new InputCoverageReport
            {
                Diagnostics = session.InputDiagnostics,
                MotionPacketsAccumulated = session.MotionPacketsAccumulated,
                MotionPacketsUnfocused = session.MotionPacketsUnfocused,
                MotionStartError = session.MotionStartError,
            }
            : null);

        Add("input_log.jsonl", JsonLines(inputEvents));
        if (mouseEvents != null) Add("mouse_events.jsonl", JsonLines(mouseEvents));
        if (telemetry != null) Add("mouse_telemetry.jsonl", JsonLines(telemetry));
        if (motion != null) Add(SessionBundleReader.MouseMotionEntry, JsonLines(motion));

        var verdict = SummaryGenerator.GenerateStructuredVerdict(session);
        AddJson("verdict_summary.json", verdict);
        Add("summary.txt", Encoding.UTF8.GetBytes(Summary(session, verdict, inputEvents.Count, inhumanReactionMs)));

        foreach (var folder in TempDirFolders)
        {
            var dir = Path.Combine(tempDir, folder);
            if (!Directory.Exists(dir)) continue;
            // The file's own modification time is kept on its entry; for a config that is when
            // the player last changed it.
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                entries.Add((folder + "/" + Path.GetRelativePath(dir, file).Replace('\\', '/'),
                    File.ReadAllBytes(file), File.GetLastWriteTime(file)));
        }

        // A single-file vendor store (G HUB's settings.db) is copied under its software name, the
        // entry the reader parses for the macro store. One that is locked or gone is left out.
        foreach (var p in session.PeripheralScan?.Entries ?? [])
        {
            try
            {
                if (!File.Exists(p.Path)) continue;
                using var fs = new FileStream(p.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var copy = new MemoryStream();
                fs.CopyTo(copy);
                entries.Add(($"peripheral_configs/{p.Software}/{Path.GetFileName(p.Path)}", copy.ToArray(),
                    File.GetLastWriteTime(p.Path)));
            }
            catch { }
        }

        var fileHashes = entries.ToDictionary(e => e.Name, e => Convert.ToHexStringLower(SHA256.HashData(e.Bytes)));
        AddJson("manifest.json", new
        {
            steamId = session.SteamId,
            machineName = session.MachineName,
            osVersion = session.OsVersion,
            clientVersion = AuthenticationService.ClientVersion,
            platform = session.Platform,
            dodInstallPath = session.DodInstallPath,
            dodPathResolution = session.DodPathResolution,
            sessionStart = session.SessionStart,
            sessionEnd = session.SessionEnd,
            knownCheatProcesses = session.KnownCheatProcesses,
            overlayScansPerformed = session.OverlayScansPerformed,
            sessionEndReason = session.SessionEndReason,
            fileHashes,
            hmac = ManifestHmac(fileHashes, sessionKey),
        });

        using var zipBytes = new MemoryStream();
        using (var zip = new ZipArchive(zipBytes, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes, modified) in entries)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = modified;
                using var s = entry.Open();
                s.Write(bytes);
            }
        }

        var zipPath = GetStagedZipPath(session, outputDir);
        // Written beside and moved over, so a crash mid-write never leaves a truncated bundle that
        // recovery would take for a finished one.
        File.WriteAllBytes(zipPath + ".tmp", EncryptContainer(zipBytes.ToArray(), sessionKey));
        File.Move(zipPath + ".tmp", zipPath, overwrite: true);
        return zipPath;
    }

    /// <summary>True when the bytes open with the container's magic (pass at least the first 4).</summary>
    public static bool LooksEncrypted(ReadOnlySpan<byte> head) => head.StartsWith(Magic);

    /// <summary>Seals a cleartext zip under the key with a fresh nonce.</summary>
    public static byte[] EncryptContainer(byte[] plaintext, byte[] sessionKey)
    {
        var container = new byte[HeaderSize + plaintext.Length];
        Magic.CopyTo(container);
        var nonce = container.AsSpan(4, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(sessionKey, TagSize);
        aes.Encrypt(nonce, plaintext, container.AsSpan(HeaderSize), container.AsSpan(4 + NonceSize, TagSize));
        return container;
    }

    /// <summary>
    /// Opens a container sealed by <see cref="EncryptContainer"/>; throws a
    /// CryptographicException when the key is wrong or a byte was changed.
    /// </summary>
    public static byte[] DecryptContainer(byte[] container, byte[] sessionKey)
    {
        var plaintext = new byte[container.Length - HeaderSize];
        using var aes = new AesGcm(sessionKey, TagSize);
        aes.Decrypt(container.AsSpan(4, NonceSize), container.AsSpan(HeaderSize),
            container.AsSpan(4 + NonceSize, TagSize), plaintext);
        return plaintext;
    }

    /// <summary>
    /// Re-signs the manifest of a cleartext bundle with another key and returns the new zip; the
    /// entries and their recorded hashes are unchanged.
    /// </summary>
    public static byte[] RekeyManifestHmac(byte[] plaintextZip, byte[] sessionKey)
    {
        using var zipBytes = new MemoryStream();
        zipBytes.Write(plaintextZip);
        using (var zip = new ZipArchive(zipBytes, ZipArchiveMode.Update, leaveOpen: true))
        {
            using var s = zip.GetEntry("manifest.json")!.Open();
            var manifest = JsonNode.Parse(s)!.AsObject();
            var fileHashes = manifest["fileHashes"]!.AsObject()
                .ToDictionary(p => p.Key, p => p.Value!.GetValue<string>());
            manifest["hmac"] = ManifestHmac(fileHashes, sessionKey);
            s.SetLength(0);
            JsonSerializer.Serialize(s, manifest);
        }
        return zipBytes.ToArray();
    }

    /// <summary>A JSON-lines record with no member: exactly <c>{}</c>.</summary>
    public static bool IsMemberlessJson(ReadOnlySpan<byte> json) => json.SequenceEqual("{}"u8);

    /// <summary>
    /// The manifest's hmac: lower-case hex HMAC-SHA256 under the session key of one
    /// "name:sha256\n" line per fileHashes entry, in ordinal name order.
    /// </summary>
    private static string ManifestHmac(Dictionary<string, string> fileHashes, byte[] sessionKey)
    {
        var signed = string.Concat(fileHashes.OrderBy(h => h.Key, StringComparer.Ordinal)
            .Select(h => h.Key + ":" + h.Value + "\n"));
        return Convert.ToHexStringLower(HMACSHA256.HashData(sessionKey, Encoding.UTF8.GetBytes(signed)));
    }

    private static byte[] JsonLines<T>(IEnumerable<T> records)
    {
        using var ms = new MemoryStream();
        foreach (var r in records)
        {
            JsonSerializer.Serialize(ms, r);
            ms.WriteByte((byte)'\n');
        }
        return ms.ToArray();
    }

    /// <summary>The human-readable summary.txt for an admin opening the bundle.</summary>
    private static string Summary(SessionData session, VerdictSummary verdict, int inputEventCount, double inhumanReactionMs)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Player: {session.Nickname} ({session.SteamId})");
        sb.AppendLine($"Client: {AuthenticationService.ClientVersion} on {session.Platform} ({session.OsVersion})");
        sb.AppendLine($"Session: {session.SessionStart:u} to {session.SessionEnd:u}, ended: {session.SessionEndReason}");
        sb.AppendLine($"Verdict: {verdict.OverallLabel}");
        foreach (var f in verdict.Flags)
            sb.AppendLine($"  {f.Code} (weight {f.Weight}, x{f.Count}): {f.Label}");
        sb.AppendLine($"Input events: {inputEventCount}; screenshots: {session.Screenshots.Count}; scan failures: {session.ScanFailures.Count}");
        sb.AppendLine($"SOCD violations: {session.SnapTapViolations.Count}; input anomalies: {session.InputAnomalies.Count}; mouse anomalies: {session.MouseAnomalies.Count}");
        sb.AppendLine($"Reactions under {inhumanReactionMs} ms: {session.InputAnomalies.Count(a => a.Type == AnomalyType.InhumanReaction)}");
        return sb.ToString();
    }
}
