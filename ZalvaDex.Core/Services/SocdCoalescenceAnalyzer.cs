using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Measures how often opposing-axis movement reversals land inside one poll interval of the board's own
/// report grid. It emits no violation; the result is a review measure.
/// </summary>
public static class SocdCoalescenceAnalyzer
{
    /// <summary>Absolute fallback boundary when no poll quantum is established, in microseconds.</summary>
    public const double CoalescenceBoundaryUs = 400.0;

    /// <summary>Discreteness gate: above this poll quantum, in milliseconds, the grid is too coarse to measure.</summary>
    public const double MaxGatedQuantumMs = 1.0;

    /// <summary>Multiplier on the poll quantum that sets the coalescence boundary.</summary>
    public const double QuantumBoundaryMultiplier = 1.2;

    /// <summary>Number of reversals in each scanned window.</summary>
    public const int WindowReversals = 60;

    /// <summary>Probability at or below which the densest window counts as exceeding the review threshold.</summary>
    public const double MaxWindowAlpha = 0.001;

    /// <summary>Review threshold, in percent, when no poll quantum is established.</summary>
    public const double GridlessReviewThresholdPercent = 15.0;

    /// <summary>Review threshold, in percent, when a poll quantum is established.</summary>
    public const double GridReviewThresholdPercent = 40.0;

    /// <summary>Minimum inter-event gap, in milliseconds, that counts toward the report grid.</summary>
    public const double GridGapMinMs = 0.3;

    /// <summary>Maximum inter-event gap, in milliseconds, that counts toward the report grid.</summary>
    public const double GridGapMaxMs = 60.0;

    /// <summary>Reversal gaps above this, in microseconds, are ignored.</summary>
    public const double ReversalCeilingUs = 200_000.0;

    /// <summary>Band of inter-event gaps, in milliseconds, that counts as fine-grain evidence.</summary>
    private const double FineGrainBandLowMs = 2.0;
    private const double FineGrainBandHighMs = 7.0;

    /// <summary>Minimum fraction of gaps inside the fine-grain band.</summary>
    private const double FineGrainBandMinFraction = 0.02;

    /// <summary>Gaps below this, in milliseconds, count as sub-quantum evidence.</summary>
    private const double SubQuantumGapMs = 0.1;

    private const double SubQuantumMinFraction = 0.05;

    /// <summary>The review threshold: the gridless threshold when no poll quantum is known, else the grid threshold.</summary>
    public static double? ReviewThresholdFor(double? pollQuantumMs) =>
        pollQuantumMs is null ? GridlessReviewThresholdPercent : GridReviewThresholdPercent;

    /// <summary>
    /// Exact binomial upper tail P(X >= k) for X ~ B(n, p), as a direct density sum. Throws rather than
    /// silently clamping when the density underflows.
    /// </summary>
    public static double BinomialUpperTail(int n, double p, int k)
    {
        // These guards settle the trivial tails before any power is taken. For example, k = 0
        // always gives 1 and k above n always gives 0.
        if (k <= 0) return 1.0;
        if (k > n) return 0.0;
        if (p <= 0.0) return 0.0;
        if (p >= 1.0) return 1.0;
        double q = 1.0 - p;
        // If either q^n or p^n underflows to zero, the starting term or the walked terms lose all
        // precision, so the method refuses rather than returning a misleading tail.
        if (Math.Pow(q, n) == 0.0 || Math.Pow(p, n) == 0.0)
            throw new ArgumentOutOfRangeException(nameof(n), "binomial pmf underflows double range — an exact tail cannot be computed");
        // The pmf at k is built upward from P(X = 0) = q^n by the ratio (n-j)/(j+1)·p/q.
        double pmfK = Math.Pow(q, n);
        for (int j = 0; j < k; j++) pmfK *= (double)(n - j) / (j + 1) * (p / q);
        double tail = 0.0;
        double pmf = pmfK;
        // The sum continues from k to n using the same ratio. Each step only multiplies, so no
        // binomial coefficient is ever formed.
        for (int i = k; i <= n; i++)
        {
            tail += pmf;
            if (i < n) pmf *= (double)(n - i) / (i + 1) * (p / q);
        }
        // The cap absorbs rounding that can push a sum of probabilities a little above 1.
        return Math.Min(1.0, tail);
    }

    /// <summary>
    /// B(N, p) survival at the count the worst window carried, times the number of windows the
    /// maximization scanned (at least 1), capped at 1.
    /// </summary>
    public static double MaxWindowExceedanceProbability(int coalescedInBestWindow, int windowCount, double thresholdPercent) =>
        Math.Min(1.0, Math.Max(1, windowCount) * BinomialUpperTail(WindowReversals, thresholdPercent / 100.0, coalescedInBestWindow));

    /// <summary>
    /// <paramref name="events"/> are the recorded movement-bind events. <paramref name="session"/>
    /// resolves custom binds via <see cref="MovementKeyResolver"/> and supplies the prior-session poll quantum.
    /// </summary>
    public static Result Analyze(IReadOnlyList<InputEvent> events, SessionData? session = null)
    {
        // Every declined Result carries Measurable = false and a human-readable reason for the
        // coverage report.
        if (events == null || events.Count == 0)
            return new Result(false, null, 0, null, null, "no input stream");

        var movement = MovementKeyResolver.Resolve(session);
        // A modal poll quantum is only trusted once at least 200 movement gaps fall inside the
        // 0.3–60 ms grid gate.
        bool modalAvailable = CountGridGaps(events, movement) >= RawInputStreamAnalyzer.MinGapsForQuantum;
        // The quantum stays null when the gate is not met, and it can also come back null from the
        // modal analyzer.
        double? modalQuantum = modalAvailable ? RawInputStreamAnalyzer.ComputePollQuantumMs(events, movement) : null;
        double? quantumMs = modalQuantum;
        bool borrowedQuantum = false;
        // Order matters here: a prior-session quantum replaces a missing measurement regardless of
        // size, and the coarseness gate below then rejects it if it exceeds 1 ms.
        if (!modalAvailable)
        {
            // Too few grid gaps to measure: only a quantum measured in a prior session can stand in.
            if (session?.KnownPollQuantumMs is { } priorQuantum)
            {
                quantumMs = priorQuantum;
                borrowedQuantum = true;
            }
            else
            {
                return new Result(false, null, null, null, null,
                    "too few events to establish the board's report grid, and no prior session measured one");
            }
        }
        else if (modalQuantum is null && session?.KnownPollQuantumMs is { } borrowed && borrowed <= MaxGatedQuantumMs)
        {
            // The modal analyzer found no quantum: borrow a fine one a prior session measured.
            quantumMs = borrowed;
            borrowedQuantum = true;
        }

        // Above 1 ms, reversals shorter than one poll are routine, so a count of them would say
        // nothing. The session is declined with that quantum reported.
        if (quantumMs is { } gated && gated > MaxGatedQuantumMs)
            return new Result(false, gated, null, null, null,
                $"board report grid {gated:0.#}ms is too coarse — a sub-grid reversal is ordinary here");

        // Neither a quantum nor fine-grain evidence: nothing to measure against.
        if (quantumMs is null && !HasFineGrainEvidence(events))
            return new Result(false, null, null, null, null, "no report grid fitted and no positive evidence of sub-millisecond granularity");

        // For example, a 0.125 ms grid gives a boundary of 0.125 × 1000 × 1.2 = 150 µs, and a 1 ms
        // grid gives 1200 µs. With no grid, the boundary falls back to 400 µs.
        double boundaryUs = quantumMs is { } q ? q * 1000.0 * QuantumBoundaryMultiplier : CoalescenceBoundaryUs;
        var gaps = ExtractOpposingReversalGapsUs(events, MovementKeyResolver.Resolve(session));
        // At least one full window of 60 reversals is required before any window score exists.
        if (gaps.Count < WindowReversals)
            return new Result(false, quantumMs, gaps.Count, null, null, $"{gaps.Count} opposing reversals, need {WindowReversals}");

        // This seeds the first window with the count of gaps below the boundary among reversals
        // 0–59.
        int inWindow = 0;
        for (int i = 0; i < WindowReversals; i++)
            if (gaps[i] < boundaryUs) inWindow++;
        int max = inWindow;
        int total = inWindow;
        // The window slides one reversal at a time, adding the new gap and dropping the one 60
        // places back. Total ends up as the count over all gaps.
        for (int i = WindowReversals; i < gaps.Count; i++)
        {
            if (gaps[i] < boundaryUs) { inWindow++; total++; }
            if (gaps[i - WindowReversals] < boundaryUs) inWindow--;
            if (inWindow > max) max = inWindow;
        }

        // Per-reversal flag: whether that reversal's gap is below the boundary.
        var coalescedFlags = new bool[gaps.Count];
        // These flags use the same strict "less than boundary" test as the window counts, so they
        // stay consistent with max and total.
        for (int i = 0; i < gaps.Count; i++)
            coalescedFlags[i] = gaps[i] < boundaryUs;

        // WindowCount is the number of window positions scanned. For example, 100 reversals give
        // 100 − 60 + 1 = 41 windows, which later multiplies the exceedance probability.
        return new Result(true, quantumMs, gaps.Count,
            100.0 * max / WindowReversals, 100.0 * total / gaps.Count,
            borrowedQuantum ? "measured (poll grid borrowed from this player's other sessions)" : "measured")
        { BoundaryUs = boundaryUs, CoalescedFlags = coalescedFlags, MaxWindowCoalesced = max, WindowCount = gaps.Count - WindowReversals + 1 };
    }

    /// <summary>
    /// Observed positive evidence of sub-millisecond granularity: enough non-repeat gaps between
    /// <see cref="FineGrainBandLowMs"/> and <see cref="FineGrainBandHighMs"/>, or enough below
    /// <see cref="SubQuantumGapMs"/>.
    /// </summary>
    private static bool HasFineGrainEvidence(IReadOnlyList<InputEvent> events)
    {
        // Only non-repeat events are considered. Gaps that are zero, negative, or above 60 ms are
        // excluded from both numerator and denominator.
        int inBand = 0, subQuantum = 0, total = 0;
        double? previous = null;
        foreach (var e in events)
        {
            if (e.IsRepeat) continue;
            if (previous is { } p)
            {
                double gap = e.TimestampMs - p;
                if (gap > 0 && gap <= GridGapMaxMs)
                {
                    total++;
                    if (gap >= FineGrainBandLowMs && gap <= FineGrainBandHighMs) inBand++;
                    if (gap < SubQuantumGapMs) subQuantum++;
                }
            }
            previous = e.TimestampMs;
        }
        // With no usable gaps there is no evidence, so the caller declines the measurement.
        if (total == 0) return false;
        // Either test alone suffices: 2% of gaps in the 2–7 ms band, or 5% of gaps under 0.1 ms.
        return (double)inBand / total >= FineGrainBandMinFraction
            || (double)subQuantum / total >= SubQuantumMinFraction;
    }

    /// <summary>Count of movement inter-event gaps inside the report-grid gate.</summary>
    private static int CountGridGaps(IReadOnlyList<InputEvent> events, IReadOnlyDictionary<int, MovementKeyResolver.Direction> movement) =>
        RawInputStreamAnalyzer.GridGaps(events, movement, GridGapMinMs, GridGapMaxMs).Count();

    /// <summary>
    /// Count of opposing-axis reversals in the movement-bind sequence: a key release on one direction
    /// followed by a press of the opposite direction on the same axis.
    /// </summary>
    public static int CountOpposingReversals(IReadOnlyList<InputEvent>? events, SessionData? session = null)
    {
        if (events == null || events.Count == 0) return 0;
        return ExtractOpposingReversalGapsUs(events, MovementKeyResolver.Resolve(session)).Count;
    }

    /// <summary>
    /// Gaps in microseconds from a key's release to the press of the opposing key on the same axis,
    /// over non-repeat movement events in time order. Gaps above <see cref="ReversalCeilingUs"/> are dropped.
    /// </summary>
    private static List<double> ExtractOpposingReversalGapsUs(IReadOnlyList<InputEvent> events, IReadOnlyDictionary<int, MovementKeyResolver.Direction> movement)
    {
        // Sorting by timestamp makes the release-to-press pairing independent of the order in
        // which events arrived.
        var seq = events
            .Where(e => !e.IsRepeat && movement.ContainsKey(e.VirtualKey))
            .OrderBy(e => e.TimestampMs)
            .ToList();

        var gaps = new List<double>();
        // Only the latest release per axis is kept. A later release on the same axis overwrites an
        // earlier one.
        var axis = new Dictionary<MovementKeyResolver.Axis, (bool Positive, double TimeMs)>();
        foreach (var e in seq)
        {
            var direction = movement[e.VirtualKey];
            // Key-up events only record the released direction and time; they never produce a gap
            // themselves.
            if (!e.IsKeyDown)
            {
                axis[direction.Axis] = (direction.Positive, e.TimestampMs);
                continue;
            }

            // A press in the same direction as the last release is not a reversal and leaves the
            // stored release in place.
            if (axis.TryGetValue(direction.Axis, out var previous) && previous.Positive != direction.Positive)
            {
                // Consuming the release means one release pairs with at most one opposing press.
                axis.Remove(direction.Axis);
                double gapUs = (e.TimestampMs - previous.TimeMs) * 1000.0;
                // Negative gaps and gaps over 200 ms are dropped, but the release is still
                // consumed.
                if (gapUs is >= 0 and <= ReversalCeilingUs) gaps.Add(gapUs);
            }
        }

        return gaps;
    }

    /// <summary>The per-session coalescence measurement.</summary>
    /// <param name="Measurable">False when the measurement was declined.</param>
    /// <param name="PollQuantumMs">The board report grid; <c>null</c> when none was established.</param>
    /// <param name="TotalReversals">Opposing reversals that fed the score.</param>
    /// <param name="MaxWindowPercent">Densest window's coalesced share.</param>
    /// <param name="SessionPercent">Whole-session fraction.</param>
    /// <param name="Reason">Decline reason when <paramref name="Measurable"/> is false, else a label.</param>
    public sealed record Result(bool Measurable, double? PollQuantumMs, int? TotalReversals, double? MaxWindowPercent, double? SessionPercent, string Reason)
    {
        /// <summary>The per-flag boundary, µs (the quantum boundary, or 400 when no grid was established).</summary>
        public double BoundaryUs { get; init; }

        /// <summary>Per-reversal coalescence flags, index-aligned to the scored reversal series.</summary>
        public IReadOnlyList<bool>? CoalescedFlags { get; init; }

        /// <summary>The densest window's coalesced count.</summary>
        public int? MaxWindowCoalesced { get; init; }

        /// <summary>Windows the maximization scanned (<see cref="TotalReversals"/> - <see cref="WindowReversals"/> + 1).</summary>
        public int? WindowCount { get; init; }

        /// <summary>
        /// Exact P(B(N,p) ≥ MaxWindowCoalesced) × <see cref="WindowCount"/> under the review threshold,
        /// or <c>null</c> when not measurable.
        /// </summary>
        public double? MaxWindowExceedanceProbability =>
            Measurable && MaxWindowCoalesced is { } wc && WindowCount is { } wn && ReviewThresholdFor(PollQuantumMs) is { } threshold
                ? SocdCoalescenceAnalyzer.MaxWindowExceedanceProbability(wc, wn, threshold)
                : null;

        /// <summary>Whether the exact probability is at or below MaxWindowAlpha.</summary>
        public bool? ExceedsReviewThreshold =>
            MaxWindowExceedanceProbability is { } probability ? probability <= MaxWindowAlpha : null;

        /// <summary>
        /// True when the densest window reached the review threshold percent but the probability did not
        /// fall to MaxWindowAlpha.
        /// </summary>
        public bool? InReviewCorridor =>
            ExceedsReviewThreshold is { } significant && ReviewThresholdFor(PollQuantumMs) is { } threshold && MaxWindowPercent is { } window
                ? !significant && window >= threshold
                : null;
    }
}
