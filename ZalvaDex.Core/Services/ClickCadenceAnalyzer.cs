using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Measures whether a player's left clicks arrive on a clock.
///
/// The question this answers is narrow and deliberately so: does the inter-click interval
/// sit inside a band tight enough that no human hand produces it? It does NOT try to
/// decide intent — a useless aimer with jitter off clicks perfectly evenly and scores
/// FALSE here, which is fine, because every other reachable falsifier (temporal
/// correlation, LOS, missed-click population, velocity, traces) owns that. Cadence is
/// additive evidence, never a solo accusation.
/// </summary>
public static class ClickCadenceAnalyzer
{
    /// <summary>Two clicks further apart than this are separate runs.</summary>
    const double RunSplitMs = 400;

    /// <summary>Shorter than this and CV is noise.</summary>
    const int MinClicksPerRun = 10;

    /// <summary>A run counts toward persistence only if its mean interval is inside the
    /// band no human hand holds — uniform over 100-200ms is the class the incident used;
    /// slower metronomes are a different finding and share the floor of this statistic.</summary>
    const double MeanFloorMs = 100;
    const double MeanCeilingMs = 200;

    /// <summary>A run whose interval CV is below this is metronomic.</summary>
    const double MetronomicCv = 0.05;

    /// <summary>Persistence is inert below this many qualifying runs. 0.7.6.0.0 fired on a
    /// single qualifying run at persistence 1.000.</summary>
    const int MinRunsToJudge = 5;

    /// <summary>
    /// Persistence has to be strictly greater than this, so exactly half of the runs being
    /// metronomic does not fire.
    /// </summary>
    const double PersistenceThreshold = 0.5;

    public static Result Compute(IReadOnlyList<MouseEvent> events)
    {
        var leftClicks = new List<double>();
        foreach (var e in events)
            if (e.Type == MouseEventType.LeftButtonDown) leftClicks.Add(e.TimestampMs);
        // Events may arrive out of order, and run splitting depends on ascending timestamps.
        leftClicks.Sort();

        // With fewer than 10 clicks no run can qualify. default gives 0 runs, so Measurable is
        // false.
        if (leftClicks.Count < MinClicksPerRun) return default;

        var runCvs = new List<double>();
        var run = new List<double> { leftClicks[0] };
        for (var i = 1; i < leftClicks.Count; i++)
        {
            // A gap of exactly 400ms stays inside the current run.
            if (leftClicks[i] - leftClicks[i - 1] > RunSplitMs)
            {
                AddIfQualifying(run, runCvs);
                run.Clear();
            }
            run.Add(leftClicks[i]);
        }
        // Flushes the last run, which the loop never closes.
        AddIfQualifying(run, runCvs);

        // default means no qualifying runs, so Fires is false.
        if (runCvs.Count == 0) return default;

        // CV is dimensionless, so comparing it across run lengths is legitimate — unlike
        // raw stddev, which shrinks as a run shortens with no change in behaviour.
        runCvs.Sort();
        var metronomic = 0;
        foreach (var cv in runCvs)
            if (cv < MetronomicCv) metronomic++;

        // runCvs is sorted, so index 0 is the tightest run. For an even count, Count/2 picks the
        // upper middle value: with 6 runs that is index 3.
        return new Result(
            QualifyingRuns: runCvs.Count,
            MetronomicRuns: metronomic,
            Persistence: (double)metronomic / runCvs.Count,
            TightestCv: runCvs[0],
            MedianCv: runCvs[runCvs.Count / 2]);
    }

    static void AddIfQualifying(List<double> run, List<double> cvs)
    {
        if (run.Count < MinClicksPerRun) return;

        // The GAP count is run.Count - 1 and the mean's denominator must match it.
        double sumGap = 0;
        for (var i = 1; i < run.Count; i++) sumGap += run[i] - run[i - 1];
        var gaps = run.Count - 1;
        var mean = sumGap / gaps;

        // The band binds the MEAN itself: only runs whose mean interval sits inside it qualify.
        if (mean < MeanFloorMs || mean > MeanCeilingMs) return;
        // Unreachable while the floor is positive. It guards the division below if the floor is
        // ever lowered to zero.
        if (mean <= 0) return;

        double sumSq = 0;
        for (var i = 1; i < run.Count; i++)
        {
            var dev = (run[i] - run[i - 1]) - mean;
            sumSq += dev * dev;
        }
        // This is the population standard deviation of the gaps divided by their mean. A 150ms
        // mean with a 6ms spread gives CV 0.04, which is metronomic.
        cvs.Add(Math.Sqrt(sumSq / gaps) / mean);
    }

    public readonly record struct Result(int QualifyingRuns, int MetronomicRuns,
        double Persistence, double TightestCv, double MedianCv)
    {
        /// <summary>Enough qualifying runs for persistence to mean anything. The whole
        /// statistic is inert below this — 0.7.6.0.0 fired at 1.000 on ONE run.</summary>
        public bool Measurable => QualifyingRuns >= MinRunsToJudge;

        public bool Fires => Measurable && Persistence > PersistenceThreshold;
    }
}
