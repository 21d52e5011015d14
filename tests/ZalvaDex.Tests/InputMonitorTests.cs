using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Tests;

public class InputMonitorTests
{
    private const int A = OpposingKeys.VK_A, D = OpposingKeys.VK_D, W = OpposingKeys.VK_W, E = 0x45;

    /// <summary>
    /// Replays (key, down, ms) tuples through a fresh derivation with default settings and the
    /// standard opposing pairs. Each time is passed both in microseconds and in milliseconds.
    /// </summary>
    private static InputDerivation Derive(IEnumerable<(int Key, bool Down, double Ms)> keys)
    {
        var derivation = new InputDerivation(new DetectionSettings(), OpposingKeys.Pairs);
        foreach (var (key, down, ms) in keys)
            derivation.OnKey(key, down, (long)(ms * 1000), ms, injected: false);
        return derivation;
    }

    [Fact]
    public void SnapTapSwapsBecomeViolationsTheCoverageReportCountsBySource()
    {
        // Overlap: D pressed while A is held, A let go 0.4 ms later. Null-cancel: D let go, A pressed 0.3 ms later.
        var d = Derive([(A, true, 0), (D, true, 100), (A, false, 100.4), (D, false, 200), (A, true, 200.3)]);
        var session = new SessionData();
        session.SnapTapViolations.AddRange(d.Violations);

        var report = SocdCoverageReporter.Build(session, d.InputEvents.ToList());

        Assert.Equal((1, 1, 0), (report.OverlapViolations, report.NullCancelViolations, report.UnrecordedSourceViolations));
        var nullCancel = session.SnapTapViolations.Single(v => v.Source == SocdSource.NullCancel);
        Assert.Equal((D, A), (nullCancel.KeyReleased, nullCancel.KeyPressed));
        Assert.Equal(300, nullCancel.GapMicroseconds, 3);
        // The same reversal is an inhuman reaction, joined to its violation by PairId.
        var reaction = Assert.Single(d.Anomalies);
        Assert.Equal((AnomalyType.InhumanReaction, nullCancel.PairId), (reaction.Type, reaction.PairId));
    }

    [Theory]
    [InlineData(0.999, 1)]
    [InlineData(1.0, 0)]
    public void EachOrderNeedsAGapStrictlyBelowTheSnapTapThreshold(double gapMs, int perOrder)
    {
        // The same gap is used once in the overlap order and once in the null-cancel order. So
        // 0.999 ms gives two violations, and exactly 1.0 ms gives none.
        var d = Derive([(A, true, 0), (D, true, 50), (A, false, 50 + gapMs), (D, false, 100), (A, true, 100 + gapMs)]);
        Assert.Equal(2 * perOrder, d.TotalViolations);
    }

    [Fact]
    public void HumanCounterStrafesAndAHeldKeyGiveNoRecords()
    {
        // A reversal 90 ms after the release, a 60 ms overlap, then W held with even auto-repeat.
        var keys = new List<(int, bool, double)> { (A, true, 0), (A, false, 100), (D, true, 190), (A, true, 300), (D, false, 360), (A, false, 500) };
        // Downs with no up between them are auto-repeat of a held key. Their even 33 ms spacing
        // must not be read as macro timing.
        keys.AddRange(Enumerable.Range(0, 15).Select(i => (W, true, 1000 + 33.0 * i)));
        var d = Derive(keys);
        Assert.Empty(d.Violations);
        Assert.Empty(d.Anomalies);
    }

    [Fact]
    public void EveryFastReversalIsAnInhumanReactionSoTheDerivedStreamIsNotTrimmed()
    {
        // A is already held before the loop, so the first release at 0 ms has a key to let go.
        var keys = new List<(int, bool, double)> { (A, true, -50) };
        for (var i = 0; i < 12; i++)
        {
            var (from, to) = i % 2 == 0 ? (A, D) : (D, A);
            keys.Add((from, false, i * 100.0));
            // Every reversal is 3 ms. That is under both the 4 ms raw cut and the 5 ms derived
            // cut, but not under the snap-tap threshold, so no violations are expected.
            keys.Add((to, true, i * 100.0 + 3));
        }
        var d = Derive(keys);

        var raw = RawInputStreamAnalyzer.CountSub4msOpposingReversals(d.InputEvents.ToList());
        var derived = d.Anomalies.Count(a => a.Type == AnomalyType.InhumanReaction && a.ReactionMs < 5);

        Assert.Equal((12, 12), (raw, derived));
        // Equal raw and derived counts mean no fast reversal was dropped from the derived stream.
        Assert.False(RawInputStreamAnalyzer.IsEvidenceTrimmed(raw, derived));
        Assert.Equal(0, d.TotalViolations);
    }

    [Theory]
    [InlineData(50, 0, 1)]   // machine-even
    [InlineData(50, 3, 0)]   // 47/53 ms: cv 0.06
    [InlineData(100, 3, 0)]  // cv 0.03 passes, a 6 ms spread does not
    [InlineData(250, 0, 0)]  // slower than MacroMaxIntervalMs
    public void EvenPressesAndClicksAreMacroTiming(double intervalMs, double jitterMs, int expected)
    {
        var d = new InputDerivation(new DetectionSettings(), OpposingKeys.Pairs);
        double t = 0;
        for (var i = 0; i < 11; i++)
        {
            // Eleven presses give ten intervals that alternate interval−jitter and
            // interval+jitter. At 50±3 ms the mean is 50 and the standard deviation 3, so cv is
            // 0.06. Keys and clicks share the timestamps, so both detectors see the same cadence.
            t += intervalMs + (i % 2 == 0 ? jitterMs : -jitterMs);
            d.OnKey(E, true, 0, t, false);
            d.OnKey(E, false, 0, t + 5, false);
            d.OnMouse(new MouseEvent { TimestampMs = t, Type = MouseEventType.LeftDown });
            d.OnMouse(new MouseEvent { TimestampMs = t + 5, Type = MouseEventType.LeftUp });
        }
        Assert.Equal(expected, d.Anomalies.Count(a => a.Type == AnomalyType.MacroTiming));
        Assert.Equal(expected, d.MouseAnomalies.Count(a => a.Type == MouseAnomalyType.MacroClickTiming));
    }

    [Fact]
    public void InjectedInputIsRaisedAndMovesStayOutOfMouseEvents()
    {
        var d = new InputDerivation(new DetectionSettings(), OpposingKeys.Pairs);
        // An injected key stays in the input stream, carrying its flag, and raises one anomaly.
        d.OnKey(E, true, 0, 1, injected: true);
        d.OnKey(W, true, 0, 2, injected: false);
        // Moves never enter MouseEvents, injected or not. An injected move or wheel still raises a
        // mouse anomaly, which is why the count below is 2.
        d.OnMouse(new MouseEvent { TimestampMs = 3, Type = MouseEventType.Move, Injected = true });
        d.OnMouse(new MouseEvent { TimestampMs = 4, Type = MouseEventType.Move });
        d.OnMouse(new MouseEvent { TimestampMs = 5, Type = MouseEventType.Wheel, WheelDelta = 120, Injected = true });

        Assert.Equal([true, false], d.InputEvents.Select(e => e.Injected));
        Assert.Equal(AnomalyType.InjectedInput, Assert.Single(d.Anomalies).Type);
        Assert.Equal(2, d.MouseAnomalies.Count(a => a.Type == MouseAnomalyType.InjectedInput));
        Assert.Equal(MouseEventType.Wheel, Assert.Single(d.MouseEvents).Type);
    }

    [Fact]
    public void MotionPacketsBecomeDeviceBucketsAndSamplesSplitAtTheButton()
    {
        var d = new InputDerivation(new DetectionSettings(), OpposingKeys.Pairs);
        // 96 packets at 1 kHz from device 0 with fire held from 40 to 56 ms, and one from device 1.
        for (var t = 0; t < 100; t++)
        {
            if (t == 40) d.OnMouse(new MouseEvent { TimestampMs = t, Type = MouseEventType.LeftDown });
            if (t == 50) d.OnMouse(new MouseEvent { TimestampMs = t, Type = MouseEventType.LeftUp });
            if (t == 10) d.OnMotion(1, 5, 0, t);
            // Alternating +2 and −1 makes each 10-packet bucket sum to dx 10 and dy 5, with a
            // largest |dy| of 2. 100 packets over 100 ms reads as 1000 Hz.
            d.OnMotion(0, 1, t % 2 == 0 ? 2 : -1, t);
        }
        // Flush closes the last open bucket. Without it the final 10 ms would be missing.
        d.Flush();

        var buckets = d.MouseMotion.ToList();
        // Device 1's single packet gets a bucket of its own and is not merged into device 0's.
        var second = Assert.Single(buckets, b => b.DeviceIndex == 1);
        Assert.Equal((5, 1), (second.SumDx, second.SampleCount));
        var first = buckets.Where(b => b.DeviceIndex == 0).ToList();
        Assert.All(first, b => Assert.Equal((10, 10, 5, 2), (b.SampleCount, b.SumDx, b.SumDy, b.MaxAbsDy)));
        var context = MouseMotionContextAnalyzer.Analyze(first, MouseMotionStatus.Ok, d.MouseEvents.ToList());
        // The button goes down at 40 and up at 50, so exactly one 10 ms bucket is held.
        Assert.Equal((10, 100L, 1000.0, 1), (context.BucketCount, context.MotionPackets, context.MotionPacketRateHz, context.HeldBuckets));

        var held = Assert.Single(d.MouseTelemetry, s => s.Mouse1Held);
        Assert.Equal((40.0, 10, 5), (held.TimestampMs, held.SampleCount, held.AccumulatedDeltaY));
        // 100 packets from device 0 plus the one from device 1.
        Assert.Equal(101, d.MotionPacketsAccumulated);
        Assert.Empty(d.MouseAnomalies);
    }
}
