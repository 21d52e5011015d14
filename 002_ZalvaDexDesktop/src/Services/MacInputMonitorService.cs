using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;
using System.Collections.Concurrent;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// macOS input monitor using CoreGraphics event tap via <see cref="MacKeyboardMonitor"/>.
/// Provides SOCD detection for WASD keys. Mouse monitoring is not provided.
/// </summary>
public class MacInputMonitorService : IInputMonitor, IDisposable
{
    private readonly MacKeyboardMonitor _monitor;
    private readonly InputDerivation _derivation;

    // macOS virtual key codes for WASD (raw CGKeyCode, zero-indexed, NOT VK codes)
    private const int MAC_KEY_W = 13;
    private const int MAC_KEY_A = 0;
    private const int MAC_KEY_S = 1;
    private const int MAC_KEY_D = 2;

    public ConcurrentQueue<InputEvent> InputEvents => _derivation.InputEvents;
    public ConcurrentQueue<SOCDViolation> Violations => _derivation.Violations;
    public ConcurrentQueue<InputAnomaly> Anomalies => _derivation.Anomalies;
    public int TotalViolations => _derivation.TotalViolations;
    public int TotalAnomalies => _derivation.TotalAnomalies;
    public ConcurrentQueue<MouseEvent> MouseEvents { get; } = new();
    public ConcurrentQueue<MouseAnomaly> MouseAnomalies { get; } = new();
    public ConcurrentQueue<MouseTelemetrySample> MouseTelemetry { get; } = new();
    public ConcurrentQueue<MouseMotionBucket> MouseMotion { get; } = new();
    /// <summary>
    /// Mouse members are fixed empty or zero values, since this monitor only taps the keyboard.
    /// </summary>
    public long MotionPacketsAccumulated => 0;
    public long MotionPacketsUnfocused => 0;
    public string? MotionStartError => null;
    public InputMonitorDiagnostics Diagnostics => new();
    public int TotalMouseAnomalies => 0;

    /// <summary>
    /// The SOCD and keyboard cadence rules are <see cref="InputDerivation"/>'s, shared with the
    /// Windows monitor and fed the WASD pairs in macOS key codes.
    /// </summary>
    public MacInputMonitorService(DetectionSettings detection)
    {
        _derivation = new InputDerivation(detection, [(MAC_KEY_A, MAC_KEY_D), (MAC_KEY_W, MAC_KEY_S)]);
        _monitor = new MacKeyboardMonitor();
        _monitor.OnKeyEvent += OnKeyEvent;
    }

    public void Start() => _monitor.Start();
    public void Stop() => _monitor.Stop();

    // -------------------------------------------------------------------------
    // Event handling
    // -------------------------------------------------------------------------

    // Example: 1,500,000 ns becomes 1.5 ms. The event tap marks no injected input.
    private void OnKeyEvent(int keyCode, bool isKeyDown, long timestampNs) =>
        _derivation.OnKey(keyCode, isKeyDown, timestampNs, timestampNs / 1_000_000.0, injected: false);

    // -------------------------------------------------------------------------
    // IDisposable
    // -------------------------------------------------------------------------

    public void Dispose() => _monitor.Dispose();
}
