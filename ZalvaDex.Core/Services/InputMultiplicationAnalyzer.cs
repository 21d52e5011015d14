using System.Collections.Generic;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Input-timing multiplication analyzer over the keyboard event stream.
///
/// A metronomic keypress produced by a multiplying tool is too regular for human input. Same-key
/// key-down runs (repeats excluded) are split into bursts: a gap &gt;
/// <see cref="BurstSplitMultiple"/>&#160;&#215;&#160;InputMultiplyMaxIntervalMs ends a burst, and bursts
/// shorter than InputMultiplyMinPresses are discarded. A burst whose mean interval lies in
/// [InputMultiplyMinIntervalMs, InputMultiplyMaxIntervalMs] is reported as:
///   - Tier A: cv &lt; InputMultiplyCvTierA, when claimable at the observed poll quantum;
///   - Tier B: cv &lt; InputMultiplyCvTierB, when claimable at the observed poll quantum.
/// <para>
/// Movement keys, Spacebar and non-gameplay keys (browser/media/volume/launch) are excluded.
/// </para>
/// </summary>
public static class InputMultiplicationAnalyzer
{
    /// <summary>
    /// Non-gameplay virtual keys, vk 166..183:
    ///   166..175 — browser keys (BROWSER_BACK/FORWARD/.../FAVORITES)
    ///   176..183 — media keys (NEXT/PREV/STOP/PLAY_PAUSE) + volume (MUTE/DOWN/UP) + launch (MAIL/MEDIA/APP1/APP2)
    /// </summary>
    public static bool IsNonGameplayKey(int vk) => vk is >= 166 and <= 183;

    /// <summary>
    /// Burst-run split threshold as a multiple of <c>InputMultiplyMaxIntervalMs</c>.
    /// </summary>
    private const double BurstSplitMultiple = 2.0;

    // Movement keys plus Space (0x20).
    private static readonly HashSet<int> ExcludedKeys = new HashSet<int>(OpposingKeys.MovementKeys) { 0x20 };

    public static void Compute(
        IReadOnlyList<InputEvent> events,
        DetectionSettings settings,
        List<InputMultiplicationBurst> output)
    {
        // Presses are grouped per virtual key; each entry keeps the injected flag so injected
        // presses can be counted per burst.
        var byVk = new Dictionary<int, List<(double T, bool Injected)>>();
        foreach (var ev in events)
        {
            // Only fresh key-downs count; auto-repeat would otherwise look perfectly regular.
            if (!ev.IsKeyDown || ev.IsRepeat || ExcludedKeys.Contains(ev.VirtualKey) || IsNonGameplayKey(ev.VirtualKey))
                continue;
            if (!byVk.TryGetValue(ev.VirtualKey, out var list))
                byVk[ev.VirtualKey] = list = new List<(double, bool)>();
            list.Add((ev.TimestampMs, ev.Injected));
        }

        // Skip the rest when no key was pressed often enough to form a burst.
        bool repeated = false;
        // A key needs at least InputMultiplyMinPresses presses overall to contain any burst that
        // can pass, so this early exit avoids computing the poll quantum for nothing.
        foreach (var (_, list) in byVk)
        {
            if (list.Count >= settings.InputMultiplyMinPresses)
            {
                repeated = true;
                break;
            }
        }
        if (!repeated)
            return;

        // Derive the poll quantum once for all keys and bursts.
        double? quantumMs = RawInputStreamAnalyzer.ComputePollQuantumMs(events, null);

        double maxWithinBurst = settings.InputMultiplyMaxIntervalMs * BurstSplitMultiple;

        foreach (var (vk, presses) in byVk)
        {
            // Sorted by timestamp so interval differences are never negative even when events
            // arrive out of order.
            presses.Sort((a, b) => a.T.CompareTo(b.T));

            int runStart = 0;
            // idx runs one past the end so the final run is closed and evaluated, like a trailing
            // gap.
            for (int idx = 1; idx <= presses.Count; idx++)
            {
                bool endOfList = idx == presses.Count;
                // Written as a negated <= so a NaN difference also counts as a gap and splits the
                // run.
                bool gap = !endOfList && !((presses[idx].T - presses[idx - 1].T) <= maxWithinBurst);
                if (!endOfList && !gap)
                    continue;

                EvaluateBurst(vk, presses, runStart, idx - 1, settings, quantumMs, output);
                runStart = idx;
            }
        }
    }

    private static void EvaluateBurst(
        int vk,
        List<(double T, bool Injected)> presses,
        int from,
        int to,
        DetectionSettings settings,
        double? quantumMs,
        List<InputMultiplicationBurst> output)
    {
        int pressCount = to - from + 1;
        if (pressCount < settings.InputMultiplyMinPresses)
            return;

        // Intervals below max(configured minimum, poll quantum) abort the whole burst rather than
        // being dropped, since they cannot be resolved on that timer grid.
        double minWithinBurstMs = IntervalStatistics.ResolvableFloorMs(settings.InputMultiplyMinIntervalMs, quantumMs);
        var intervals = new List<double>(pressCount - 1);
        for (int i = from + 1; i <= to; i++)
        {
            double iv = presses[i].T - presses[i - 1].T;
            if (iv < minWithinBurstMs)
                return;
            intervals.Add(iv);
        }

        double mean = IntervalStatistics.Mean(intervals);
        if (mean <= 0)
            return;
        // This range check also catches a mean that is still in range when intervals individually
        // passed the floor but the burst is slower than the maximum.
        if (mean < settings.InputMultiplyMinIntervalMs || mean > settings.InputMultiplyMaxIntervalMs)
            return;

        double sd = IntervalStatistics.Pstdev(intervals, mean);
        double cv = sd / mean;

        string? tier;
        // Tier A is tried first, so a burst meeting both thresholds reports only A; each tier also
        // needs its cv band to be wider than half the quantum.
        if (cv < settings.InputMultiplyCvTierA
            && IntervalStatistics.CvClaimableAt(settings.InputMultiplyCvTierA, mean, quantumMs))
            tier = "A";
        else if (cv < settings.InputMultiplyCvTierB
            && IntervalStatistics.CvClaimableAt(settings.InputMultiplyCvTierB, mean, quantumMs))
            tier = "B";
        else
            tier = null;

        if (tier == null)
            return;

        int injectedCount = 0;
        for (int i = from; i <= to; i++)
        {
            if (presses[i].Injected)
                injectedCount++;
        }

        output.Add(new InputMultiplicationBurst
        {
            VirtualKey = vk,
            Tier = tier,
            Cv = cv,
            PressCount = pressCount,
            InjectedCount = injectedCount,
            MedianMs = IntervalStatistics.Median(intervals),
            PollQuantumMs = quantumMs,
        });
    }
}
