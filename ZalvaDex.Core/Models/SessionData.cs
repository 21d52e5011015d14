/*
 * Aggregates everything recorded about one capture into a single object meant for System.Text.Json
 * round-trips. The class-level Populate handling lets the get-only collections and
 * ScreenshotCaptureNullReasons receive data on deserialization. The serializer fills the instances
 * the initializers create, instead of skipping read-only properties.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

/// <summary>
/// Everything classified about one capture.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public class SessionData
{
    public string SteamId { get; set; } = "";
    public string Nickname { get; set; } = "";
    /// <summary>
    /// Initializers run at construction, so when deserialized JSON lacks MachineName, OsVersion or
    /// Platform, the value comes from the machine doing the reading, not the one that captured.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public string OsVersion { get; set; } = Environment.OSVersion.ToString();
    public string ClientVersion { get; set; } = "";
    /// <summary>
    /// Checks Windows, then macOS, then Linux; any other OS gets "Unknown".
    /// </summary>
    public string Platform { get; set; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "Mac"
        : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : "Unknown";
    /// <summary>
    /// Non-nullable, so it stays DateTime.MinValue if never assigned, while SessionEnd is null
    /// until set.
    /// </summary>
    public DateTime SessionStart { get; set; }
    public DateTime? SessionEnd { get; set; }
    public PeripheralScanResult? PeripheralScan { get; set; }

    /// <summary>
    /// Vendor-driver / macro classification — a record, never a verdict.
    /// </summary>
    public VendorMacroStore? VendorMacroStore { get; set; }

    /// <summary>
    /// Get-only and initialized, so these lists are never null; callers add to them rather than
    /// assign new ones.
    /// </summary>
    public List<ScreenshotMetadata> Screenshots { get; } = new();
    public List<CaptureDiagnostic> CaptureDiagnostics { get; } = new();
    public List<SOCDViolation> SnapTapViolations { get; } = new();
    public List<InputAnomaly> InputAnomalies { get; } = new();
    public List<MouseAnomaly> MouseAnomalies { get; } = new();
    public List<MouseBurstStat> MouseBursts { get; } = new();
    public List<ProcessInfo> ProcessScans { get; } = new();
    public List<string> KnownCheatProcesses { get; } = new();
    public SystemEnvironment? SystemEnvironment { get; set; }
    public GameVideoSettings? GameVideoSettings { get; set; }

    public GpuDriverProfileScan? GpuDriverProfile { get; set; }
    public string? DodInstallPath { get; set; }
    public string DodPathResolution { get; set; } = "";

    /// <summary>
    /// Player-owned configs (autoexec/userconfig/game.cfg).
    /// </summary>
    public List<GameConfigEntry> GameConfigs { get; } = new();

    public Dictionary<string, string> GameConfigContents { get; } = new();

    /// <summary>Bindings with wheel tokens fed to the wheel-turbo pass.</summary>
    public List<ConfigBindFinding> ConfigBindFindings { get; } = new();

    public List<WheelTurboBurst> WheelTurboBursts { get; } = new();

    public List<MouseEvent> RawMouseEvents { get; } = new();

    public MouseTelemetryContext? MouseTelemetry { get; set; }

    public MouseMotionContext? MouseMotion { get; set; }

    /// <summary>
    /// Unlike the neighbouring lists this one has a setter, so it can be replaced wholesale as well
    /// as filled.
    /// </summary>
    public List<MemberlessArtifact> MemberlessArtifacts { get; set; } = new();

    public List<InputMultiplicationBurst> InputMultiplicationBursts { get; } = new();

    public List<OverlayScanResult> OverlayScans { get; } = new();
    public List<NetworkScanResult> NetworkScans { get; } = new();
    public List<InputEvent> RawInputEvents { get; } = new();
    public List<string> ObservedMatchIds { get; } = new();
    public string? MatchId { get; set; }
    public string? ServerEndpoint { get; set; }
    public DateTime? MatchStartUtc { get; set; }
    public List<ScanFailure> ScanFailures { get; } = new();
    /// <summary>
    /// Per-reason null-return counts are kept in ScreenshotCaptureNullReasons, which is created
    /// with the session and is never null.
    /// </summary>
    public int ScreenshotCaptureAttempts { get; set; }
    public int ScreenshotCaptureNullReturns { get; set; }
    public ScreenshotCaptureNullBreakdown ScreenshotCaptureNullReasons { get; } = new();
    public MouseConfig? MouseConfig { get; set; }
    public DriverScanResult? DriverScan { get; set; }
    public UsbDeviceScanResult? UsbDeviceScan { get; set; }

    public SteamActiveUser? SteamActiveUser { get; set; }

    public long MotionPacketsAccumulated { get; set; }
    public long MotionPacketsUnfocused { get; set; }
    public string? MotionStartError { get; set; }

    /// <summary>
    /// A plain bool, so it reads false both when coverage was never recorded and when the JSON
    /// omits it.
    /// </summary>
    public bool InputCoverageRecorded { get; set; }

    public SocdCoverageReport? SocdCoverage { get; set; }

    public InputMonitorDiagnostics? InputDiagnostics { get; set; }
    /// <summary>
    /// Defaults to "success", so a session where the process scan never updates it reads as
    /// successful, with ProcessScanError left null.
    /// </summary>
    public string ProcessScanStatus { get; set; } = "success";
    public string? ProcessScanError { get; set; }
    public WeaponTimeline? Weapons { get; set; }
    public bool AimGeometryUnavailable { get; set; }
    public List<AimGeometryWindow> AimGeometry { get; } = new();
    public RecoilControlAssessment? RecoilAssessment { get; set; }

    /// <summary>
    /// Fully qualified, naming the Result type nested in BundleIntegrityChecker from the Services
    /// namespace.
    /// </summary>
    public ZalvaDex.Core.Services.BundleIntegrityChecker.Result? BundleIntegrity { get; set; }

    public GameFileIntegrityResult? GameFileIntegrity { get; set; }

    public GameFileIntegrityResult? FinalGameFileIntegrity { get; set; }

    /// <summary>How many periodic overlay rescans ran.</summary>
    public int OverlayScansPerformed { get; set; }

    public HardwareFingerprint? HardwareFingerprint { get; set; }

    /// <summary>
    /// Nullable, so null means no poll quantum was recorded, as distinct from 0.
    /// </summary>
    public double? MeasuredPollQuantumMs { get; set; }
    public double? KnownPollQuantumMs { get; set; }
    public int SwapFailures { get; set; }

    /// <summary>
    /// Why this capture was tagged anomalous before any telemetry ran. Null for normal captures.
    /// </summary>
    public string? CapturePrecheck { get; set; }

    public List<UpdateAttemptRecord> RecentUpdateAttempts { get; } = new();
    /// <summary>
    /// Defaults to "normal"; only a caller that assigns another value marks the end as anything
    /// else.
    /// </summary>
    public string SessionEndReason { get; set; } = "normal";
}
