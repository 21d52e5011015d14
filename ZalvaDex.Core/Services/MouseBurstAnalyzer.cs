using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Groups mouse1 input into fire windows and summarizes the vertical mouse
/// telemetry that falls inside each window.
/// </summary>
public static class MouseBurstAnalyzer
{
    /// <summary>
    /// Computes fire-window stats for <paramref name="events"/> using the vertical
    /// deltas in <paramref name="telemetry"/> (which must be sorted by
    /// <see cref="MouseTelemetrySample.TimestampMs"/>).
    /// </summary>
    public static void Compute(
        IReadOnlyList<MouseEvent> events,
        IReadOnlyList<MouseTelemetrySample> telemetry,
        List<MouseBurstStat> output)
    {
        // Start time of the open press; a second LeftDown before any LeftUp replaces it, so only
        // the latest press pairs with the release.
        double? pressMs = null;
        // Index of the first telemetry sample not yet assigned to a window.
        var cursor = 0;

        for (var ei = 0; ei < events.Count; ei++)
        {
            var ev = events[ei];
            if (ev.Type == MouseEventType.LeftDown)
            {
                pressMs = ev.TimestampMs;
                continue;
            }
            if (ev.Type != MouseEventType.LeftUp || pressMs is null)
                continue;

            var startMs = pressMs.Value;
            var endMs = ev.TimestampMs;
            pressMs = null;
            // A release stamped before its press is dropped with no stat, yet the press is still
            // consumed.
            if (endMs < startMs) continue;

            // Skip telemetry that predates this window (windows are ordered).
            while (cursor < telemetry.Count && telemetry[cursor].TimestampMs < startMs)
                cursor++;

            double sum = 0, sumSq = 0;
            var samples = 0;
            for (var i = cursor; i < telemetry.Count; i++)
            {
                var tm = telemetry[i];
                // Telemetry is sorted, so the first sample past the window ends the scan; a sample
                // stamped exactly at endMs still counts.
                if (tm.TimestampMs > endMs) break;
                var dy = tm.AccumulatedDeltaY;
                sum += dy;
                sumSq += dy * dy;
                samples++;
            }

            // A window with no samples reports mean and stdev 0 rather than NaN.
            var mean = samples > 0 ? sum / samples : 0;
            var stdev = 0.0;
            if (samples >= 2)
            {
                // Sample variance from running sums, Σdy² − n·mean² over n−1; e.g. dy 1,2,3 gives
                // (14 − 12)/2 = 1.
                var variance = (sumSq - samples * mean * mean) / (samples - 1);
                if (variance < 0) variance = 0; // floating-point dust
                stdev = Math.Sqrt(variance);
            }

            output.Add(new MouseBurstStat
            {
                StartMs = startMs,
                EndMs = endMs,
                DurationMs = endMs - startMs,
                SampleCount = samples,
                DyMean = mean,
                DyStdev = stdev,
            });
        }
    }
}
