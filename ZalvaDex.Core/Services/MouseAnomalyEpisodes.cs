using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Condenses per-frame mouse anomalies into episodes, so a burst of closely spaced
/// reports counts as one event rather than thousands.
/// </summary>
public static class MouseAnomalyEpisodes
{
    /// <summary>Reports closer together than this (ms) belong to the same event.</summary>
    public const double EpisodeGapMs = 750;

    /// <summary>At or above this many reports in one episode, a row reads as sustained.</summary>
    public const int SustainedReports = 20;

    /// <summary>At or above this (ms) one long reading is sustained on its own, regardless of
    /// report count.
    /// </summary>
    public const double SustainedMs = 5000;

    /// <summary>Anomalies grouped by type, ordered by episode start.</summary>
    public static IReadOnlyList<Episode> Episodes(IReadOnlyList<MouseAnomaly>? anomalies)
    {
        var result = new List<Episode>();
        if (anomalies is null || anomalies.Count == 0)
            return result;

        // Each type is merged on its own, so interleaved types never join one episode.
        foreach (var group in anomalies.GroupBy(a => a.Type))
        {
            // Sorted per type, so input order does not matter.
            var ts = group.OrderBy(a => a.TimestampMs).ToList();
            double start = ts[0].TimestampMs;
            double end = start;
            int count = 1;

            for (int i = 1; i < ts.Count; i++)
            {
                double t = ts[i].TimestampMs;
                // The gap is measured from the last report, not the episode start, so a steady
                // stream every 700 ms chains into one episode of any length. Exactly 750 ms still
                // joins.
                if (t - end <= EpisodeGapMs)
                {
                    end = t;
                    count++;
                }
                else
                {
                    // A gap above 750 ms closes the current episode and opens a new one at t.
                    result.Add(new Episode(group.Key, start, end, count));
                    start = end = t;
                    count = 1;
                }
            }

            // Flushes the last open episode; every group has at least one item, so ts[0] above
            // never fails.
            result.Add(new Episode(group.Key, start, end, count));
        }

        // Types are merged into one timeline sorted by start; order between equal starts is not
        // otherwise fixed.
        return result.OrderBy(e => e.StartMs).ToList();
    }

    /// <summary>Number of episodes. Zero for null or empty input.</summary>
    public static int CountEpisodes(IReadOnlyList<MouseAnomaly>? anomalies)
        => Episodes(anomalies).Count;

    /// <summary>
    /// One merged run of same-type reports. Example: reports at 0, 500 and 1200 ms give Start 0,
    /// End 1200, Reports 3; an episode of 20 reports, or one lasting 5000 ms, is sustained.
    /// </summary>
    public readonly record struct Episode(
        MouseAnomalyType Type,
        double StartMs,
        double EndMs,
        int Reports)
    {
        /// <summary>Visible span of the reading; zero for a one-report reading.</summary>
        public double DurationMs => EndMs - StartMs;

        /// <summary>Reported as a sustained disconnect, as opposed to a blip.</summary>
        public bool IsSustained => Reports >= SustainedReports || DurationMs >= SustainedMs;
    }
}
