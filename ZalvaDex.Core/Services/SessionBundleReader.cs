/*
 * Rebuilds a SessionData from a session bundle zip. Known JSON entries are deserialized into their
 * fields, JSON-lines streams are parsed line by line, and game config texts and manifest fields
 * are copied. Derived analyses then run on what was read. Every entry read passes through
 * BoundedStream, so an entry that inflates past its cap throws and is handled like a broken entry.
 * Failures are caught per entry, so one bad entry leaves its field empty or null while the rest
 * still load. Order matters: the mouse config and weapon timeline are read before the motion
 * analysis that takes them, and the manifest is read before the integrity check that needs its
 * client version.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

public static class SessionBundleReader
{
    /// <summary>
    /// This name is both read as an entry and matched against the memberless-artifact results to
    /// pick the motion status.
    /// </summary>
    internal const string MouseMotionEntry = "mouse_motion.jsonl";

    /// <summary>
    /// Game config limits: an entry whose declared size is over 256 KB is skipped unopened, at most
    /// 256 files are kept, and reading stops once the kept text reaches 8 MB of chars.
    /// </summary>
    private const long MaxCfgEntryBytes = 262_144;  // per-file cap (256 KB)
    private const int MaxCfgEntries = 256;           // max count
    private const long MaxCfgTotalChars = 8 * 1024 * 1024;  // total output cap (8 MB)

    // ZIP-bomb defence: the bundle may be a downloaded (untrusted) artifact, and entry sizes in the
    // central directory can lie, so cap what we actually inflate-and-parse. Caps are generous but
    // bound a decompression bomb that would OOM the admin's tooling. Over-cap ⇒ InvalidDataException
    // (swallowed by the caller's own catch).
    private const long MaxJsonEntryBytes = 64L * 1024 * 1024;    // per whole-object .json entry
    /// <summary>
    /// The cap applies to the whole JSON-lines entry, not to each line.
    /// </summary>
    private const long MaxJsonLinesBytes = 128L * 1024 * 1024;   // per JSON-lines entry

    /// <summary>
    /// Opening the zip is not guarded, so a missing or corrupt file throws to the caller. With
    /// includeRawInputStream=false, the raw streams and every analysis built on them are skipped.
    /// tokenClientVersion and hmacValid go only to the integrity check.
    /// </summary>
    public static SessionData? ReadFromZip(
        string zipPath,
        bool includeRawInputStream = true,
        string? tokenClientVersion = null,
        bool? hmacValid = null)
    {
        // The archive is disposed when this method returns, so everything needed must be read out
        // before then.
        using var zip = ZipFile.OpenRead(zipPath);

        var session = new SessionData();

        // ReadList appends into the session's existing lists. A missing or broken entry leaves the
        // list unchanged.
        ReadList<ScreenshotMetadata>(zip, "screenshots.json", session.Screenshots);
        ReadList<CaptureDiagnostic>(zip, "capture_diagnostics.json", session.CaptureDiagnostics);
        ReadList<SOCDViolation>(zip, "socd_violations.json", session.SnapTapViolations);
        ReadList<InputAnomaly>(zip, "input_anomalies.json", session.InputAnomalies);
        ReadList<MouseAnomaly>(zip, "mouse_anomalies.json", session.MouseAnomalies);
        ReadList<MouseBurstStat>(zip, "mouse_bursts.json", session.MouseBursts);
        ReadList<ProcessInfo>(zip, "process_scans.json", session.ProcessScans);
        ReadList<OverlayScanResult>(zip, "overlay_scans.json", session.OverlayScans);
        ReadList<NetworkScanResult>(zip, "network_scans.json", session.NetworkScans);
        ReadList<ConfigBindFinding>(zip, "config_bind_findings.json", session.ConfigBindFindings);
        ReadList<WheelTurboBurst>(zip, "wheel_turbo_bursts.json", session.WheelTurboBursts);
        ReadList<InputMultiplicationBurst>(zip, "input_multiplication_bursts.json", session.InputMultiplicationBursts);
        ReadList<ScanFailure>(zip, "scan_failures.json", session.ScanFailures);

        session.PeripheralScan = ReadObject<PeripheralScanResult>(zip, "peripheral_scan.json");
        // Raw Logitech DB parse for the macro store; mouse_config.json wins for MouseConfig, with the
        // peripheral scan's copy as fallback.
        var macroEntry = zip.GetEntry("peripheral_configs/Logitech GHUB Settings DB/settings.db");
        // An over-cap or corrupt settings.db fails this read alone, as an unparsed store.
        if (macroEntry != null)
        {
            try
            {
                using var es = macroEntry.Open();
                // The database bytes get the JSON per-entry cap and are buffered whole, because
                // the parser takes a byte array.
                using var bounded = new BoundedStream(es, MaxJsonEntryBytes);
                using var ms = new MemoryStream();
                bounded.CopyTo(ms);
                session.VendorMacroStore = GhubMacroStoreParser.Parse(ms.ToArray());
            }
            catch (Exception ex)
            {
                // Present=true with ParseError records that the store existed but couldn't be
                // read. This differs from a null store, which means the entry was absent. Only the
                // exception type name is kept.
                session.VendorMacroStore = new VendorMacroStore { Vendor = "Logitech GHUB", Present = true, ParseError = ex.GetType().Name };
            }
        }
        session.MouseConfig = ReadObject<MouseConfig>(zip, "mouse_config.json")
            ?? session.PeripheralScan?.MouseConfig;
        session.GameFileIntegrity = ReadObject<GameFileIntegrityResult>(zip, "game_file_integrity.json");
        session.FinalGameFileIntegrity = ReadObject<GameFileIntegrityResult>(zip, "final_game_file_integrity.json");
        session.DriverScan = ReadObject<DriverScanResult>(zip, "driver_scan.json");
        session.UsbDeviceScan = ReadObject<UsbDeviceScanResult>(zip, "usb_devices.json");
        session.SystemEnvironment = ReadObject<SystemEnvironment>(zip, "system_environment.json");
        session.GameVideoSettings = ReadObject<GameVideoSettings>(zip, "game_video_settings.json");
        session.GpuDriverProfile = ReadObject<GpuDriverProfileScan>(zip, "gpu_driver_profile.json");
        session.SteamActiveUser = ReadObject<SteamActiveUser>(zip, "steam_active_user.json");
        // The timeline must be read here, before the motion analysis below, which takes it as
        // input.
        session.Weapons = ReadObject<WeaponTimeline>(zip, "weapon_timeline.json");
        // input_coverage.json is an object {diagnostics, motionPacketsAccumulated,
        // motionPacketsUnfocused, motionStartError, ...}.
        var coverage = ReadObject<InputCoverageReport>(zip, "input_coverage.json");
        if (coverage != null)
        {
            // InputCoverageRecorded is set only on this path, so it separates a present coverage
            // report from zero counts.
            session.InputDiagnostics = coverage.Diagnostics;
            session.MotionPacketsAccumulated = coverage.MotionPacketsAccumulated;
            session.MotionPacketsUnfocused = coverage.MotionPacketsUnfocused;
            session.MotionStartError = coverage.MotionStartError;
            session.InputCoverageRecorded = true;
        }
        session.SocdCoverage = ReadObject<SocdCoverageReport>(zip, "socd_coverage.json");
        session.HardwareFingerprint = ReadObject<HardwareFingerprint>(zip, "hardware_fingerprint.json");
        // This scan runs before the raw streams so that the motion status below can check the
        // motion entry against its results.
        session.MemberlessArtifacts = MemberlessArtifactScanner.Scan(zip);

        if (includeRawInputStream)
        {
            ReadJsonLines<InputEvent>(zip, "input_log.jsonl", session.RawInputEvents);
            ReadJsonLines<MouseEvent>(zip, "mouse_events.jsonl", session.RawMouseEvents);
            // One pass: the telemetry context is composed from the samples, and the
            // absence/unreadable distinction reads the same entry-level outcome the raw read did.
            var telemetrySamples = new List<MouseTelemetrySample>();
            var telemetryStatus = ReadJsonLinesWithStatus<MouseTelemetrySample>(zip, "mouse_telemetry.jsonl", telemetrySamples);
            session.MouseTelemetry = MouseTelemetryContextAnalyzer.Analyze(telemetrySamples, telemetryStatus);
            var motionBuckets = new List<MouseMotionBucket>();
            // The raw outcome is used instead of the telemetry status mapping because motion needs
            // a fourth case, Memberless.
            var motionOutcome = ReadJsonLinesOutcome<MouseMotionBucket>(zip, MouseMotionEntry, motionBuckets);
            // Absent and Unreadable are matched first, so only an entry that actually yielded
            // buckets can be marked Memberless.
            var motionStatus = motionOutcome switch
            {
                JsonLinesOutcome.Absent => MouseMotionStatus.Absent,
                JsonLinesOutcome.Unreadable => MouseMotionStatus.Unreadable,
                // Readable buckets in an entry flagged as memberless are not trusted.
                _ when session.MemberlessArtifacts.Any(a =>
                    string.Equals(a.EntryName, MouseMotionEntry, StringComparison.OrdinalIgnoreCase))
                    => MouseMotionStatus.Memberless,
                _ => MouseMotionStatus.Ok
            };
            // This depends on RawMouseEvents being filled above, so it must stay after that read.
            session.MouseMotion = MouseMotionContextAnalyzer.Analyze(
                motionBuckets,
                motionStatus,
                session.RawMouseEvents,
                session.MouseConfig?.Cpi,
                session.Weapons);
            // The assessment is built only from the motion context, so it exists only when raw
            // streams are read.
            session.RecoilAssessment = RecoilControlSeparator.Assess(
                session.MouseMotion,
                RecoilCalibrationSource.Current);
        }

        // The manifest is read before the integrity check because that check takes
        // session.ClientVersion.
        ReadGameConfigs(zip, session);
        ReadManifestFields(zip, session);
        try { session.BundleIntegrity = BundleIntegrityChecker.Inspect(zip, session.ClientVersion, hmacValid, tokenClientVersion); }
        catch { /* integrity is advisory — never break the main read */ }

        return session;
    }

    /// <summary>
    /// Keys are the path after game_configs/, so nested folders keep their subpath. For example,
    /// game_configs/cfg/autoexec.cfg is stored as cfg/autoexec.cfg.
    /// </summary>
    private static void ReadGameConfigs(ZipArchive zip, SessionData session)
    {
        // The bundle's game_configs/* entries are untrusted: the name comes from the zip entry path
        // and the content is raw cfg text. Bound the entry count, per-file size, and total output
        // here. TotalChars counts UTF-16 chars, not UTF-8 bytes.
        int entryCount = 0;
        long totalChars = 0;

        foreach (var entry in zip.Entries)
        {
            // Skips entries outside the prefix, the folder entry itself, directory entries (empty
            // Name), and entries whose declared size is over the cap. Declared sizes can be wrong,
            // so the read below is bounded as well.
            if (entry.FullName.Length <= "game_configs/".Length
                || !entry.FullName.StartsWith("game_configs/", StringComparison.Ordinal)
                || string.IsNullOrEmpty(entry.Name)
                || entry.Length > MaxCfgEntryBytes)
                continue;

            // Both checks stop the loop for good. The total is checked before each read, so the
            // last file kept can push the total past 8 MB by at most one file's worth.
            if (entryCount >= MaxCfgEntries) break;
            if (totalChars >= MaxCfgTotalChars) return;

            string filename = entry.FullName[("game_configs/".Length)..];
            // When the zip holds duplicate names, the first one read successfully is kept.
            if (session.GameConfigContents.ContainsKey(filename)) continue;

            try
            {
                // StreamReader decodes UTF-8 by default and honours a BOM. A file that passes the
                // cap mid-read throws, is dropped rather than stored truncated, and doesn't count
                // toward entryCount.
                using var reader = new StreamReader(new BoundedStream(entry.Open(), MaxCfgEntryBytes));
                var content = reader.ReadToEnd();
                session.GameConfigContents[filename] = content;
                entryCount++;
                totalChars += content.Length;
            }
            catch { }
        }
    }

    /// <summary>
    /// The entry must be a JSON array. A non-array or a parse failure adds nothing.
    /// </summary>
    private static void ReadList<T>(ZipArchive zip, string entryName, List<T> target)
    {
        var list = ReadObject<List<T>>(zip, entryName);
        if (list != null) target.AddRange(list);
    }

    /// <summary>
    /// A bad line is skipped. An open or cap failure ends the read but keeps the rows already
    /// added, so a stream cut by the cap yields a partial list with no signal.
    /// </summary>
    private static void ReadJsonLines<T>(ZipArchive zip, string entryName, List<T> target)
    {
        try
        {
            var entry = zip.GetEntry(entryName);
            if (entry == null) return;

            using var stream = entry.Open();
            using var reader = new StreamReader(new BoundedStream(stream, MaxJsonLinesBytes));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines are skipped, and a line that deserializes to null (the literal null)
                // is dropped.
                if (line.Length == 0) continue;
                try
                {
                    var obj = JsonSerializer.Deserialize<T>(line);
                    if (obj != null) target.Add(obj);
                }
                catch {}
            }
        }
        catch {}
    }

    // Absent = entry missing; Ok = ≥1 valid line; Unreadable = zero valid lines, whether from an
    // open/read failure, per-line parse errors, or no parsable lines at all.
    private static MouseTelemetryStatus ReadJsonLinesWithStatus<T>(ZipArchive zip, string entryName, List<T> target)
        => ReadJsonLinesOutcome(zip, entryName, target) switch
        {
            JsonLinesOutcome.Absent => MouseTelemetryStatus.Absent,
            JsonLinesOutcome.Ok => MouseTelemetryStatus.Ok,
            _ => MouseTelemetryStatus.Unreadable
        };

    /// <summary>
    /// Uses the same line loop as ReadJsonLines but reports an outcome. A read failure returns
    /// Unreadable even when some rows were already added, so callers can receive rows together with
    /// an Unreadable status.
    /// </summary>
    private static JsonLinesOutcome ReadJsonLinesOutcome<T>(ZipArchive zip, string entryName, List<T> target)
    {
        ZipArchiveEntry? entry;
        try { entry = zip.GetEntry(entryName); }
        catch { return JsonLinesOutcome.Unreadable; }
        if (entry == null) return JsonLinesOutcome.Absent;

        // Only rows added by this call count, so a target that already held items can't make an
        // empty entry look Ok.
        var before = target.Count;
        try
        {
            using var stream = entry.Open();
            using var reader = new StreamReader(new BoundedStream(stream, MaxJsonLinesBytes));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                try
                {
                    var obj = JsonSerializer.Deserialize<T>(line);
                    if (obj != null) target.Add(obj);
                }
                catch { }
            }
        }
        catch { return JsonLinesOutcome.Unreadable; }

        // An empty entry, or one whose lines all fail to parse, is Unreadable rather than Absent.
        return target.Count > before ? JsonLinesOutcome.Ok : JsonLinesOutcome.Unreadable;
    }

    /// <summary>
    /// A missing entry, an exceeded cap and bad JSON all return null, so callers can't tell absent
    /// from broken.
    /// </summary>
    private static T? ReadObject<T>(ZipArchive zip, string entryName) where T : class
    {
        try
        {
            var entry = zip.GetEntry(entryName);
            if (entry == null) return null;

            using var stream = entry.Open();
            using var bounded = new BoundedStream(stream, MaxJsonEntryBytes);
            return JsonSerializer.Deserialize<T>(bounded);
        }
        catch { return null; }
    }

    /// <summary>
    /// Only values of the expected JSON kind are taken. Anything else leaves the session's current
    /// value. An exception partway keeps the fields already set.
    /// </summary>
    private static void ReadManifestFields(ZipArchive zip, SessionData session)
    {
        try
        {
            var entry = zip.GetEntry("manifest.json");
            if (entry == null) return;

            using var stream = entry.Open();
            using var bounded = new BoundedStream(stream, MaxJsonEntryBytes);
            using var doc = JsonDocument.Parse(bounded);
            var root = doc.RootElement;

            if (root.TryGetProperty("steamId", out var sid) && sid.ValueKind == JsonValueKind.String)
                session.SteamId = sid.GetString() ?? "";

            if (root.TryGetProperty("machineName", out var mn) && mn.ValueKind == JsonValueKind.String)
                session.MachineName = mn.GetString() ?? "";

            if (root.TryGetProperty("osVersion", out var ov) && ov.ValueKind == JsonValueKind.String)
                session.OsVersion = ov.GetString() ?? "";

            if (root.TryGetProperty("clientVersion", out var cv) && cv.ValueKind == JsonValueKind.String)
                session.ClientVersion = cv.GetString() ?? "";

            if (root.TryGetProperty("platform", out var pf) && pf.ValueKind == JsonValueKind.String)
                session.Platform = pf.GetString() ?? session.Platform;

            if (root.TryGetProperty("dodInstallPath", out var dodPath) && dodPath.ValueKind == JsonValueKind.String)
                session.DodInstallPath = dodPath.GetString();

            if (root.TryGetProperty("dodPathResolution", out var pathResolution) && pathResolution.ValueKind == JsonValueKind.String)
                session.DodPathResolution = pathResolution.GetString() ?? session.DodPathResolution;

            if (root.TryGetProperty("sessionStart", out var ss) && ss.ValueKind == JsonValueKind.String)
            {
                // A timestamp with an offset is converted to UTC: "12:00+02:00" becomes 10:00 UTC.
                // One with no offset is taken as UTC as written. An unparsable string leaves the
                // field unchanged.
                if (DateTime.TryParse(ss.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                    session.SessionStart = dt;
            }

            if (root.TryGetProperty("sessionEnd", out var se) && se.ValueKind == JsonValueKind.String)
            {
                if (DateTime.TryParse(se.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                    session.SessionEnd = dt;
            }

            // Non-string items are skipped, and names are appended to whatever the list already
            // holds.
            if (root.TryGetProperty("knownCheatProcesses", out var kcp) && kcp.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in kcp.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var val = item.GetString();
                        if (val != null) session.KnownCheatProcesses.Add(val);
                    }
                }
            }

            // The value is accepted only if it fits in Int32. A fractional or oversized number is
            // ignored.
            if (root.TryGetProperty("overlayScansPerformed", out var osp) && osp.ValueKind == JsonValueKind.Number && osp.TryGetInt32(out var count))
                session.OverlayScansPerformed = count;

            if (root.TryGetProperty("sessionEndReason", out var sr) && sr.ValueKind == JsonValueKind.String)
                session.SessionEndReason = sr.GetString() ?? session.SessionEndReason;
        }
        catch { }
    }

    // Pass-through stream that aborts once more than `_cap` decompressed bytes have been read — the
    // ZIP-bomb guard. Deliberately one-way (only Read/dispose matter): every consumer here
    // deserializes and discards, so Seek/Write/Length throw clean.
    private sealed class BoundedStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _cap;
        /// <summary>
        /// Running total of bytes returned by the inner stream, also reported as Position.
        /// </summary>
        private long _read;

        public BoundedStream(Stream inner, long cap) { _inner = inner; _cap = cap; }

        /// <summary>
        /// The check runs after the inner read, so up to one buffer beyond the cap is read before
        /// the throw. Exactly _cap bytes is allowed, and one byte more throws.
        /// </summary>
        private void Account(int n)
        {
            _read += n;
            if (_read > _cap)
                throw new InvalidDataException($"bundle entry exceeded {_cap} bytes (possible decompression bomb)");
        }

        /// <summary>
        /// Both synchronous Read overloads go through Account, so the cap holds whichever one the
        /// reader or deserializer calls.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { var n = _inner.Read(buffer, offset, count); Account(n); return n; }
        public override int Read(Span<byte> buffer) { var n = _inner.Read(buffer); Account(n); return n; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Disposing the wrapper also disposes the entry stream, so a using on the wrapper
            // alone closes both.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Absent means no entry. Ok means at least one row was added. Unreadable means an open or read
    /// failure, or zero rows parsed.
    /// </summary>
    private enum JsonLinesOutcome { Absent, Ok, Unreadable }
}
