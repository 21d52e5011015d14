using System.Collections.Concurrent;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Captures keyboard and mouse input for a session and queues what it derives from it.
/// </summary>
public interface IInputMonitor : IDisposable
{
    void Start();
    void Stop();

    ConcurrentQueue<InputEvent> InputEvents { get; }
    ConcurrentQueue<SOCDViolation> Violations { get; }
    ConcurrentQueue<InputAnomaly> Anomalies { get; }
    ConcurrentQueue<MouseEvent> MouseEvents { get; }
    ConcurrentQueue<MouseAnomaly> MouseAnomalies { get; }
    ConcurrentQueue<MouseTelemetrySample> MouseTelemetry { get; }
    ConcurrentQueue<MouseMotionBucket> MouseMotion { get; }

    long MotionPacketsAccumulated { get; }
    long MotionPacketsUnfocused { get; }
    string? MotionStartError { get; }
    InputMonitorDiagnostics? Diagnostics { get; }

    int TotalViolations { get; }
    int TotalAnomalies { get; }
}
