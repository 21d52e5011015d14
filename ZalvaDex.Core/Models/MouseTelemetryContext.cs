namespace ZalvaDex.Core.Models;

// Carries the mouse_telemetry_context block — telemetry-quality and
// held/unheld movement statistics.
public sealed class MouseTelemetryContext
{
    /// <summary>
    /// Defaults to Absent, so a context that was never filled reports no telemetry.
    /// </summary>
    public MouseTelemetryStatus Status { get; init; } = MouseTelemetryStatus.Absent;

    // Starts at 1.
    public int AnalyzerVersion { get; init; } = 1;

    /// <summary>
    /// Normally HeldSamples plus UnheldSamples, split on a button being held.
    /// </summary>
    public int SampleCount { get; init; }   // N_total
    public double SpanMs { get; init; }
    public double EffectiveRateHz { get; init; }

    public int HeldSamples { get; init; }
    public int UnheldSamples { get; init; }

    // Held subset, dy statistics.
    public double HeldDyMean { get; init; }
    public double HeldDyStdev { get; init; }
    public double HeldDyP50 { get; init; }   // median
    public double HeldDyP95 { get; init; }
    public double HeldDyP99 { get; init; }

    // Unheld subset — reported for comparison.
    public double UnheldDyMean { get; init; }
}
