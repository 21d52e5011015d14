using System.Collections.Concurrent;
using System.Net.Http.Json;

namespace ZalvaDex.Desktop.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalvaDex.Core;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

/// <summary>
/// Manages an anti-cheat session: starts monitoring, collects evidence, and packages results.
/// Creates a tamper-evident bundle with integrity hash for server upload.
/// </summary>
public class SessionManager
{
    private readonly AuthResult _auth;
    private readonly ZalvaDex.Core.Config.AppSettings _settings;
    private readonly SessionData _session;
    private readonly IInputMonitor _inputMonitor;
    private readonly IScreenCapture _screenshotService;
    private readonly IProcessScanner _processScanner;
    private readonly IPeripheralScanner _peripheralScanner;
    private readonly byte[] _sessionKey;
    private readonly string _tempDir;

    // Every access to _allInputEvents locks the list itself; PublishRawInputEvents copies it
    // into _session.RawInputEvents under _evidenceLock.
    private readonly List<InputEvent> _allInputEvents = new();
    private readonly List<MouseEvent> _allMouseEvents = new();
    private readonly List<MouseTelemetrySample> _allMouseTelemetry = new();
    private readonly List<MouseMotionBucket> _allMouseMotion = new();
    private readonly string _reviewFilesDir;
    private DateTime _sessionStartTime; // monotonic enough for interval comparison (UTC)
    private Manifest? _gameFilesManifest;                    // baseline, fetched at startup
    private Timer? _screenshotTimer;
    private Timer? _processScanTimer;
    private Timer? _eventDrainTimer;
    private Timer? _overlayScanTimer;
    private Timer? _networkScanTimer;
    private Timer? _checkpointTimer;
    private Timer? _heartbeatTimer;
    private const int HeartbeatIntervalMs = 30_000;
    private ForegroundEventHook? _foregroundHook;
    private const int CheckpointIntervalMs = 120_000; // 2 minutes
    private static readonly HttpClient s_matchHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    private Task? _startupScansTask;
    private static readonly string[] StartupScanOrder =
    {
        "SteamActiveUser", "ScanGameConfigs", "ScanGameVideoSettings", "FetchGameFilesManifest",
        "GameFileIntegrity", "UsbDeviceScan", "SystemEnvironment", "HardwareFingerprint",
        "DriverScan", "PeripheralScan", "GpuDriverProfileScan",
    };
    private int _startupScansCompleted;
    private MatchIdResolver? _matchResolver;
    private System.Runtime.GCLatencyMode _priorGcLatencyMode = System.Runtime.GCLatencyMode.Interactive;
    private readonly object _screenshotNullReasonsLock = new();
    private readonly object _processScanLock = new();     // guards ProcessScans and KnownCheatProcesses
    private readonly object _evidenceLock = new();        // guards the session collections the overlay/network/process scans write
    private readonly object _stopLock = new();            // guards _stoppedZipPath / _stopInProgress
    private readonly object _captureSerializeLock = new(); // serializes the per-capture diagnostic bookkeeping

    private const int INITIAL_PHASE_SECONDS = 300;      // 5 min
    private const int INITIAL_INTERVAL_MS = 60_000;     // 60s during initial phase
    private const int RANDOM_MIN_MS = 45_000;           // 45s
    private const int RANDOM_MAX_MS = 180_000;          // 3min
    private int _screenshotCaptureAttempts;
    private int _screenshotCaptureNullReturns;
    // Display-topology signature of the last diagnostic, for mid-session display-change detection.
    private (int W, int H, bool ModeChanged, bool CoversMonitor) _lastDisplaySig;
    private bool _haveDisplaySig;
    private const int ExclusiveFullscreenBlindRun = 2;   // consecutive covered+blind captures ⇒ confident exclusive-fullscreen
    private int _blindCoveredRun;                        // current run length of exclusive-fullscreen-blind captures
    private const int BlindOnsetNotifyRun = 5;           // consecutive blind-coverage captures before the notice
    private bool _blindOnsetNotified;                    // one-shot
    private const int CapturePrecheckAttempts = 3;       // verdict from the first N covered-monitor scans, not the whole session
    private int _precheckAttempts;
    private int _precheckBlind;
    private int _processScanIntervalMs;       // cached from settings at Start() to avoid IO per iteration
    private string? _stoppedZipPath;
    private bool _stopInProgress;                 // concurrent callers get null instead of re-packaging
    private const int EventDrainIntervalMs = 5_000;  // drain queues every 5s to keep memory bounded
    private const int PerCollectorTimeoutMs = 15_000;   // hard cap on any one collector during Start; on timeout the collector is abandoned
    private const string StagingFolderName = "ELLEREL Anti-Cheat";

    /// <summary>Age after which an orphaned per-session temp directory is removed.</summary>
    public static readonly TimeSpan OrphanTempDirWindow = TimeSpan.FromHours(24);

    private static readonly object s_expiredPlanLock = new();
    private static List<string> s_expiredPlan = new();

    /// <summary>Raised with a user-facing notice when screen capture looks unreliable.</summary>
    public event Action<string>? CaptureHealthWarning;

    /// <summary>Raised when the SnapTap advisory state has been evaluated for this session.</summary>
    public event Action<SnapTapAdvisoryState>? SnapTapAdvisoryClassified;

    /// <summary>Total violations detected in this session.</summary>
    public int ViolationCount => _inputMonitor.TotalViolations;

    /// <summary>Total statistical anomalies detected (humanized inputs, etc).</summary>
    public int AnomalyCount => _inputMonitor.TotalAnomalies;

    /// <summary>UTC start of this session; the lower bound for "during this match."</summary>
    public DateTime SessionStartUtc => _session.SessionStart;

    /// <summary>
    /// Total input events observed this session: those already drained plus those still queued.
    /// </summary>
    public int TotalInputEventCount
    {
        get
        {
            int drained;
            lock (_allInputEvents) drained = _allInputEvents.Count;
            // Events are either already moved into _allInputEvents or still in the monitor's
            // queue. The queue is read outside the lock, so the sum can shift by a concurrent
            // drain.
            return drained + _inputMonitor.InputEvents.Count;
        }
    }

    /// <summary>Number of screenshots captured this session.</summary>
    public int ScreenshotCount
    {
        get
        {
            // The count is read under _evidenceLock because CaptureScreenshot adds to the list
            // under the same lock from timer and hook threads.
            lock (_evidenceLock) return _session.Screenshots.Count;   // guards the same list CaptureScreenshot mutates
        }
    }

    /// <summary>Match ID for this session.</summary>
    public string? MatchId => _session.MatchId;

    /// <summary>Server endpoint this session is connected to (IP:port).</summary>
    public string? ServerEndpoint => _session.ServerEndpoint;

    /// <summary>All distinct match_ids observed this session across all server connections.</summary>
    public IReadOnlyList<string> ObservedMatchIds => _session.ObservedMatchIds;

    /// <summary>
    /// Update-mechanism invocations drained from UpdateEventLog at the start of this session.
    /// </summary>
    public IReadOnlyList<UpdateAttemptRecord>? RecentUpdateAttempts => _session.RecentUpdateAttempts;

    /// <summary>
    /// The structured-verdict block for this session — the same one the report builders fold
    /// into the uploaded bundle.
    /// </summary>
    public VerdictSummary GetVerdict() => SummaryGenerator.GenerateStructuredVerdict(_session);

    /// <summary>
    /// Removes per-session temp directories under %TEMP% left behind by a force-kill or crash,
    /// once they're older than <see cref="OrphanTempDirWindow"/>. Directories that still carry a
    /// checkpoint and session key are kept for BundleRetentionPolicy.RetryWindow instead.
    /// </summary>
    public static int SweepOrphanTempDirs() =>
        SweepOrphanTempDirs(Path.Combine(Path.GetTempPath(), "ZalvaDex"), DateTime.UtcNow);

    /// <summary>Testable core; takes the root dir and "now" explicitly.</summary>
    internal static int SweepOrphanTempDirs(string root, DateTime nowUtc)
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(root))
                return 0;
            var cutoff = nowUtc - OrphanTempDirWindow;
            var checkpointCutoff = nowUtc - BundleRetentionPolicy.RetryWindow;
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                try
                {
                    // The temp staging fallback lives here too, and its bundles are no orphans.
                    if (Path.GetFileName(dir) == StagingFolderName) continue;
                    // A directory holding both checkpoint.json and session.key can still be
                    // rebuilt, so it gets the longer BundleRetentionPolicy.RetryWindow cutoff. Any
                    // other directory is removed 24 h after creation.
                    var effectiveCutoff = IsRecoverableSessionDir(dir) ? checkpointCutoff : cutoff;
                    // Age is measured by creation time. A dir created exactly at the cutoff is
                    // kept; only strictly older ones are deleted.
                    if (Directory.GetCreationTimeUtc(dir) >= effectiveCutoff)
                        continue;
                    Directory.Delete(dir, recursive: true);
                    removed++;
                }
                catch { }
            }
        }
        catch { }
        return removed;
    }

    /// <summary>
    /// Whether the directory carries both a checkpoint and a session key, i.e. enough to rebuild the bundle.
    /// </summary>
    internal static bool IsRecoverableSessionDir(string dir)
    {
        try
        {
            return File.Exists(Path.Combine(dir, "checkpoint.json"))
                && File.Exists(Path.Combine(dir, "session.key"));
        }
        catch
        {
            // An unreadable directory is treated as unrecoverable, so it falls under the shorter
            // 24 h cutoff.
            return false; // unreadable directory — treat as unrecoverable, same as a checkpoint-less one
        }
    }

    public SessionManager(AuthResult auth, ZalvaDex.Core.Config.AppSettings settings)
    {
        _auth = auth;
        _settings = settings;
        _session = new SessionData
        {
            SteamId = auth.SteamId,
            Nickname = auth.Nickname,
            SessionStart = DateTime.UtcNow
        };

        // Use the session key handed over at login; fall back to a fresh 32-byte key only if
        // none was available.
        _sessionKey = auth.SessionKey.Length == 32
            ? auth.SessionKey
            : RandomNumberGenerator.GetBytes(32);

        // The folder name comes from SessionStart at one-second resolution; SweepOrphanTempDirs
        // later ages these folders by creation time.
        _tempDir = Path.Combine(
            Path.GetTempPath(),
            "ZalvaDex",
            _session.SessionStart.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(Path.Combine(_tempDir, "screenshots"));
        _reviewFilesDir = Path.Combine(_tempDir, "review_files");
        Directory.CreateDirectory(_reviewFilesDir);

        _inputMonitor = PlatformServices.CreateInputMonitor(settings.Detection);
        _screenshotService = PlatformServices.CreateScreenCapture(_tempDir);
        _processScanner = PlatformServices.CreateProcessScanner();
        _peripheralScanner = PlatformServices.CreatePeripheralScanner();
    }

    /// <summary>
    /// Starts the monitoring session: begins input interception and screenshot capture.
    /// </summary>
    public void Start()
    {
        // Count swap failures the service logged since the last session: rename the log aside,
        // count its lines, then keep it as .prev when it had entries (or couldn't be read),
        // otherwise delete it. Best-effort throughout.
        try
        {
            var swapLog = Program.SwapFailureLogPath();
            if (!string.IsNullOrEmpty(swapLog) && File.Exists(swapLog))
            {
                // Renaming the log first means lines the service appends during the count go to a
                // fresh file instead of being lost or counted twice. The 8-hex-character Guid
                // suffix keeps concurrent drains from colliding.
                var cap = swapLog + ".draining-" + Guid.NewGuid().ToString("N")[..8];
                // If the rename fails, cap is set to null, so the log is left in place and nothing
                // is counted.
                try { File.Move(swapLog, cap); } catch { cap = null; }
                if (cap is not null)
                {
                    int? counted = null;
                    try
                    {
                        counted = File.ReadAllLines(cap).Length;
                        _session.SwapFailures = counted.Value;
                    }
                    finally
                    {
                        try
                        {
                            // A null count means the read threw. That file is kept as .prev
                            // alongside any non-empty one, and only a file read as empty is
                            // deleted. overwrite replaces the previous .prev.
                            if (counted is null or > 0)
                                File.Move(cap, swapLog + ".prev", overwrite: true);
                            else
                                File.Delete(cap);
                        }
                        catch { }
                    }
                }
            }
        }
        catch { }

        // Fold in update attempts recorded by prior updater/installer invocations.
        // DrainAndTruncate is best-effort, so this cannot fail the session start.
        try
        {
            var attempts = UpdateEventLog.DrainAndTruncate();
            _session.RecentUpdateAttempts.AddRange(attempts);
        }
        catch { }

        _inputMonitor.Start();
        try
        {
            // The prior mode is saved so Stop can restore it in its finally block.
            // SustainedLowLatency reduces blocking GC pauses while input is being captured.
            _priorGcLatencyMode = System.Runtime.GCSettings.LatencyMode;
            System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
        }
        catch { }

        // Heavy startup collection runs on a dedicated background thread at Lowest priority,
        // so the UI stays responsive and input capture isn't starved for CPU. Each collector
        // is bounded by TryScan's own wait (PerCollectorTimeoutMs).
        _startupScansTask = Task.Factory.StartNew(() =>
        {
            // This covers only the chain thread. Each TryScan runs its collector on a pool thread
            // and lowers that thread's priority separately.
            try { Thread.CurrentThread.Priority = ThreadPriority.Lowest; } catch { }

            TryScan(() => SteamActiveUserScanner.Scan(), r => _session.SteamActiveUser = r,
                ex => new SteamActiveUser { ScanTime = DateTime.UtcNow }, "SteamActiveUser");
            _startupScansCompleted = 1;

            TryScanVoid(ScanGameConfigs, nameof(ScanGameConfigs));
            _startupScansCompleted = 2;
            TryScanVoid(() =>
            {
                _session.GameVideoSettings = GameVideoSettingsScanner.Scan();
            }, "ScanGameVideoSettings");
            _startupScansCompleted = 3;
            TryScanVoid(FetchGameFilesManifest, nameof(FetchGameFilesManifest));
            _startupScansCompleted = 4;

            TryScan(() => PlatformServices.CreateGameFileScanner().Scan(_gameFilesManifest, _reviewFilesDir, "start"),
                r => _session.GameFileIntegrity = r,
                ex => new GameFileIntegrityResult(), "GameFileIntegrity");
            _startupScansCompleted = 5;

            // A pause of 5 s between heavier collectors spreads their CPU and IO load across the
            // first minute instead of bursting it at start.
            Thread.Sleep(EventDrainIntervalMs);

            TryScan(() => PlatformServices.CreateUsbDeviceScanner().Scan(), r => _session.UsbDeviceScan = r,
                ex => new UsbDeviceScanResult { ScanTime = DateTime.UtcNow }, "UsbDeviceScan");
            _startupScansCompleted = 6;

            Thread.Sleep(EventDrainIntervalMs);

            TryScan(() => PlatformServices.CreateSystemEnvironmentChecker().Check(), r => _session.SystemEnvironment = r,
                ex => new SystemEnvironment(), "SystemEnvironment");
            _startupScansCompleted = 7;

            Thread.Sleep(EventDrainIntervalMs);

            TryScan(() => PlatformServices.CreateHardwareFingerprinter().Collect(), r => _session.HardwareFingerprint = r,
                ex => new HardwareFingerprint(), "HardwareFingerprint");
            _startupScansCompleted = 8;

            Thread.Sleep(EventDrainIntervalMs);

            TryScan(() => PlatformServices.CreateDriverScanner().Scan(), r => _session.DriverScan = r,
                ex => new DriverScanResult { ScanTime = DateTime.UtcNow }, "DriverScan");
            _startupScansCompleted = 9;

            Thread.Sleep(EventDrainIntervalMs);

            TryScan(_peripheralScanner.Scan, r =>
            {
                _session.PeripheralScan = r;
                // MouseConfig is copied out of the peripheral result because the recoil analysis
                // in Stop reads _session.MouseConfig.
                _session.MouseConfig = r.MouseConfig;    // legacy shim for downstream packager
            }, ex => new PeripheralScanResult { ScanTime = DateTime.UtcNow }, "PeripheralScan");
            _startupScansCompleted = 10;

            // Evaluates and persists the SnapTap advisory for the player's own-machine panel.
            TryScanVoid(CacheSnapTapAdvisory, "SnapTapAdvisoryCache");

            Thread.Sleep(EventDrainIntervalMs);

            TryScan(GpuDriverProfileScanner.Scan, r => _session.GpuDriverProfile = r,
                ex => new GpuDriverProfileScan { ScanTime = DateTime.UtcNow }, "GpuDriverProfileScan");
            _startupScansCompleted = 11;
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // The setting is read once here; the process-scan loop re-arms with this cached value. A
        // due time of 0 fires the first scan immediately.
        _processScanIntervalMs = _settings.Detection.ProcessScanIntervalSeconds * 1000;
        _processScanTimer = new Timer(_ => RunProcessScanAndReschedule(), null, 0, Timeout.Infinite);

        _sessionStartTime = DateTime.UtcNow;
        // The first screenshot comes 10 s after start. Later ones follow the interval schedule in
        // CaptureAndReschedule.
        _screenshotTimer = new Timer(_ => CaptureAndReschedule(), null, 10_000, Timeout.Infinite);

        _eventDrainTimer = new Timer(_ => DrainAndReschedule(), null,
            EventDrainIntervalMs, Timeout.Infinite);

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The key is written beside the temp dir before the first checkpoint exists. A
                // checkpoint without a key would fail IsRecoverableSessionDir and could not be
                // rebuilt. If the write throws, no checkpoint timer is created.
                PendingUploadStore.WriteSessionKeyForRecovery(_tempDir, _sessionKey);
                _checkpointTimer = new Timer(
                    _ => CheckpointAndReschedule(),
                    null,
                    CheckpointIntervalMs,
                    Timeout.Infinite);
            }
            catch { }
        }

        if (PlatformServices.IsWindows)
        {
            // The first overlay scan waits 15 s, the first network scan 20 s, staggering them away
            // from the first collectors.
            var initialOverlayDelayMs = PerCollectorTimeoutMs;
            _overlayScanTimer = new Timer(_ => RunOverlayScan(), null, initialOverlayDelayMs, Timeout.Infinite);

            var initialNetworkScanDelayMs = 20_000;
            _networkScanTimer = new Timer(_ => RunNetworkScan(), null, initialNetworkScanDelayMs, Timeout.Infinite);

            try
            {
                // The hook calls CaptureScreenshot directly, so captures can arrive on its thread
                // as well as the timer's. That is why capture bookkeeping uses
                // _captureSerializeLock and Interlocked counters.
                _foregroundHook = new ForegroundEventHook(CaptureScreenshot);
                _foregroundHook.Start();
            }
            catch
            {
                _foregroundHook = null;
            }
        }

        if (PlatformServices.IsWindows && !string.IsNullOrWhiteSpace(_settings.ApiBaseUrl))
        {
            _matchResolver = new MatchIdResolver(s_matchHttp, _settings.ApiBaseUrl, _session);
            _matchResolver.Start();

            // The heartbeat fires first after 5 s, then every 30 s. Its task is discarded;
            // SendHeartbeatAsync swallows its own errors.
            _heartbeatTimer = new Timer(
                _ => _ = SendHeartbeatAsync(),
                null,
                EventDrainIntervalMs,
                HeartbeatIntervalMs);
        }
    }

    private async Task SendHeartbeatAsync()
    {
        try
        {
            var baseUrl = _settings.ApiBaseUrl.TrimEnd('/');
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/session/heartbeat");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _auth.SessionToken ?? "");
            var payload = new
            {
                server_endpoint = _session.ServerEndpoint,
                client_version = AuthenticationService.ClientVersion,
                blind_covered = _blindCoveredRun >= ExclusiveFullscreenBlindRun,
            };
            req.Content = JsonContent.Create(payload);
            using var _ = await s_matchHttp.SendAsync(req).ConfigureAwait(false);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// JSON body for the session-end report; omits the reason when it doesn't survive sanitizing.
    /// </summary>
    internal static string SessionEndBody(string? endReason)
    {
        var sanitized = SessionEndReason.Sanitize(endReason);
        if (sanitized is not null)
            return JsonSerializer.Serialize(new { end_reason = sanitized });
        return "{}";
    }

    /// <summary>Fire-and-forget report of a session end reason to the server.</summary>
    public void ReportEndReason(string endReason)
    {
        _ = SendSessionEndAsync(endReason);
    }

    private async Task SendSessionEndAsync(string? endReason)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl)) return;
            var baseUrl = _settings.ApiBaseUrl.TrimEnd('/');
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/session/end");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _auth.SessionToken ?? "");
            req.Content = new StringContent(SessionEndBody(endReason), System.Text.Encoding.UTF8, "application/json");
            using var _ = await s_matchHttp.SendAsync(req).ConfigureAwait(false);
        }
        catch { /* best-effort, never throws */ }
    }

    /// <summary>
    /// True when a bundle file actually exists after packaging — the client's ground for
    /// reporting packaged=true to the server instead of guessing.
    /// </summary>
    internal static bool BundleWasPackaged(string? zipPath, Func<string, bool> exists)
        => !string.IsNullOrEmpty(zipPath) && exists(zipPath!);

    /// <summary>Best-effort fire-and-forget report of the packaging verdict;
    /// never throws, never blocks the stop path.</summary>
    private void ReportBundlePackaged(bool packaged)
    {
        _ = SendBundlePackagedAsync(packaged);
    }

    internal static string BundlePackagedBody(bool packaged)
        => JsonSerializer.Serialize(new { packaged });

    private async Task SendBundlePackagedAsync(bool packaged)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl)) return;
            var baseUrl = _settings.ApiBaseUrl.TrimEnd('/');
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/session/packaged");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _auth.SessionToken ?? "");
            req.Content = new StringContent(BundlePackagedBody(packaged), System.Text.Encoding.UTF8, "application/json");
            using var _ = await s_matchHttp.SendAsync(req).ConfigureAwait(false);
        }
        catch { /* best-effort, never throws */ }
    }

    private void ScanGameConfigs()
    {
        var scanResult = GameConfigScanner.ScanConfigsDetailed();
        var configs = scanResult.Files;

        // A bounded walk that enumerated LESS than the whole install is recorded as a scan failure.
        if (scanResult.Truncated || scanResult.UnreadableFiles > 0
            || scanResult.UnreadableDirectories > 0 || scanResult.ReparsePointsSkipped > 0)
        {
            RecordScanFailure(
                "GameConfigs",
                new InvalidOperationException(
                    $"config walk incomplete: truncated={scanResult.Truncated}"
                    + (string.IsNullOrEmpty(scanResult.TruncationDetail) ? "" : " (" + scanResult.TruncationDetail + ")")
                    + $", unreadableFiles={scanResult.UnreadableFiles}"
                    + $", unreadableDirs={scanResult.UnreadableDirectories}"
                    + $", reparsePointsSkipped={scanResult.ReparsePointsSkipped}"
                    + (scanResult.ReparsePointNames is { Count: > 0 }
                        ? " [" + string.Join(", ", scanResult.ReparsePointNames) + "]" : "")));
        }

        var resolution = GameConfigScanner.FindDodDirectoryDetailed();
        _session.DodInstallPath = resolution.Path;
        _session.DodPathResolution = resolution.Method;

        var configDir = Path.Combine(_tempDir, "game_configs");
        Directory.CreateDirectory(configDir);

        foreach (var f in configs)
        {
            bool bundled;
            try
            {
                var dest = Path.Combine(configDir, f.Filename);
                // Filename may contain subdirectories, so each file's own parent is created. A
                // failed write only sets Bundled to false; the hash and contents are still
                // recorded.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);   // Filename may be sub-path (user/STEAM.../config.cfg)
                File.WriteAllText(dest, f.Contents);
                // The copy keeps the source's modification time so the bundled file shows when the
                // player last changed it.
                File.SetLastWriteTimeUtc(dest, f.LastModified);
                bundled = true;
            }
            catch
            {
                bundled = false;
            }

            // Written from the startup thread while other threads serialize _session; guard
            // with the same lock every other _session collection write uses.
            lock (_evidenceLock)
            {
                _session.GameConfigs.Add(new GameConfigEntry
                {
                    Filename = f.Filename,
                    Sha256 = f.Sha256,
                    SizeBytes = f.SizeBytes,
                    LastModified = f.LastModified,
                    Bundled = bundled,
                });
                _session.GameConfigContents[f.Filename] = f.Contents;
            }
        }

        // An empty result is recorded as a failure together with the path-resolution method, so
        // zero configs is not read as a clean scan.
        if (configs.Count == 0)
        {
            // Say where resolution got to, so an empty scan doesn't read as clean.
            var countMsg = $"no player configs collected (dod resolution: {resolution.Method}, path: {resolution.Path ?? "none"})";
            RecordScanFailure("GameConfigs", new InvalidOperationException(countMsg));
        }

        try
        {
            var bindScan = ConfigBindSecurityScanner.ScanDetailed();
            lock (_evidenceLock)
                _session.ConfigBindFindings.AddRange(bindScan.Findings);
            if (!bindScan.FullyCovered)
                RecordScanFailure("ConfigBindSecurity", CoverageGap(bindScan));
        }
        catch (Exception ex)
        {
            RecordScanFailure("ConfigBindSecurity", ex);
        }
    }

    private void FetchGameFilesManifest()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl))
                return;

            // Runs on the startup background thread, so blocking on the task is safe here.
            var (manifest, fetchError) = new GameFilesManifestClient(_settings.ApiBaseUrl).FetchAsync().GetAwaiter().GetResult();
            _gameFilesManifest = manifest;
            if (!string.IsNullOrEmpty(fetchError) && manifest is null)
                RecordScanFailure("GameFilesManifest", new Exception(fetchError));
        }
        catch (Exception ex)
        {
            RecordScanFailure("GameFilesManifest", ex);
        }
    }

    /// <summary>
    /// Pulls the weapon/hit timeline for this match from the server and parses it into
    /// _session.Weapons for the packager. Best-effort; never gates stop/package.
    /// </summary>
    public async Task FetchWeaponTimelineAsync()
    {
        // The guards make this a no-op until a match id, token and API URL exist, and after one
        // successful parse. Calling it again after a failure retries.
        if (_session.Weapons is not null)
            return;
        if (string.IsNullOrEmpty(_session.MatchId))
            return;
        if (string.IsNullOrEmpty(_auth.SessionToken))
            return;
        if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl))
            return;

        try
        {
            var baseUrl = _settings.ApiBaseUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/match/weapon-timeline"
                    + $"?steam_id={Uri.EscapeDataString(_session.SteamId)}"
                    + $"&match_id={Uri.EscapeDataString(_session.MatchId)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", _auth.SessionToken);

            using var resp = await s_matchHttp.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return; // best-effort: leave Weapons null ("unavailable")

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var parsed = ParseWeaponTimelineResponse(json);
            if (parsed is not null)
                _session.Weapons = parsed;
        }
        catch
        {
            // best-effort; leave Weapons null
        }
    }

    /// <summary>
    /// Pure parser for the /api/match/weapon-timeline response; internal so tests can exercise it directly.
    /// </summary>
    internal static WeaponTimeline? ParseWeaponTimelineResponse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var timeline = new WeaponTimeline();

            if (root.TryGetProperty("switches", out var switches))
            {
                foreach (var el in switches.EnumerateArray())
                {
                    timeline.Switches.Add(new WeaponSwitchEvent
                    {
                        WeaponId = el.GetProperty("weapon_id").GetInt32(),
                        TimestampMs = el.GetProperty("ts_ms").GetInt64(),
                        IngestedAtUtc = ParseIngestedAt(el),
                        FiredAtUtc = ParseFiredAt(el),
                    });
                }
            }

            if (root.TryGetProperty("hits", out var hits))
            {
                foreach (var el in hits.EnumerateArray())
                {
                    timeline.Hits.Add(new WeaponHitEvent
                    {
                        VictimSteamId = el.GetProperty("vic_steam_id").GetString() ?? "",
                        WeaponId = el.GetProperty("weapon_id").GetInt32(),
                        TimestampMs = el.GetProperty("ts_ms").GetInt64(),
                        IngestedAtUtc = ParseIngestedAt(el),
                        FiredAtUtc = ParseFiredAt(el),
                        Damage = el.GetProperty("damage").GetInt32(),
                        HitPlace = el.GetProperty("hitplace").GetInt32(),
                        TeamAttack = el.GetProperty("team_attack").GetInt32() != 0,
                    });
                }
            }

            // Sort client-side as defense-in-depth; never trust the server's order alone.
            timeline.Switches.Sort((a, b) => a.EffectiveUtc.CompareTo(b.EffectiveUtc));
            timeline.Hits.Sort((a, b) => a.EffectiveUtc.CompareTo(b.EffectiveUtc));

            return timeline;
        }
        catch
        {
            // One missing required field, such as weapon_id or damage, fails the whole parse. A
            // partial timeline is never returned.
            return null; // malformed/partial response → "unavailable"
        }
    }

    private static readonly DateTime MinValueUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

    private static DateTime ParseIngestedAt(JsonElement el)
    {
        if (!el.TryGetProperty("ingested_at", out var p) || p.ValueKind != JsonValueKind.String)
            return MinValueUtc; // sentinel: "no valid timestamp"
        var s = p.GetString();
        if (string.IsNullOrEmpty(s))
            return MinValueUtc;
        // AssumeUniversal reads an offset-less string as UTC, and AdjustToUniversal converts an
        // offset one to UTC, so "2000-01-01T02:00:00+02:00" becomes 00:00 UTC.
        return DateTime.TryParse(s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dt) ? dt : MinValueUtc;
    }

    /// <summary>
    /// Exact round-trip of the server's own fired_at_utc. Null when the key is absent or the
    /// value is missing/unparseable; callers fall back to IngestedAtUtc per row.
    /// </summary>
    private static DateTime? ParseFiredAt(JsonElement el)
    {
        if (!el.TryGetProperty("fired_at_utc", out var p) || p.ValueKind != JsonValueKind.String)
            return null;
        var s = p.GetString();
        if (string.IsNullOrEmpty(s))
            return null;
        return DateTime.TryParse(s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dt)
            ? dt
            : null;
    }

    /// <summary>
    /// The stage a Stop() failure came from, or null when no stage has been attributed.
    /// </summary>
    public BundleFailureStage? StopFailureStage { get; private set; }

    /// <summary>
    /// Which staging dir Stop's packaging resolved — null until <see cref="Stop"/> has run.
    /// </summary>
    public string? StopStagingDir { get; private set; }

    /// <summary>
    /// Runs the packaging body and attributes any throw to <see cref="BundleFailureStage.Package"/>.
    /// Internal so the attribution is unit-testable.
    /// </summary>
    internal string RunPackaging(Func<string> package)
    {
        try
        {
            return package();
        }
        catch
        {
            // The stage is set before rethrowing, so Stop's callers can tell packaging failures
            // apart from other stop failures.
            StopFailureStage = BundleFailureStage.Package;
            throw;
        }
    }

    /// <summary>
    /// Stops the session and packages all evidence into a tamper-evident bundle.
    /// Returns the path to the encrypted zip file.
    /// </summary>
    public string Stop(string endReason = "normal")
    {
        // The check and the flag set happen under one lock, so exactly one caller proceeds to
        // package. A second caller arriving mid-stop returns null, and callers after success get
        // the cached path.
        lock (_stopLock)
        {
            if (_stoppedZipPath is not null)
                return _stoppedZipPath;
            if (_stopInProgress)
                return null!; // another caller is packaging right now

            _stopInProgress = true;
        }

        _session.SessionEnd = DateTime.UtcNow;
        _session.SessionEndReason = endReason;
        // This is recorded before any teardown, so callers can find the staging location even if
        // packaging throws later.
        StopStagingDir = ResolveStagingDir().Dir;
        try { _foregroundHook?.Dispose(); } catch { /* best-effort */ }
        _foregroundHook = null;

        // The checkpoint timer goes down before packaging so a late tick can't rewrite
        // checkpoint.json while it is being cleaned up.
        DisposeWaitTimer(ref _heartbeatTimer);
        _ = SendSessionEndAsync(endReason);

        // The checkpoint timer must be fully quiesced before packaging deletes checkpoint.json and
        // the temp dir. Otherwise a late tick could recreate the file and a later launch would
        // treat it as a recoverable session.
        DisposeWaitTimer(ref _checkpointTimer);

        DisposeWaitTimer(ref _screenshotTimer);
        DisposeWaitTimer(ref _processScanTimer);
        DisposeWaitTimer(ref _eventDrainTimer);
        DisposeWaitTimer(ref _overlayScanTimer);
        DisposeWaitTimer(ref _networkScanTimer);
        _matchResolver?.Dispose();
        _matchResolver = null;

        // Wait for any still-in-flight startup collectors before stopping input capture and
        // packaging, so a slow scan can't keep mutating _session while it is packaged.
        // Bounded: wait up to 15 s, then proceed.
        bool startupChainCompleted = true;
        // The startup chain can still be writing to _session here, so this bounded wait comes
        // after every timer is down and before input capture stops and evidence is pulled. A false
        // result means the chain is still running; a task that faulted makes Wait throw, and the
        // catch keeps the true default so no timeout failure is recorded for it.
        try { startupChainCompleted = _startupScansTask?.Wait(TimeSpan.FromSeconds(15)) ?? true; } catch { /* best-effort */ }
        if (!startupChainCompleted)
        {
            // _startupScansCompleted is set after each collector, so its value is how many entries
            // of StartupScanOrder finished. With 4, the first four names ran and the rest are
            // listed under "never ran". The two must stay in step when a collector is added or
            // reordered.
            var completedCount = Volatile.Read(ref _startupScansCompleted);
            var neverRan = string.Join(", ", StartupScanOrder.Skip(completedCount));
            RecordScanFailure(
                "StartupScanChain",
                new TimeoutException(
                    $"Session stopped {completedCount} of {StartupScanOrder.Length} startup collectors in; "
                    + $"never ran: {neverRan}. Their absence from this bundle is unmeasured, not clean."));
        }

        // Input capture stops before the final drain, so nothing new can be queued after the drain
        // below empties the monitor's queues.
        _inputMonitor.Stop();

        DrainInputEvents();

        lock (_evidenceLock)
        {
            // Pull final events from monitor's queues into session evidence.
            while (_inputMonitor.Violations.TryDequeue(out var v)) _session.SnapTapViolations.Add(v);
            while (_inputMonitor.Anomalies.TryDequeue(out var a)) _session.InputAnomalies.Add(a);
            while (_inputMonitor.MouseAnomalies.TryDequeue(out var m)) _session.MouseAnomalies.Add(m);
        }

        // This runs after the final drain so RawInputEvents holds the complete event list when
        // packaging serializes _session.
        PublishRawInputEvents();

        // Final network scan
        if (PlatformServices.IsWindows)
            RunNetworkScan();

        // Re-scan game files at session end.
        try
        {
            var endScanResult = PlatformServices.CreateGameFileScanner().Scan(_gameFilesManifest, _reviewFilesDir, "final");
            // When the start-time scan never assigned a result, the end scan fills
            // GameFileIntegrity so the bundle still carries one integrity result.
            // FinalGameFileIntegrity is set only when a start result exists to compare against.
            if (_session.GameFileIntegrity is null)
                _session.GameFileIntegrity = endScanResult; // start-time scan never ran — populate it here too
            else
                _session.FinalGameFileIntegrity = endScanResult;
        }
        catch (Exception ex)
        {
            RecordScanFailure("GameFileIntegrity_Final", ex);
        }

        // End-state run of the bind scan. Findings merge with the startup set (de-duped;
        // new ones flagged AppearedMidSession). Runs before packaging below.
        ConfigBindScanResult endBindScan;
        List<ConfigBindFinding> endBindFindings;
        HashSet<string> startupBindKeys;
        try
        {
            endBindScan = ConfigBindSecurityScanner.ScanDetailed();
            if (!endBindScan.FullyCovered)
                RecordScanFailure("ConfigBindSecurity_Final", CoverageGap(endBindScan));
            endBindFindings = endBindScan.Findings;
            lock (_evidenceLock)
            {
                // The key joins File, WheelKey, BannedAction and RawLine, compared
                // case-insensitively. An end-of-session finding matching a startup finding on all
                // four is dropped; only unseen ones are added and flagged AppearedMidSession.
                // HashSet.Add also drops duplicates within the end set itself.
                startupBindKeys = _session.ConfigBindFindings
                    .Select(x => $"{x.File}|{x.WheelKey}|{x.BannedAction}|{x.RawLine}")
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var finding in endBindFindings)
                {
                    if (!startupBindKeys.Add($"{finding.File}|{finding.WheelKey}|{finding.BannedAction}|{finding.RawLine}"))
                        continue;
                    finding.AppearedMidSession = true;
                    _session.ConfigBindFindings.Add(finding);
                }
            }
        }
        catch (Exception ex)
        {
            RecordScanFailure("ConfigBindSecurity_Final", ex);
        }

        // Volatile reads pick up the Interlocked counters written by the timer and foreground-hook
        // threads.
        _session.ScreenshotCaptureAttempts = Volatile.Read(ref _screenshotCaptureAttempts);
        _session.ScreenshotCaptureNullReturns = Volatile.Read(ref _screenshotCaptureNullReturns);

        // Promote the input monitor's coverage counters/diagnostics into the packaged session
        // so a bundle with zero motion coverage is distinguishable from clean input.
        _session.MotionPacketsAccumulated = _inputMonitor.MotionPacketsAccumulated;
        _session.MotionPacketsUnfocused = _inputMonitor.MotionPacketsUnfocused;
        _session.MotionStartError = _inputMonitor.MotionStartError;
        // Setting this marks the motion counters above as recorded, so zero counts read as
        // measured rather than absent.
        _session.InputCoverageRecorded = true;
        _session.InputDiagnostics = _inputMonitor.Diagnostics;

        // Step-function detector over the full session window, computed once at stop.
        lock (_evidenceLock)
            MouseBurstAnalyzer.Compute(_allMouseEvents, _allMouseTelemetry, _session.MouseBursts);

        // WheelTurbo correlation over the full session window.
        WheelTurboAnalyzer.Compute(_allMouseEvents, _settings.Detection, _session.WheelTurboBursts);

        // FireBurst/YawSnap correlation.
        InputMultiplicationAnalyzer.Compute(_allInputEvents, _settings.Detection, _session.InputMultiplicationBursts);

        // Recoil-control cohort, after the burst runs above and before packaging below.
        {
            var recoilCtx = new AnchorContext(_session.SessionStart, _session.MatchStartUtc);
            SuspiciousRecoilControlAnalyzer.Compute(
                _session.MouseBursts, _session.Weapons, recoilCtx,
                _session.MouseAnomalies, _session.MouseConfig,
                ProfileExtractor.ExtractAnalysisCvars(_session));
        }

        // Package evidence into the resolved staging dir.
        var (outputDir, stagingSource) = ResolveStagingDir();
        string? zipPath = null;
        try
        {
            // Inside the try, so a staging folder that can't be made still takes the teardown below.
            Directory.CreateDirectory(outputDir);
            if (stagingSource != StagingDirSource.Documents)
                RecordScanFailure("StagingDir", new IOException(
                    "Documents did not resolve to a present folder; staged via "
                    + $"{stagingSource} instead."));

            // The packager receives the raw buffers alongside _session. All drain and analysis
            // steps above must finish before this call, because nothing is added to the buffers
            // after it.
            zipPath = RunPackaging(() => TamperEvidentPackager.PackageEncrypted(_session, _sessionKey, outputDir, _tempDir,
                _allInputEvents, _allMouseEvents, _allMouseTelemetry,
                _settings.Detection.InhumanReactionMs, _allMouseMotion));

            // Snapshot the per-session key into a per-bundle sidecar.
            if (OperatingSystem.IsWindows())
                PendingUploadStore.WriteKeySidecar(zipPath, _sessionKey);

            // Everything has been encrypted into the zip; remove the temp session state so a
            // later launch doesn't treat it as a second, mid-session evidence set.
            try { File.Delete(Path.Combine(_tempDir, "checkpoint.json")); } catch { }
            try { File.Delete(Path.Combine(_tempDir, "session.key")); } catch { }
            try { Directory.Delete(_tempDir, recursive: true); } catch { }
        }
        catch
        {
            // On a packaging failure the server is still told whether a zip file ended up on disk,
            // based on the file actually existing rather than on which step threw.
            ReportBundlePackaged(BundleWasPackaged(zipPath, File.Exists));
            // A failed stop is not in progress any more: a later call tries again.
            lock (_stopLock)
                _stopInProgress = false;
            throw;
        }
        finally
        {
            // The monitor and capture service are disposed and GC latency restored whether or not
            // packaging succeeded.
            _inputMonitor.Dispose();
            _screenshotService.Dispose();

            try { System.Runtime.GCSettings.LatencyMode = _priorGcLatencyMode; } catch { }
        }

        // Caching the path makes later Stop calls return the same bundle instead of packaging
        // again. This happens only on success; a throw leaves _stoppedZipPath null.
        _stoppedZipPath = zipPath;
        ReportBundlePackaged(BundleWasPackaged(zipPath, File.Exists));
        return zipPath!;
    }

    /// <summary>
    /// Writes an intermediate checkpoint so a hard shutdown (force exit) can recover most evidence.
    /// Called on a timer during monitoring.
    /// </summary>
    private void WriteCheckpoint()
    {
        try
        {
            // SessionEnd is moved to each checkpoint time so a recovered bundle covers up to the
            // last checkpoint. Stop overwrites it with the real end.
            _session.SessionEnd = DateTime.UtcNow;
            string json;
            lock (_evidenceLock)
                json = JsonSerializer.Serialize(_session);
            var tmpFile = Path.Combine(_tempDir, "checkpoint.json.tmp");
            // Writing to .tmp and then moving over checkpoint.json means a crash mid-write never
            // leaves a truncated checkpoint in place.
            File.WriteAllText(tmpFile, json);
            File.Move(tmpFile, Path.Combine(_tempDir, "checkpoint.json"), overwrite: true);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Copies the drained input-event buffer into the session's lock-guarded RawInputEvents list.
    /// </summary>
    private void PublishRawInputEvents()
    {
        List<InputEvent> snapshot;
        // The snapshot is taken under the list's own lock, then published under _evidenceLock. The
        // two locks are never held together here.
        lock (_allInputEvents) snapshot = new List<InputEvent>(_allInputEvents);

        lock (_evidenceLock)
        {
            _session.RawInputEvents.Clear();
            _session.RawInputEvents.AddRange(snapshot);
        }
    }

    private void CheckpointAndReschedule()
    {
        try { WriteCheckpoint(); }
        finally
        {
            try { _checkpointTimer?.Change(CheckpointIntervalMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }
    }

    private void DrainAndReschedule()
    {
        try { DrainInputEvents(); }
        finally
        {
            try { _eventDrainTimer?.Change(EventDrainIntervalMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }
    }

    private void DrainInputEvents()
    {
        lock (_allInputEvents)
        {
            // The monitor's queue is dequeued under the list's lock, so TotalInputEventCount never
            // sees an event in both places or in neither.
            while (_inputMonitor.InputEvents.TryDequeue(out var evt))
                _allInputEvents.Add(evt);
        }
        lock (_evidenceLock)
        {
            while (_inputMonitor.Violations.TryDequeue(out var v))
                _session.SnapTapViolations.Add(v);
            while (_inputMonitor.Anomalies.TryDequeue(out var a))
                _session.InputAnomalies.Add(a);
            while (_inputMonitor.MouseAnomalies.TryDequeue(out var m))
                _session.MouseAnomalies.Add(m);
        }
        // These three lists are filled without a lock. Stop disposes the drain timer before its
        // own final drain and the analyzers read them.
        while (_inputMonitor.MouseEvents.TryDequeue(out var me))
            _allMouseEvents.Add(me);
        while (_inputMonitor.MouseTelemetry.TryDequeue(out var t))
            _allMouseTelemetry.Add(t);
        while (_inputMonitor.MouseMotion.TryDequeue(out var mm))
            _allMouseMotion.Add(mm);
    }

    private void CaptureAndReschedule()
    {
        try
        {
            CaptureScreenshot();
        }
        finally
        {
            // During the first 300 s of the session, captures are 60 s apart. After that the gap
            // is drawn uniformly from 45 000 to 180 000 ms; Next's upper bound is exclusive, hence
            // the + 1.
            int nextIntervalMs = (DateTime.UtcNow - _sessionStartTime).TotalSeconds < INITIAL_PHASE_SECONDS
                ? INITIAL_INTERVAL_MS
                : Random.Shared.Next(RANDOM_MIN_MS, RANDOM_MAX_MS + 1);
            // The timer is one-shot and re-armed only here, in finally, so a capture that throws
            // or runs long never overlaps the next one. Once Stop has disposed the timer, Change
            // throws ObjectDisposedException and the loop ends.
            try { _screenshotTimer?.Change(nextIntervalMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }
    }

    private void CaptureScreenshot()
    {
        Interlocked.Increment(ref _screenshotCaptureAttempts);
        try
        {
            // nullReason is meaningful only when the capture returned null. It is tallied below
            // and also shown as the diagnostic's Result.
            var screenshot = _screenshotService.Capture(out var nullReason);

            // The diagnostic bookkeeping and SetFseGlMode run under _captureSerializeLock so
            // concurrent timer and foreground-hook captures don't interleave their updates.
            lock (_captureSerializeLock)
            {
                if (OperatingSystem.IsWindows())
                {
                    // Per-capture DisplayProbe.Snapshot() diagnostic — additive, observability only.
                    var snap = DisplayProbe.Snapshot();
                    snap.Timestamp = DateTime.UtcNow;
                    snap.WasFresh = screenshot is not null;
                    // success snapshots report the chosen tier + capture index
                    snap.Result = screenshot?.CaptureTier ?? nullReason.ToString();
                    snap.Index = screenshot?.Index ?? 0;
                    lock (_evidenceLock)
                    {
                        _session.CaptureDiagnostics.Add(snap);
                    }

                    bool cov = snap.GameWindowCoversMonitor;
                    bool fseGlApplies = snap.ModeChanged && (snap.DisplayWidth != snap.DesktopWidth || snap.DisplayHeight != snap.DesktopHeight) && cov;

                    // Exclusive-fullscreen detection: consecutive covered+blind captures.
                    bool isBlind = ScreenshotService.IsBlindCoveredFrame(
                        screenshot is not null, snap.GameWindowCoversMonitor, snap.GameWindowIconic, nullReason);
                    // Any capture that is not blind resets the run to zero, so the threshold
                    // checks below see only consecutive blind captures.
                    _blindCoveredRun = isBlind ? _blindCoveredRun + 1 : 0;
                    bool exclusiveFullscreenDetected = _blindCoveredRun >= ExclusiveFullscreenBlindRun;

                    // Sustained-blind advisory notice — one-shot until the blind run resets.
                    if (_blindCoveredRun == 0)
                        _blindOnsetNotified = false;
                    else if (_blindCoveredRun >= BlindOnsetNotifyRun && !_blindOnsetNotified)
                    {
                        _blindOnsetNotified = true;
                        CaptureHealthWarning?.Invoke(
                            "Screenshots have been coming through less reliably for a few minutes (common in some exclusive-fullscreen setups). " +
                            "This doesn't change your result; your game files are verified directly. " +
                            "To capture them much more reliably, run DoD borderless windowed: add -window -noborder to its Steam launch options and set the game resolution to your desktop's.");
                    }

                    // && binds tighter than ||. FSE/GL mode turns on after 2 consecutive blind
                    // captures, or after 1 blind capture when the display mode changed to a size
                    // other than the desktop's while the game window covers the monitor.
                    _screenshotService.SetFseGlMode(exclusiveFullscreenDetected || fseGlApplies && _blindCoveredRun >= 1);

                    // Capture-reliability pre-check: verdict from the FIRST N covered-monitor
                    // scans only, not the whole session.
                    if (cov && _precheckAttempts < CapturePrecheckAttempts)
                    {
                        _precheckAttempts++;
                        if (isBlind) _precheckBlind++;
                        if (_precheckAttempts == CapturePrecheckAttempts)
                        {
                            // With CapturePrecheckAttempts = 3, the verdict is "blind" only when
                            // at least 2 of the first 3 covered-monitor captures were blind,
                            // because 2 * 2 = 4 > 3 but 1 * 2 = 2 is not.
                            bool blind = _precheckBlind * 2 > CapturePrecheckAttempts;
                            _session.CapturePrecheck = blind ? "blind" : "ok";
                            if (blind)
                                CaptureHealthWarning?.Invoke(
                                    "Screen capture looks less reliable in your current display mode (common in some exclusive-fullscreen setups). " +
                                    "This doesn't change your result; your game files are verified directly. " +
                                    "To capture screenshots much more reliably, run DoD borderless windowed: add -window -noborder to its Steam launch options and set the game resolution to your desktop's.");
                        }
                    }

                    // Mid-session display-topology change detection.
                    var sig = (snap.DisplayWidth, snap.DisplayHeight, snap.ModeChanged, snap.GameWindowCoversMonitor);
                    // The first capture only records a signature. Later captures signal a
                    // display-mode change when width, height, ModeChanged or coverage differ from
                    // the previous capture.
                    if (_haveDisplaySig && (sig.DisplayWidth != _lastDisplaySig.W || sig.DisplayHeight != _lastDisplaySig.H
                                            || sig.ModeChanged != _lastDisplaySig.ModeChanged || sig.GameWindowCoversMonitor != _lastDisplaySig.CoversMonitor))
                        _screenshotService.NotifyDisplayModeChanged();
                    _lastDisplaySig = sig; _haveDisplaySig = true;
                }
            }

            if (screenshot is not null)
            {
                // Only successful captures are stored. The early return keeps them out of the
                // null-reason tally.
                lock (_evidenceLock) _session.Screenshots.Add(screenshot);
                return;
            }

            Interlocked.Increment(ref _screenshotCaptureNullReturns);

            lock (_screenshotNullReasonsLock)
            {
                var breakdown = _session.ScreenshotCaptureNullReasons;
                switch (nullReason)
                {
                    case CaptureNullReason.Disposed: breakdown.Disposed++; break;
                    case CaptureNullReason.DxgiAccessLost: breakdown.DxgiAccessLost++; break;
                    case CaptureNullReason.DxgiAcquireTimeout: breakdown.DxgiAcquireTimeout++; break;
                    case CaptureNullReason.GdiFallbackFailed: breakdown.GdiFallbackFailed++; break;
                    case CaptureNullReason.GameWindowNotFound: breakdown.GameWindowNotFound++; break;
                    case CaptureNullReason.DxgiStaleFrame: breakdown.DxgiStaleFrame++; break;
                    case CaptureNullReason.WgcNotInitialized: breakdown.WgcNotInitialized++; break;
                    case CaptureNullReason.WgcBlackFrame: breakdown.WgcBlackFrame++; break;
                    case CaptureNullReason.BlackFrame: breakdown.BlackFrame++; break;
                    case CaptureNullReason.FrozenFrameRecreate: breakdown.FrozenFrameRecreate++; break;
                    case CaptureNullReason.GameMinimized: breakdown.GameMinimized++; break;
                    case CaptureNullReason.NoFreshFrameAnyTier: breakdown.NoFreshFrameAnyTier++; break;
                    // Any reason not listed, including ones added later, counts as Other.
                    default: breakdown.Other++; break;
                }
            }
        }
        catch (Exception ex)
        {
            // A throw still counts as an attempt but not as a null return, so attempts can exceed
            // successes plus null returns.
            RecordScanFailure("ScreenshotCapture", ex);
        }
    }

    /// <summary>
    /// Runs a session-start collector on a background thread with a bounded wait. If the
    /// collector doesn't return within PerCollectorTimeoutMs, a fallback is assigned instead
    /// and the session continues — session start must never block. An abandoned collector
    /// keeps running on its own thread; the session no longer waits on it. A thrown exception
    /// gets its own fallback and failure record.
    /// </summary>
    private void TryScan<T>(Func<T> scan, Action<T> assign, Func<Exception, T> buildFallback, string scanName)
        where T : class
    {
        try
        {
            var task = Task.Run(() =>
            {
                var t = Thread.CurrentThread;
                var prior = t.Priority;
                // The pool thread's priority is put back afterwards, since pool threads are reused
                // by unrelated work.
                try { try { t.Priority = ThreadPriority.Lowest; } catch { } return scan(); }
                finally { try { t.Priority = prior; } catch { } }
            });
            // On timeout the collector task is not cancelled. It keeps running, and its eventual
            // result is never assigned, so the fallback is what gets packaged.
            if (!task.Wait(PerCollectorTimeoutMs))
            {
                var timeoutEx = new TimeoutException(
                    $"{scanName} exceeded {PerCollectorTimeoutMs}ms; collector abandoned");
                var fallback = buildFallback(timeoutEx);
                SetScanError(fallback, timeoutEx);
                assign(fallback);
                RecordScanFailure(scanName, timeoutEx);
                return;
            }
            assign(task.Result);
        }
        catch (Exception ex)
        {
            // task.Result wraps collector failures in AggregateException — record the real exception.
            var actual = (ex as AggregateException)?.InnerException ?? ex;
            var fallback = buildFallback(actual);
            SetScanError(fallback, actual);
            assign(fallback);
            RecordScanFailure(scanName, actual);
        }
    }

    private void TryScanVoid(Action scan, string scanName)
    {
        try { scan(); }
        catch (Exception ex) { RecordScanFailure(scanName, ex); }
    }

    /// <summary>
    /// Evaluates the SnapTap advisory for this session, persists it to user preferences and
    /// notifies listeners.
    /// </summary>
    private void CacheSnapTapAdvisory()
    {
        var final = SnapTapAdvisory.Evaluate(_session);
        UserPreferences.SetSnapTapAdvisoryState(SnapTapAdvisory.Persist(final));
        SnapTapAdvisoryClassified?.Invoke(final);
    }

    private static void SetScanError(object fallback, Exception ex)
    {
        // Scan result types share no common interface, so ScanStatus/ScanError are set via
        // reflection where present.
        var type = fallback.GetType();
        // Result types without these properties are left untouched; GetProperty returns null and
        // the ?. skips the call.
        type.GetProperty("ScanStatus")?.SetValue(fallback, "exception");
        type.GetProperty("ScanError")?.SetValue(fallback, ex.GetType().Name + ": " + ex.Message);
    }

    private static void DisposeWaitTimer(ref Timer? timer)
    {
        if (timer is null) return;
        using var handle = new ManualResetEvent(false);
        // Dispose(WaitHandle) signals the handle once any callback already running has finished.
        // Waiting on it here keeps a tick in flight from touching _session or checkpoint.json
        // after Stop moves on. The wait is capped at 5 s. When Dispose returns false, the timer
        // was already disposed and there is nothing to wait for.
        if (timer.Dispose(handle))
            handle.WaitOne(TimeSpan.FromSeconds(5));
        timer = null;
    }

    /// <summary>
    /// Returns the directory where evidence bundles are staged.
    /// </summary>
    public static string GetStagingDir() => ResolveStagingDir().Dir;

    /// <summary>
    /// Resolves the staging root: Documents, then unverified Documents, then LocalAppData,
    /// then the temp directory.
    /// </summary>
    internal static (string Dir, StagingDirSource Source) ResolveStagingDir()
    {
        return ResolveStagingDir(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            Path.GetTempPath());
    }

    internal static (string Dir, StagingDirSource Source) ResolveStagingDir(
        string documents, string documentsUnverified, string localAppData, string tempRoot)
    {
        // Documents is tried first, then the same folder without existence verification, then
        // LocalAppData\ZalvaDex, then %TEMP%\ZalvaDex. Each root only has to be non-blank and
        // rooted.
        if (IsUsableRoot(documents))
            return (Path.Combine(documents, StagingFolderName), StagingDirSource.Documents);
        if (IsUsableRoot(documentsUnverified))
            return (Path.Combine(documentsUnverified, StagingFolderName), StagingDirSource.DocumentsUnverified);
        if (IsUsableRoot(localAppData))
            return (Path.Combine(localAppData, "ZalvaDex", StagingFolderName), StagingDirSource.LocalAppData);
        return (Path.Combine(tempRoot, "ZalvaDex", StagingFolderName), StagingDirSource.Temp);
    }

    /// <summary>
    /// True only for a non-blank, rooted path.
    /// </summary>
    private static bool IsUsableRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // A relative path is rejected so the staging folder never depends on the current working
        // directory.
        try { return Path.IsPathRooted(path); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Deferred retention cleanup planner, runs at app start. Does no deletion of bundles
    /// itself — <see cref="SweepPlannedExpiredZips()"/> deletes the planned set.
    /// </summary>
    public static int PlanExpiredZips()
    {
        var planned = PlanExpiredZips(GetStagingDir(), BundleFailureLog.LogPath(), DateTime.UtcNow);
        lock (s_expiredPlanLock)
            s_expiredPlan = planned;
        return planned.Count;
    }

    /// <summary>
    /// Testable planning core — dir, failure-log path and clock are parameters. Records a
    /// RetentionExpired entry once per expired zip, removes .key sidecars whose zip is gone
    /// and .rekey files older than the retry window.
    /// </summary>
    internal static List<string> PlanExpiredZips(string dir, string? failureLogPath, DateTime nowUtc)
    {
        var planned = new List<string>();
        try
        {
            if (!Directory.Exists(dir))
                return planned;
            var cutoff = nowUtc - BundleRetentionPolicy.RetryWindow;

            var recorded = AlreadyRecordedExpiries(failureLogPath, nowUtc);
            foreach (var zip in Directory.EnumerateFiles(dir, "ELLEREL_AC_*.zip"))
            {
                try
                {
                    // Expiry uses last-write time against the retry window. A zip written exactly
                    // at the cutoff is kept.
                    if (File.GetLastWriteTimeUtc(zip) >= cutoff)
                        continue;
                    // A zip already logged as expired within the lookback window is not logged
                    // again, but it is still planned for deletion.
                    if (!string.IsNullOrEmpty(failureLogPath) && !recorded.Contains(zip))
                    {
                        BundleFailureLog.AppendTo(
                            failureLogPath,
                            BundleFailureStage.RetentionExpired,
                            AuthenticationService.ClientVersion,
                            zip,
                            null,
                            null,
                            TryFileLength(zip),
                            dir);
                    }
                    planned.Add(zip);
                }
                catch { }
            }
            // Orphan .key sidecars: their zip no longer exists.
            foreach (var sidecar in Directory.EnumerateFiles(dir, "ELLEREL_AC_*.zip.key*"))
            {
                try
                {
                    var idx = sidecar.LastIndexOf(".zip.key", StringComparison.Ordinal);
                    // For "X.zip.key.tmp", idx points at ".zip.key", so parent is "X.zip". The
                    // sidecar is deleted only when that zip is gone.
                    var parent = idx >= 0 ? sidecar.Substring(0, idx + ".zip".Length) : sidecar;
                    if (!File.Exists(parent))
                        File.Delete(sidecar);
                }
                catch { }
            }
            foreach (var rekey in Directory.EnumerateFiles(dir, "ELLEREL_AC_*.zip.rekey"))
            {
                try
                {
                    // .rekey files share the zip's retry-window cutoff, measured by their own
                    // write time.
                    if (File.GetLastWriteTimeUtc(rekey) < cutoff)
                        File.Delete(rekey);
                }
                catch { }
            }
        }
        catch { }
        return planned;
    }

    /// <summary>
    /// Deletes the planned zips (with their sidecars via <see cref="PendingUploadStore.DeleteWithSidecar"/>).
    /// </summary>
    public static int SweepPlannedExpiredZips()
    {
        List<string> planned;
        lock (s_expiredPlanLock)
        {
            // The plan is swapped out under the lock, so a concurrent planner or a second sweep
            // never deletes the same list twice.
            planned = s_expiredPlan;
            s_expiredPlan = new List<string>();
        }
        return SweepPlannedExpiredZips(planned);
    }

    internal static int SweepPlannedExpiredZips(IReadOnlyList<string> planned)
    {
        int deleted = 0;
        foreach (var zip in planned)
        {
            try
            {
                // A zip already removed between planning and sweeping is skipped and not counted.
                if (!File.Exists(zip))
                    continue;
                PendingUploadStore.DeleteWithSidecar(zip);
                deleted++;
            }
            catch { }
        }
        return deleted;
    }

    /// <summary>
    /// Zip paths already logged as RetentionExpired within the lookback window, so no expiry
    /// is recorded twice.
    /// </summary>
    private static HashSet<string> AlreadyRecordedExpiries(string? failureLogPath, DateTime nowUtc)
    {
        var recorded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(failureLogPath))
            return recorded;
        try
        {
            // Only records newer than the StagedBundleLossNotice.Lookback window are consulted;
            // older expiry records no longer suppress a new entry.
            foreach (var record in BundleFailureLog.ReadFrom(failureLogPath, nowUtc - StagedBundleLossNotice.Lookback))
                if (record.Stage == BundleFailureStage.RetentionExpired && !string.IsNullOrEmpty(record.ZipPath))
                    recorded.Add(record.ZipPath!);
        }
        catch { }
        return recorded;
    }

    private static long? TryFileLength(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return null; }
    }

    private static InvalidOperationException CoverageGap(ConfigBindScanResult scan) =>
        new($"bind scan incomplete: rootResolved={scan.RootResolved}, enumerationFailed={scan.EnumerationFailed}, "
          + $"filesEnumerated={scan.FilesEnumerated}, filesRead={scan.FilesRead}, unreadableFiles={scan.UnreadableFiles}, "
          + $"truncated={scan.Truncated}"
          + (string.IsNullOrEmpty(scan.CoverageDetail) ? "" : " (" + scan.CoverageDetail + ")"));

    private void RecordScanFailure(string scanner, Exception ex)
    {
        var failure = new ScanFailure
        {
            Scanner = scanner,
            ExceptionType = ex.GetType().FullName ?? ex.GetType().Name,
            Message = ex.Message,
            Timestamp = DateTime.UtcNow
        };
        lock (_evidenceLock)
        {
            _session.ScanFailures.Add(failure);
        }
    }

    private void RunProcessScanAndReschedule()
    {
        try { RunProcessScan(); }
        finally
        {
            try { _processScanTimer?.Change(_processScanIntervalMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }
    }

    private void RunProcessScan()
    {
        try
        {
            var results = _processScanner.Scan();
            // Status drops to enum_failed only from "success". An "exception" status set earlier
            // is never overwritten by a later enumeration failure.
            if (_processScanner.LastScanEnumFailed && _session.ProcessScanStatus == "success")
                _session.ProcessScanStatus = "enum_failed";
            // _processScanLock is always taken before _evidenceLock here. Any other path that
            // takes both must use the same order.
            lock (_processScanLock)
            {
                lock (_evidenceLock)
                {
                    _session.ProcessScans.AddRange(results);
                    foreach (var pm in results)
                    {
                        // KnownCheatProcesses holds each name once; ProcessScans keeps every scan
                        // result, repeats included.
                        if (pm.IsKnownCheat && !_session.KnownCheatProcesses.Contains(pm.Name))
                            _session.KnownCheatProcesses.Add(pm.Name);
                    }
                }
            }
        }
        catch (Exception e)
        {
            _session.ProcessScanStatus = "exception";
            _session.ProcessScanError = e.GetType().Name + ": " + e.Message;
            RecordScanFailure("ProcessScan", e);
        }
    }

    private void RunOverlayScan()
    {
        // Every attempt is counted, but only scans with suspicious windows or exceptions are
        // stored, so the count shows how many clean scans went unrecorded.
        _session.OverlayScansPerformed++;
        try
        {
            var scan = PlatformServices.CreateOverlayDetector().Scan();
            if (scan.SuspiciousWindows.Count > 0)
                lock (_evidenceLock) _session.OverlayScans.Add(scan);
        }
        catch (Exception e)
        {
            lock (_evidenceLock)
                _session.OverlayScans.Add(new OverlayScanResult
                {
                    ScanTime = DateTime.UtcNow,
                    ScanStatus = "exception",
                    ScanError = e.GetType().Name + ": " + e.Message
                });
            RecordScanFailure("OverlayScan", e);
        }
        // Each overlay scan is followed by one 20–40 s later, with the upper bound inclusive
        // through + 1. The timer is re-armed outside a finally, after both paths.
        try { _overlayScanTimer?.Change(Random.Shared.Next(20_000, 40_001), Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    // Condenses repeated network scan results before they are stored in the session.
    private readonly NetworkScanDeduper _networkDeduper = new();

    private void RunNetworkScan()
    {
        try
        {
            var scan = PlatformServices.CreateNetworkScanner().Scan();
            // The deduper sees the scan before it is stored in the session.
            _networkDeduper.Process(scan);
            lock (_evidenceLock) _session.NetworkScans.Add(scan);
        }
        catch (Exception e)
        {
            lock (_evidenceLock)
                _session.NetworkScans.Add(new NetworkScanResult
                {
                    ScanTime = DateTime.UtcNow,
                    ScanStatus = "exception",
                    ScanError = e.GetType().Name + ": " + e.Message
                });
            RecordScanFailure("NetworkScan", e);
        }
        finally
        {
            // Network scans repeat every 60 s, reusing the initial screenshot interval constant.
            // Stop's final call runs after the timer is disposed, so its Change hits the disposed
            // timer and is ignored.
            try { _networkScanTimer?.Change(INITIAL_INTERVAL_MS, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }
    }

    internal enum StagingDirSource
    {
        Documents = 0,
        DocumentsUnverified = 1,
        LocalAppData = 2,
        Temp = 3,
    }
}
