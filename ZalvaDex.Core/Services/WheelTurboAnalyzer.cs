using System.Collections.Generic;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Wheel-turbo analyzer over the raw mouse stream, the wheel counterpart of
/// <see cref="InputMultiplicationAnalyzer"/>.
///
/// Wheel messages of at least one notch are split into runs the way
/// <see cref="RawInputStreamAnalyzer.CountUnambiguousWheelTurboRuns"/> splits them: a gap above
/// 40 ms ends a run, and a run needs 6 notches. A run is reported as:
///   - Tier A: cv &lt; InputMultiplyCvTierA, when claimable at the observed poll quantum;
///   - Tier B: cv &lt; InputMultiplyCvTierB, when claimable at the observed poll quantum.
/// With the default Tier A threshold (0.03, the raw counter's own cv bound) every unambiguous raw
/// run is also a burst here, which is what <see cref="RawInputStreamAnalyzer.IsMouseEvidenceTrimmed"/>
/// compares against.
/// </summary>
public static class WheelTurboAnalyzer
{
    internal const int NotchDelta = 120;

    public static void Compute(List<MouseEvent> events, DetectionSettings settings, List<WheelTurboBurst> output)
    {
        var wheel = new List<MouseEvent>();
        foreach (var e in events)
        {
            // Sub-notch messages from high-resolution wheels carry no whole notch and are skipped.
            if (e.Type == MouseEventType.Wheel && Math.Abs(e.WheelDelta) >= NotchDelta)
                wheel.Add(e);
        }
        if (wheel.Count < 3)
            return;
        // Sorted so gaps are never negative, whatever order the events arrived in.
        wheel.Sort((a, b) => a.TimestampMs.CompareTo(b.TimestampMs));

        var gaps = new List<double>(wheel.Count - 1);
        for (int i = 1; i < wheel.Count; i++)
            gaps.Add(wheel[i].TimestampMs - wheel[i - 1].TimestampMs);
        // One quantum for every run, fitted over the whole wheel stream; null below 200 gaps.
        double? quantumMs = RawInputStreamAnalyzer.FitQuantumMs(gaps);

        int start = 0;
        // i runs one past the end so the last open run is closed and evaluated.
        for (int i = 1; i <= wheel.Count; i++)
        {
            if (i < wheel.Count && gaps[i - 1] <= RawInputStreamAnalyzer.TurboMaxGapMs)
                continue;
            EvaluateRun(wheel, gaps, start, i, settings, quantumMs, output);
            start = i;
        }
    }

    /// <summary>Evaluates the messages [from, to); gaps[k] is the gap after message k.</summary>
    private static void EvaluateRun(
        List<MouseEvent> wheel,
        List<double> gaps,
        int from,
        int to,
        DetectionSettings settings,
        double? quantumMs,
        List<WheelTurboBurst> output)
    {
        int notches = 0, injected = 0;
        for (int i = from; i < to; i++)
        {
            // A 240-delta message is two notches in one message.
            notches += Math.Abs(wheel[i].WheelDelta) / NotchDelta;
            if (wheel[i].Injected)
                injected++;
        }
        // A single gap has no spread, so at least three messages are needed for a cv.
        if (notches < RawInputStreamAnalyzer.TurboMinNotches || to - from < 3)
            return;

        var intervals = gaps.GetRange(from, to - from - 1);
        double mean = IntervalStatistics.Mean(intervals);
        // Every message on one timestamp gives a zero mean, and the cv would divide by zero.
        if (mean <= 0)
            return;
        double cv = IntervalStatistics.Pstdev(intervals, mean) / mean;

        // Tier A is tried first, so a run meeting both thresholds reports only A.
        string? tier =
            cv < settings.InputMultiplyCvTierA && IntervalStatistics.CvClaimableAt(settings.InputMultiplyCvTierA, mean, quantumMs) ? "A"
            : cv < settings.InputMultiplyCvTierB && IntervalStatistics.CvClaimableAt(settings.InputMultiplyCvTierB, mean, quantumMs) ? "B"
            : null;
        if (tier == null)
            return;

        output.Add(new WheelTurboBurst
        {
            Cv = cv,
            // How tightly the run's gaps sit on the poll grid; 0 when no grid was fitted.
            Concentration = quantumMs is { } q ? RawInputStreamAnalyzer.PhaseConcentration(intervals, q) : 0,
            NotchCount = notches,
            RealMessageCount = to - from,
            MedianMs = IntervalStatistics.Median(intervals),
            InjectedCount = injected,
            PollQuantumMs = quantumMs,
            Tier = tier,
        });
    }
}
