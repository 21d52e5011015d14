using System.Collections.Concurrent;
using System.Runtime.Versioning;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Windows input capture for a session: <see cref="LowLevelInputHooks"/> captures keyboard, mouse
/// and raw motion, and <see cref="InputDerivation"/> turns them into the queued records. Input is
/// recorded only while the game window has focus; the hooks count what their focus gate drops.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InputMonitorService : IInputMonitor
{
    private readonly InputDerivation _derivation;
    private LowLevelInputHooks? _hooks;

    public InputMonitorService(DetectionSettings detection)
    {
        _derivation = new InputDerivation(detection, OpposingKeys.Pairs);
    }

    public void Start()
    {
        _hooks = new LowLevelInputHooks(_derivation);
        _hooks.Start();
    }

    /// <summary>
    /// The open telemetry sample and motion buckets are queued only after the hook thread has
    /// ended, so the derivation is never called from two threads.
    /// </summary>
    public void Stop()
    {
        _hooks?.Dispose();
        _derivation.Flush();
    }

    public ConcurrentQueue<InputEvent> InputEvents => _derivation.InputEvents;
    public ConcurrentQueue<SOCDViolation> Violations => _derivation.Violations;
    public ConcurrentQueue<InputAnomaly> Anomalies => _derivation.Anomalies;
    public ConcurrentQueue<MouseEvent> MouseEvents => _derivation.MouseEvents;
    public ConcurrentQueue<MouseAnomaly> MouseAnomalies => _derivation.MouseAnomalies;
    public ConcurrentQueue<MouseTelemetrySample> MouseTelemetry => _derivation.MouseTelemetry;
    public ConcurrentQueue<MouseMotionBucket> MouseMotion => _derivation.MouseMotion;

    public long MotionPacketsAccumulated => _derivation.MotionPacketsAccumulated;
    public long MotionPacketsUnfocused => _hooks?.MotionPacketsUnfocused ?? 0;
    /// <summary>Null before Start; the hooks keep them after Stop for the session to read.</summary>
    public string? MotionStartError => _hooks?.MotionStartError;
    public InputMonitorDiagnostics? Diagnostics => _hooks?.Diagnostics;

    public int TotalViolations => _derivation.TotalViolations;
    public int TotalAnomalies => _derivation.TotalAnomalies;
    public int TotalMouseAnomalies => _derivation.TotalMouseAnomalies;

    /// <summary>Same as Stop; a second call finds the hooks ended and nothing left to flush.</summary>
    public void Dispose() => Stop();
}
