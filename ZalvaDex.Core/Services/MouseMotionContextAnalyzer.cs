using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Reduces <c>ReadMouseMotionAccumulator</c> buckets to the compact
/// <see cref="MouseMotionContext"/> facts worth sending over the wire: motion
/// rate, how much of the session was spent firing, and what the pointer
/// displacement looked like held vs. free.
/// </summary>
public static class MouseMotionContextAnalyzer
{
    /// <summary>
    /// Minimum median bucket spacing for timing-derived values to be trusted.
    /// Below it, the packet rate and the held/free spans are reported as 0.
    /// </summary>
    public const double BucketFloorMs = 10.0;

    /// <summary>
    /// Non-Ok artifact status and empty buckets both return early with only Cpi and the weapon
    /// switch count filled, so callers still get those two facts.
    /// </summary>
    public static MouseMotionContext Analyze(
        IReadOnlyList<MouseMotionBucket> buckets,
        MouseMotionStatus artifactStatus,
        IReadOnlyList<MouseEvent>? mouseEvents = null,
        int? cpi = null,
        WeaponTimeline? weapons = null)
    {
        var weaponSwitches = weapons?.Switches?.Count ?? 0;

        if (artifactStatus != MouseMotionStatus.Ok)
            return new MouseMotionContext { Status = artifactStatus, Cpi = cpi, WeaponSwitchCount = weaponSwitches };
        if (buckets.Count == 0)
            return new MouseMotionContext { Status = MouseMotionStatus.Unreadable, Cpi = cpi, WeaponSwitchCount = weaponSwitches };

        // Null events give zero windows, which makes every bucket count as free.
        var windows = FireWindows.From(mouseEvents);

        long packets = 0;
        int zeroBuckets = 0, nonMonotonic = 0, duplicates = 0;
        double min = buckets[0].TimestampMs, max = buckets[0].TimestampMs;
        double? previousTs = null;
        var gaps = new List<double>(buckets.Count);

        long heldSumDy = 0, heldSumAbsDy = 0, freeSumDy = 0, freeSumAbsDy = 0;
        int heldBuckets = 0, freeBuckets = 0;
        var heldFlickRatios = new List<double>();

        foreach (var bucket in buckets)
        {
            if (bucket.TimestampMs < min) min = bucket.TimestampMs;
            if (bucket.TimestampMs > max) max = bucket.TimestampMs;
            packets += bucket.SampleCount;
            if (bucket.SampleCount == 0) zeroBuckets++;

            // Gaps are taken in list order, not sorted order: negative gaps count as
            // non-monotonic, zero gaps as duplicates, and neither feeds the median spacing.
            if (previousTs is { } prev)
            {
                var gap = bucket.TimestampMs - prev;
                if (gap < 0) nonMonotonic++;
                else if (gap == 0) duplicates++;
                else gaps.Add(gap);
            }
            previousTs = bucket.TimestampMs;

            var sumDy = bucket.SumDy;
            // Absolute value of the bucket's net dy, not a sum of per-sample magnitudes, so
            // back-and-forth motion inside one bucket cancels out.
            var sumAbsDy = Math.Abs(sumDy);

            // A bucket is held or free by its timestamp alone, with no overlap weighting at the
            // window edges.
            if (windows.Contains(bucket.TimestampMs))
            {
                heldBuckets++;
                heldSumDy += sumDy;
                heldSumAbsDy += sumAbsDy;
                // Flick profile: the bucket's largest single |dy| as a share of
                // the bucket's net |Σdy|.
                if (sumAbsDy > 0) heldFlickRatios.Add(Math.Abs(bucket.MaxAbsDy) / (double)sumAbsDy);
            }
            else
            {
                freeBuckets++;
                freeSumDy += sumDy;
                freeSumAbsDy += sumAbsDy;
            }
        }

        // Median of positive gaps only; with fewer than two buckets or no positive gap it is 0,
        // which fails the floor and zeroes all timing-derived values.
        var bucketSpan = Median(gaps);
        var timingValid = bucketSpan >= BucketFloorMs;

        var spanMs = max - min;
        // Held and free time are estimated as bucket count times median spacing, e.g. 40 held
        // buckets at 16 ms give 640 ms.
        var heldSpanMs = timingValid ? heldBuckets * bucketSpan : 0.0;
        var freeSpanMs = timingValid ? freeBuckets * bucketSpan : 0.0;

        return new MouseMotionContext
        {
            Status = MouseMotionStatus.Ok,
            BucketCount = buckets.Count,
            SpanMs = spanMs,
            MotionPackets = packets,
            MotionPacketRateHz = timingValid && buckets.Count > 0 ? packets / (buckets.Count * bucketSpan) * 1000.0 : 0,
            MedianBucketSpanMs = bucketSpan,
            FireWindowCount = windows.Count,
            HeldBuckets = heldBuckets,
            FreeBuckets = freeBuckets,
            HeldSpanMs = heldSpanMs,
            FreeSpanMs = freeSpanMs,
            HeldDyPerSecond = Rate(heldSumDy, heldSpanMs),
            FreeDyPerSecond = Rate(freeSumDy, freeSpanMs),
            HeldAbsDyPerSecond = Rate(heldSumAbsDy, heldSpanMs),
            HeldDirectionality = heldSumAbsDy > 0 ? (double)heldSumDy / heldSumAbsDy : 0,
            FreeDirectionality = freeSumAbsDy > 0 ? (double)freeSumDy / freeSumAbsDy : 0,
            FlickRatioP50 = Median(heldFlickRatios),
            Cpi = cpi,
            WeaponSwitchCount = weaponSwitches,
            ZeroSampleBuckets = zeroBuckets,
            NonMonotonicTimestamps = nonMonotonic,
            DuplicateTimestamps = duplicates,
        };
    }

    /// <summary>
    /// A zero span, as when timing is invalid, yields a rate of 0 rather than infinity.
    /// </summary>
    private static double Rate(long sum, double spanMs) =>
        spanMs > 0 ? sum / spanMs * 1000.0 : 0;

    /// <summary>
    /// Sorts the list in place, so the caller's order is lost.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;
        // Sorting the caller's scratch list is fine: it is never reported.
        values.Sort();
        var mid = values.Count / 2;
        // An even count averages the two middle values, e.g. 8, 10, 12, 20 gives 11.
        return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2.0;
    }

    /// <summary>
    /// Fire windows as [start, end) spans sorted by start, so membership is a
    /// binary search instead of a linear scan of every hold x bucket pair.
    /// </summary>
    internal sealed class FireWindows
    {
        private readonly double[] _starts;
        private readonly double[] _ends;
        /// <summary>
        /// Running maximum of end over windows 0..i, kept because windows sorted by start can
        /// overlap or nest.
        /// </summary>
        private readonly double[] _maxEnd;

        private FireWindows(List<(double Start, double End)> spans)
        {
            // Sorting by start is what lets UpperBound binary-search _starts.
            spans.Sort((x, y) => x.Start.CompareTo(y.Start));
            _starts = new double[spans.Count];
            _ends = new double[spans.Count];
            _maxEnd = new double[spans.Count];
            var maxEnd = double.NegativeInfinity;
            for (var i = 0; i < spans.Count; i++)
            {
                _starts[i] = spans[i].Start;
                _ends[i] = spans[i].End;
                maxEnd = Math.Max(maxEnd, spans[i].End);
                _maxEnd[i] = maxEnd;
            }
        }

        public int Count => _starts.Length;

        public static FireWindows From(IReadOnlyList<MouseEvent>? events)
        {
            var spans = new List<(double Start, double End)>();
            if (events != null)
            {
                double? pressMs = null;
                foreach (var ev in events)
                {
                    if (ev.Type == MouseEventType.LeftDown)
                    {
                        pressMs = ev.TimestampMs;
                    }
                    else if (ev.Type == MouseEventType.LeftUp)
                    {
                        // A release with no open press or zero length adds no window; the press is
                        // cleared either way, so a later release cannot pair with it.
                        if (pressMs is { } start && ev.TimestampMs > start)
                            spans.Add((start, ev.TimestampMs));
                        pressMs = null;
                    }
                }
            }
            return new FireWindows(spans);
        }

        /// <summary>True when the instant falls inside any window (start inclusive, end exclusive).</summary>
        public bool Contains(double t)
        {
            if (_starts.Length == 0) return false;
            // Last window whose start is at or before t; the loop then walks back toward earlier
            // windows that might still cover t.
            var idx = UpperBound(t) - 1;
            for (var i = idx; i >= 0; i--)
            {
                // End is exclusive, so t equal to a window's end is outside it.
                if (t < _ends[i]) return true;
                // _maxEnd is a running maximum, so once it is at or before t
                // no earlier window can still cover t.
                if (_maxEnd[i] <= t) return false;
            }
            return false;
        }

        /// <summary>First index whose start is greater than <paramref name="t"/>.</summary>
        private int UpperBound(double t)
        {
            int lo = 0, hi = _starts.Length;
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (_starts[mid] <= t) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }
}
