/*
 * Detects SOCD-style key transitions on the WASD keys from keyboard events delivered by
 * MacKeyboardMonitor. Every in-range event is logged to InputEvents, and per-key arrays indexed by
 * macOS key code hold each key's down state and the time of its fresh press. When a WASD key is
 * released while its opposite is still held, the time from the opposite key's press to this
 * release is compared with the snap-tap threshold. A short gap is queued as a violation. The mouse
 * queues are never filled here, and the mouse counters read as zero.
 */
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
    private readonly double _snapThresholdUs;
    private readonly MacKeyboardMonitor _monitor;

    // macOS virtual key codes for WASD (raw CGKeyCode, zero-indexed, NOT VK codes)
    private const int MAC_KEY_W = 13;
    private const int MAC_KEY_A = 0;
    private const int MAC_KEY_S = 1;
    private const int MAC_KEY_D = 2;

    // Key state tracking
    private readonly bool[] _keyDown = new bool[256];
    private readonly long[] _keyPressTicks = new long[256];
    private readonly long[] _keyReleaseTicks = new long[256];

    public ConcurrentQueue<InputEvent> InputEvents { get; } = new();
    public ConcurrentQueue<SOCDViolation> Violations { get; } = new();
    public ConcurrentQueue<InputAnomaly> Anomalies { get; } = new();
    public int TotalViolations { get; private set; }
    public int TotalAnomalies { get; private set; }
    public ConcurrentQueue<MouseEvent> MouseEvents { get; } = new();
    public ConcurrentQueue<MouseAnomaly> MouseAnomalies { get; } = new();
    public ConcurrentQueue<MouseTelemetrySample> MouseTelemetry { get; } = new();
    public ConcurrentQueue<MouseMotionBucket> MouseMotion { get; } = new();
    public long MotionPacketsAccumulated => 0;
    public long MotionPacketsUnfocused => 0;
    public string? MotionStartError => null;
    public InputMonitorDiagnostics Diagnostics => new();
    public int TotalMouseAnomalies => 0;

    // Keyboard cadence anomaly params (DetectionSettings-sourced in ctor).
    private readonly double _inhumanReactionMs;
    private readonly double _macroCvThreshold;
    private readonly double _macroMaxIntervalMs;
    private readonly double _macroMinIntervalMs;
    private readonly double _macroMaxIntervalRangeMs;
    private readonly int _macroMinSamples;

    /// <summary>
    /// Events flow only after Start is called, since the constructor just copies settings and
    /// subscribes OnKeyEvent.
    /// </summary>
    public MacInputMonitorService(DetectionSettings detection)
    {
        _snapThresholdUs = detection.SnapTapThresholdUs;
        _inhumanReactionMs = detection.InhumanReactionMs;
        _macroCvThreshold = detection.MacroCvThreshold;
        _macroMaxIntervalMs = detection.MacroMaxIntervalMs;
        _macroMinIntervalMs = detection.MacroMinIntervalMs;
        _macroMaxIntervalRangeMs = detection.MacroMaxIntervalRangeMs;
        _macroMinSamples = detection.MacroMinSamples;
        _monitor = new MacKeyboardMonitor();
        _monitor.OnKeyEvent += OnKeyEvent;
    }

    public void Start() => _monitor.Start();
    public void Stop() => _monitor.Stop();

    /// <summary>
    /// Returns the opposing WASD key for SOCD detection (macOS key codes).
    /// </summary>
    private static int GetOpposingMacKey(int keyCode) => keyCode switch
    {
        MAC_KEY_W => MAC_KEY_S,
        MAC_KEY_S => MAC_KEY_W,
        MAC_KEY_A => MAC_KEY_D,
        MAC_KEY_D => MAC_KEY_A,
        _ => -1
    };

    // -------------------------------------------------------------------------
    // Event handling
    // -------------------------------------------------------------------------

    private void OnKeyEvent(int keyCode, bool isKeyDown, long timestampNs)
    {
        // Codes outside 0–255 would index past the 256-entry arrays, so they are dropped before
        // being logged.
        if (keyCode < 0 || keyCode > 255) return;

        var timestampMs = timestampNs / 1_000_000.0;

        // IsRepeat is read from the state before the update below, so a down event for a key that
        // is already down counts as a repeat.
        InputEvents.Enqueue(new InputEvent
        {
            TimestampTicks = timestampNs,
            TimestampMs = timestampMs,
            VirtualKey = keyCode,
            IsKeyDown = isKeyDown,
            IsRepeat = _keyDown[keyCode] && isKeyDown
        });

        if (isKeyDown)
        {
            // Only the first down sets the press time; repeats leave it alone, so the gap is
            // measured from the original press.
            if (!_keyDown[keyCode])
            {
                _keyDown[keyCode] = true;
                _keyPressTicks[keyCode] = timestampNs;
            }
            return;
        }

        // Key up
        _keyDown[keyCode] = false;
        _keyReleaseTicks[keyCode] = timestampNs;

        var opposing = GetOpposingMacKey(keyCode);
        // Only the W/S and A/D pairs qualify, and only while the opposite key is down, for example
        // releasing D (2) with A (0) held.
        if (opposing < 0 || !_keyDown[opposing])
            return;

        var releaseGapNs = timestampNs - _keyPressTicks[opposing];
        // Example: A pressed at 10,000,000 ns and D released at 10,150,000 ns gives 150,000 ns,
        // which is 150 µs, a violation if the threshold is above 150; Abs keeps the value positive
        // if the timestamps arrive out of order.
        var releaseGapUs = Math.Abs(releaseGapNs / 1000.0);

        if (releaseGapUs < _snapThresholdUs)
        {
            Violations.Enqueue(new SOCDViolation
            {
                TimestampMs = timestampMs,
                KeyReleased = keyCode,
                KeyPressed = opposing,
                GapMicroseconds = releaseGapUs
            });
            // The counter keeps growing as consumers drain Violations, so it tracks the total
            // since construction.
            TotalViolations++;
        }
    }

    // -------------------------------------------------------------------------
    // IDisposable
    // -------------------------------------------------------------------------

    public void Dispose() => _monitor.Dispose();
}
