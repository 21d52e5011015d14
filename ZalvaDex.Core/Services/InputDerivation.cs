using System.Collections.Concurrent;
using ZalvaDex.Core.Config;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Turns captured key, mouse and raw-motion events into the records an input monitor queues:
/// SOCD violations, keyboard and mouse anomalies, telemetry samples and motion buckets. Plain code
/// shared by the platform monitors; every call must come from one thread, in arrival order.
/// </summary>
public sealed class InputDerivation
{
    /// <summary>Span of one motion bucket and at most one telemetry sample, in milliseconds.</summary>
    public const double BucketMs = 10;

    private readonly double _snapThresholdUs;
    private readonly double _inhumanReactionMs;
    private readonly double _macroCvThreshold;
    private readonly double _macroMaxIntervalMs;
    private readonly double _macroMinIntervalMs;
    private readonly double _macroMaxIntervalRangeMs;
    private readonly int _macroMinSamples;

    // Opposing key of each code, -1 for none; codes are 0..255 on both platforms.
    private readonly int[] _opposing = Enumerable.Repeat(-1, 256).ToArray();
    private readonly bool[] _keyDown = new bool[256];
    private readonly double[] _pressMs = new double[256];
    private readonly double?[] _releaseMs = new double?[256];
    private readonly Cadence?[] _keyCadence = new Cadence?[256];
    private readonly Cadence _clickCadence = new();
    private long _pairs;

    private readonly Dictionary<int, MouseMotionBucket> _buckets = new();
    private MouseTelemetrySample _sample;
    private bool _mouse1Held, _mouse2Held;

    public ConcurrentQueue<InputEvent> InputEvents { get; } = new();
    public ConcurrentQueue<SOCDViolation> Violations { get; } = new();
    public ConcurrentQueue<InputAnomaly> Anomalies { get; } = new();
    public ConcurrentQueue<MouseEvent> MouseEvents { get; } = new();
    public ConcurrentQueue<MouseAnomaly> MouseAnomalies { get; } = new();
    public ConcurrentQueue<MouseTelemetrySample> MouseTelemetry { get; } = new();
    public ConcurrentQueue<MouseMotionBucket> MouseMotion { get; } = new();

    public int TotalViolations { get; private set; }
    public int TotalAnomalies { get; private set; }
    public int TotalMouseAnomalies { get; private set; }
    public long MotionPacketsAccumulated { get; private set; }

    /// <summary>
    /// Thresholds are copied once here, so later changes to the settings object have no effect on
    /// this instance. <paramref name="opposingPairs"/> are the platform's key codes for opposing
    /// movement directions.
    /// </summary>
    public InputDerivation(DetectionSettings detection, IEnumerable<(int, int)> opposingPairs)
    {
        _snapThresholdUs = detection.SnapTapThresholdUs;
        _inhumanReactionMs = detection.InhumanReactionMs;
        _macroCvThreshold = detection.MacroCvThreshold;
        _macroMaxIntervalMs = detection.MacroMaxIntervalMs;
        _macroMinIntervalMs = detection.MacroMinIntervalMs;
        _macroMaxIntervalRangeMs = detection.MacroMaxIntervalRangeMs;
        _macroMinSamples = detection.MacroMinSamples;
        foreach (var (first, second) in opposingPairs)
        {
            _opposing[first] = second;
            _opposing[second] = first;
        }
    }

    public void OnKey(int keyCode, bool isKeyDown, long timestampTicks, double timestampMs, bool injected)
    {
        // The state arrays hold 256 entries, so codes outside 0..255 are dropped before any
        // indexing.
        if (keyCode < 0 || keyCode > 255) return;

        // IsRepeat is computed before the state update below, so it is true only for a down while
        // the key is already held.
        var isRepeat = _keyDown[keyCode] && isKeyDown;
        InputEvents.Enqueue(new InputEvent
        {
            TimestampTicks = timestampTicks,
            TimestampMs = timestampMs,
            VirtualKey = keyCode,
            IsKeyDown = isKeyDown,
            IsRepeat = isRepeat,
            Injected = injected,
        });
        if (injected)
            AddAnomaly(timestampMs, AnomalyType.InjectedInput, keyCode, $"injected key {(isKeyDown ? "down" : "up")}", null, null);
        // Auto-repeat downs neither move the start of the hold nor count as presses.
        if (isRepeat) return;

        var opposing = _opposing[keyCode];
        if (isKeyDown)
        {
            _keyDown[keyCode] = true;
            _pressMs[keyCode] = timestampMs;
            if (IsMacro(_keyCadence[keyCode] ??= new Cadence(), timestampMs, out var detail))
                AddAnomaly(timestampMs, AnomalyType.MacroTiming, keyCode, detail, null, null);

            // A press after the opposing key's latest release, with the opposing key not held: the
            // one direction was let go and the other taken.
            if (opposing < 0 || _keyDown[opposing] || _releaseMs[opposing] is not { } releasedMs)
                return;
            var reactionMs = timestampMs - releasedMs;
            long? pairId = null;
            // Strictly below the threshold: the board's null-cancel swapped the keys in one report.
            if (reactionMs * 1000.0 < _snapThresholdUs)
                AddViolation(timestampMs, opposing, keyCode, reactionMs * 1000.0, SocdSource.NullCancel, pairId ??= ++_pairs);
            if (reactionMs < _inhumanReactionMs)
                AddAnomaly(timestampMs, AnomalyType.InhumanReaction, keyCode,
                    $"opposing key {opposing} released {reactionMs:0.###} ms before", reactionMs, pairId ??= ++_pairs);
            return;
        }

        // Key up
        _keyDown[keyCode] = false;
        _releaseMs[keyCode] = timestampMs;

        // A release only matters while the opposing key is still held.
        if (opposing < 0 || !_keyDown[opposing])
            return;

        // The gap is measured from when the still-held opposing key went down to this release; Abs
        // covers an opposing press stamped later than the release. Example: press at 1.000 ms,
        // release at 1.040 ms gives 40 us.
        var releaseGapUs = Math.Abs((timestampMs - _pressMs[opposing]) * 1000.0);

        // Only gaps strictly below the configured threshold count; a gap equal to the threshold is
        // not a violation.
        if (releaseGapUs < _snapThresholdUs)
            AddViolation(timestampMs, keyCode, opposing, releaseGapUs, SocdSource.Overlap, ++_pairs);
    }

    /// <summary>
    /// One hook-level mouse event. Moves are carried by the motion buckets and telemetry, so only
    /// their injection is recorded; buttons and wheel are queued as they are.
    /// </summary>
    public void OnMouse(MouseEvent e)
    {
        if (e.Injected)
        {
            MouseAnomalies.Enqueue(new MouseAnomaly
            {
                TimestampMs = e.TimestampMs,
                Type = MouseAnomalyType.InjectedInput,
                Detail = $"injected {e.Type} at ({e.X}, {e.Y})",
            });
            TotalMouseAnomalies++;
        }
        if (e.Type == MouseEventType.Move) return;
        MouseEvents.Enqueue(e);

        // A telemetry sample never spans a button change, so held and free motion stay apart.
        if (e.Type is MouseEventType.LeftDown or MouseEventType.LeftUp or MouseEventType.RightDown or MouseEventType.RightUp)
            FlushSample();
        switch (e.Type)
        {
            case MouseEventType.LeftDown:
                _mouse1Held = true;
                if (IsMacro(_clickCadence, e.TimestampMs, out var detail))
                {
                    MouseAnomalies.Enqueue(new MouseAnomaly { TimestampMs = e.TimestampMs, Type = MouseAnomalyType.MacroClickTiming, Detail = detail });
                    TotalMouseAnomalies++;
                }
                break;
            case MouseEventType.LeftUp: _mouse1Held = false; break;
            case MouseEventType.RightDown: _mouse2Held = true; break;
            case MouseEventType.RightUp: _mouse2Held = false; break;
        }
    }

    /// <summary>
    /// One raw relative-motion packet from the device numbered <paramref name="deviceIndex"/>. It
    /// joins the device's open bucket and the open telemetry sample; one that opened
    /// <see cref="BucketMs"/> or more before this packet is queued first and a new one begins here.
    /// </summary>
    public void OnMotion(int deviceIndex, int dx, int dy, double timestampMs)
    {
        MotionPacketsAccumulated++;

        _buckets.TryGetValue(deviceIndex, out var bucket);
        if (bucket.SampleCount > 0 && timestampMs - bucket.TimestampMs >= BucketMs)
        {
            MouseMotion.Enqueue(bucket);
            bucket = default;
        }
        if (bucket.SampleCount == 0)
            bucket = new MouseMotionBucket { TimestampMs = timestampMs, DeviceIndex = deviceIndex };
        bucket.SumDx += dx;
        bucket.SumDy += dy;
        bucket.SampleCount++;
        bucket.MaxAbsDx = Math.Max(bucket.MaxAbsDx, Math.Abs(dx));
        bucket.MaxAbsDy = Math.Max(bucket.MaxAbsDy, Math.Abs(dy));
        _buckets[deviceIndex] = bucket;

        if (_sample.SampleCount > 0 && timestampMs - _sample.TimestampMs >= BucketMs)
            FlushSample();
        if (_sample.SampleCount == 0)
            _sample = new MouseTelemetrySample { TimestampMs = timestampMs, Mouse1Held = _mouse1Held, Mouse2Held = _mouse2Held };
        _sample.AccumulatedDeltaX += dx;
        _sample.AccumulatedDeltaY += dy;
        _sample.SampleCount++;
    }

    /// <summary>Queues the open telemetry sample and motion buckets; called once capture has stopped.</summary>
    public void Flush()
    {
        FlushSample();
        foreach (var bucket in _buckets.Values)
            MouseMotion.Enqueue(bucket);
        _buckets.Clear();
    }

    private void FlushSample()
    {
        if (_sample.SampleCount > 0)
            MouseTelemetry.Enqueue(_sample);
        _sample = default;
    }

    private void AddViolation(double timestampMs, int released, int pressed, double gapUs, SocdSource source, long pairId)
    {
        Violations.Enqueue(new SOCDViolation
        {
            TimestampMs = timestampMs,
            KeyReleased = released,
            KeyPressed = pressed,
            GapMicroseconds = gapUs,
            Source = source,
            PairId = pairId,
        });
        TotalViolations++;
    }

    private void AddAnomaly(double timestampMs, AnomalyType type, int keyCode, string detail, double? reactionMs, long? pairId)
    {
        Anomalies.Enqueue(new InputAnomaly
        {
            TimestampMs = timestampMs,
            Type = type,
            VirtualKey = keyCode,
            Detail = detail,
            ReactionMs = reactionMs,
            PairId = pairId,
        });
        TotalAnomalies++;
    }

    /// <summary>
    /// Adds a press to its cadence and tells whether the last MacroMinSamples intervals, each inside
    /// [MacroMinIntervalMs, MacroMaxIntervalMs], are machine-even: CV below MacroCvThreshold and
    /// spread at most MacroMaxIntervalRangeMs. An interval outside the band breaks the run, and a
    /// run that fired starts afresh, so one macro run raises one anomaly per MacroMinSamples presses.
    /// </summary>
    private bool IsMacro(Cadence cadence, double timestampMs, out string detail)
    {
        detail = "";
        var lastMs = cadence.LastMs;
        cadence.LastMs = timestampMs;
        if (lastMs is null) return false;
        var interval = timestampMs - lastMs.Value;
        var intervals = cadence.Intervals;
        if (interval < _macroMinIntervalMs || interval > _macroMaxIntervalMs)
        {
            intervals.Clear();
            return false;
        }
        intervals.Add(interval);
        if (intervals.Count > _macroMinSamples) intervals.RemoveAt(0);
        if (intervals.Count < _macroMinSamples) return false;

        var mean = IntervalStatistics.Mean(intervals);
        var cv = IntervalStatistics.Pstdev(intervals, mean) / mean;
        var range = intervals.Max() - intervals.Min();
        if (cv >= _macroCvThreshold || range > _macroMaxIntervalRangeMs) return false;
        detail = $"{intervals.Count} intervals, mean {mean:0.##} ms, cv {cv:0.####}, range {range:0.##} ms";
        intervals.Clear();
        return true;
    }

    private sealed class Cadence
    {
        public double? LastMs;
        public readonly List<double> Intervals = new();
    }
}
