// Stand-in for the keyboard and mouse: this machine (neither Windows nor macOS) has no input capture.
// It replays recorded input from the file that ZALVADEX_INPUT_REPLAY names: JSON lines in the
// bundle's own forms, an InputEvent (input_log.jsonl) or a MouseEvent (mouse_events.jsonl) a line.
// Without the variable it yields none. The records are derived by the real InputDerivation.
using System.Collections.Concurrent;
using System.Text.Json;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

public sealed class ReplayInputMonitor : IInputMonitor
{
    public const string ReplayVariable = "ZALVADEX_INPUT_REPLAY";

    private readonly InputDerivation _derivation;

    public ReplayInputMonitor(DetectionSettings detection)
    {
        _derivation = new InputDerivation(detection, OpposingKeys.Pairs);
    }

    public void Start()
    {
        var path = Environment.GetEnvironmentVariable(ReplayVariable);
        if (string.IsNullOrEmpty(path)) return;
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (line.Contains("\"VirtualKey\""))
            {
                var k = JsonSerializer.Deserialize<InputEvent>(line);
                _derivation.OnKey(k.VirtualKey, k.IsKeyDown, k.TimestampTicks, k.TimestampMs, k.Injected);
            }
            else
            {
                _derivation.OnMouse(JsonSerializer.Deserialize<MouseEvent>(line));
            }
        }
    }

    public void Stop() => _derivation.Flush();

    public ConcurrentQueue<InputEvent> InputEvents => _derivation.InputEvents;
    public ConcurrentQueue<SOCDViolation> Violations => _derivation.Violations;
    public ConcurrentQueue<InputAnomaly> Anomalies => _derivation.Anomalies;
    public ConcurrentQueue<MouseEvent> MouseEvents => _derivation.MouseEvents;
    public ConcurrentQueue<MouseAnomaly> MouseAnomalies => _derivation.MouseAnomalies;
    public ConcurrentQueue<MouseTelemetrySample> MouseTelemetry => _derivation.MouseTelemetry;
    public ConcurrentQueue<MouseMotionBucket> MouseMotion => _derivation.MouseMotion;

    public long MotionPacketsAccumulated => _derivation.MotionPacketsAccumulated;
    public long MotionPacketsUnfocused => 0;
    public string? MotionStartError => null;
    public InputMonitorDiagnostics? Diagnostics => null;

    public int TotalViolations => _derivation.TotalViolations;
    public int TotalAnomalies => _derivation.TotalAnomalies;

    public void Dispose() { }
}
