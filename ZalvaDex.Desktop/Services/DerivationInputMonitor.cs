using System.Collections.Concurrent;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// An input monitor whose records all come from one <see cref="InputDerivation"/> over the
/// Windows virtual-key pairs: the queues and totals are the derivation's.
/// </summary>
public abstract class DerivationInputMonitor : IInputMonitor
{
    /// <summary>
    /// The base constructor runs first, so Derivation already exists when a subclass constructor
    /// body runs.
    /// </summary>
    protected DerivationInputMonitor(DetectionSettings detection)
    {
        Derivation = new InputDerivation(detection, OpposingKeys.Pairs);
    }

    protected InputDerivation Derivation { get; }

    public abstract void Start();
    public abstract void Stop();
    public abstract void Dispose();

    /// <summary>
    /// These return the derivation's own queue instances, so consumers that dequeue from them drain
    /// the derivation's queues.
    /// </summary>
    public ConcurrentQueue<InputEvent> InputEvents => Derivation.InputEvents;
    public ConcurrentQueue<SOCDViolation> Violations => Derivation.Violations;
    public ConcurrentQueue<InputAnomaly> Anomalies => Derivation.Anomalies;
    public ConcurrentQueue<MouseEvent> MouseEvents => Derivation.MouseEvents;
    public ConcurrentQueue<MouseAnomaly> MouseAnomalies => Derivation.MouseAnomalies;
    public ConcurrentQueue<MouseTelemetrySample> MouseTelemetry => Derivation.MouseTelemetry;
    public ConcurrentQueue<MouseMotionBucket> MouseMotion => Derivation.MouseMotion;

    public long MotionPacketsAccumulated => Derivation.MotionPacketsAccumulated;
    /// <summary>
    /// The defaults of 0 and null stand for "not reported" in subclasses that do not override them.
    /// </summary>
    public virtual long MotionPacketsUnfocused => 0;
    public virtual string? MotionStartError => null;
    public virtual InputMonitorDiagnostics? Diagnostics => null;

    public int TotalViolations => Derivation.TotalViolations;
    public int TotalAnomalies => Derivation.TotalAnomalies;
    public int TotalMouseAnomalies => Derivation.TotalMouseAnomalies;
}
