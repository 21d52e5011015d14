using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Shared statistics primitives for the interval-based timing analyzers. All work in milliseconds.
/// </summary>
internal static class IntervalStatistics
{
    /// <summary>
    /// Half the quantum: a cv band must be wider than this to be claimed, e.g. an 8 ms quantum
    /// needs cvThreshold × mean above 4 ms.
    /// </summary>
    private const double GridResolutionFraction = 0.5;

    public static double Mean(IReadOnlyList<double> xs)
    {
        if (xs.Count == 0)
            return 0;
        double sum = 0;
        foreach (var x in xs)
            sum += x;
        return sum / xs.Count;
    }

    public static double Pstdev(IReadOnlyList<double> xs, double mean)
    {
        // Fewer than two values give 0, which would read as a perfectly regular series.
        if (xs.Count < 2)
            return 0;
        double sumSq = 0;
        foreach (var x in xs)
        {
            var d = x - mean;
            sumSq += d * d;
        }
        // Population form divides by n, not n-1: intervals 10 and 20 with mean 15 give sqrt(50/2)
        // = 5.
        return Math.Sqrt(sumSq / xs.Count);
    }

    /// <summary>
    /// True when a low-cv signal at this mean/poll-quantum is above the timer grid's resolution
    /// floor: the cv band's absolute width (cvThreshold × mean) must exceed half the quantum.
    /// Caller passes a null <paramref name="quantumMs"/> when the source has no resolvable
    /// quantum; the gate is then always open.
    /// </summary>
    public static bool CvClaimableAt(double cvThreshold, double meanMs, double? quantumMs)
    {
        if (quantumMs is not { } q)
            return true;
        // Example: threshold 0.05 and mean 50 ms give 2.5 ms, which passes for a quantum under 5
        // ms and fails at 16 ms.
        return cvThreshold * meanMs > q * GridResolutionFraction;
    }

    /// <summary>
    /// Gap-detection floor that's resolution-aware: max(configured floor, quantum) when a
    /// quantum is observed, else just the configured floor.
    /// </summary>
    public static double ResolvableFloorMs(double configuredFloorMs, double? quantumMs)
    {
        // Example: configured 20 ms with a 31.25 ms quantum returns 31.25; with a 10 ms quantum it
        // stays 20.
        if (quantumMs is { } q && q > configuredFloorMs)
            return q;
        return configuredFloorMs;
    }

    public static double Median(IReadOnlyList<double> xs)
    {
        if (xs.Count == 0)
            return 0;
        // Sorts a copy so the caller's interval order is untouched; an even count averages the two
        // middle values, e.g. 10, 12, 14, 20 give 13.
        var sorted = xs.ToList();
        sorted.Sort();
        var n = sorted.Count;
        return n % 2 == 1
            ? sorted[n / 2]
            : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }
}
