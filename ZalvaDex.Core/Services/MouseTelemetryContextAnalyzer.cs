using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Reduces the raw <see cref="MouseTelemetrySample"/> stream to the compact
/// <see cref="MouseTelemetryContext"/> facts that are worth sending over the wire.
/// </summary>
public static class MouseTelemetryContextAnalyzer
{
    public static MouseTelemetryContext Analyze(
        IReadOnlyList<MouseTelemetrySample> samples,
        MouseTelemetryStatus artifactStatus)
    {
        // Non-Ok status returns only the status; an empty stream is reported as Unreadable.
        if (artifactStatus != MouseTelemetryStatus.Ok)
            return new MouseTelemetryContext { Status = artifactStatus };
        if (samples.Count == 0)
            return new MouseTelemetryContext { Status = MouseTelemetryStatus.Unreadable };

        // Pre-size assuming roughly a quarter of the samples are held.
        var held = new List<double>(samples.Count / 4);
        double unheldSum = 0;
        var unheld = 0;
        long packets = 0;
        // Seeded with the extremes so the first sample sets both bounds.
        double minTs = double.MaxValue, maxTs = double.MinValue;

        foreach (var s in samples)
        {
            if (s.TimestampMs < minTs) minTs = s.TimestampMs;
            if (s.TimestampMs > maxTs) maxTs = s.TimestampMs;
            packets += s.SampleCount;
            if (s.Mouse1Held)
            {
                held.Add(s.AccumulatedDeltaY);
            }
            else
            {
                unheldSum += s.AccumulatedDeltaY;
                unheld++;
            }
        }

        // A single sample or all-equal timestamps give span 0 and therefore rate 0.
        var span = maxTs > minTs ? maxTs - minTs : 0;
        var rate = span > 0 ? packets / span * 1000.0 : 0;

        var heldMean = 0.0;
        var heldStdev = 0.0;
        if (held.Count > 0)
        {
            heldMean = held.Sum() / held.Count;
            if (held.Count > 1)
            {
                // Two-pass sample variance (n−1 divisor), computed before the sort, though order
                // does not affect it.
                var variance = held.Sum(v => (v - heldMean) * (v - heldMean)) / (held.Count - 1);
                heldStdev = Math.Sqrt(variance);
            }
            // Sort once so every percentile below is an O(1) index lookup.
            held.Sort();
        }

        return new MouseTelemetryContext
        {
            Status = MouseTelemetryStatus.Ok,
            SampleCount = samples.Count,
            SpanMs = span,
            EffectiveRateHz = rate,
            HeldSamples = held.Count,
            UnheldSamples = unheld,
            HeldDyMean = heldMean,
            HeldDyStdev = heldStdev,
            HeldDyP50 = Percentile(held, 0.50),
            HeldDyP95 = Percentile(held, 0.95),
            HeldDyP99 = Percentile(held, 0.99),
            UnheldDyMean = unheld > 0 ? unheldSum / unheld : 0,
        };
    }

    // Linear-interpolated percentile over an already-sorted list. Callers must
    // pass a sorted sequence (Analyze sorts `held` once up front).
    private static double Percentile(List<double> sorted, double q)
    {
        if (sorted.Count == 0) return 0;
        if (sorted.Count == 1) return sorted[0];
        // Position on the 0..n−1 scale; e.g. 5 values at q 0.95 give pos 3.8, so 80% of the way
        // from index 3 to index 4.
        var pos = (sorted.Count - 1) * q;
        var lo = (int)Math.Floor(pos);
        var hi = (int)Math.Ceiling(pos);
        if (lo == hi) return sorted[lo];
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
    }
}
