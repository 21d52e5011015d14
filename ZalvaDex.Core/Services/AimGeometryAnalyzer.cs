using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Turns the server's per-session aim-geometry windows into verdict
/// findings.
///
/// The analyzer runs over the decoded window records carried in the session.
/// Both findings it emits are Clean-severity observations.
/// </summary>
public static class AimGeometryAnalyzer
{
    /// <summary>
    /// The shortest burst analyzed/reported. Shorter windows are
    /// counted as retained but never reported.
    /// </summary>
    public const int MinReportableDurMs = 400;

    /// <summary>
    /// Appends at most one finding per call and never clears the list, so findings from other
    /// analyzers survive.
    /// </summary>
    public static void Compute(SessionData session, List<VerdictFlag> flags)
    {
        if (session == null)
        {
            return;
        }

        if (session.AimGeometryUnavailable)
        {
            // A session the server could not read is reported as its
            // own finding and is not scored on aim geometry.
            flags.Add(new VerdictFlag
            {
                Code = "aim_geometry_unmeasurable",
                Label = "Server could not read this player's aim geometry",
                Severity = VerdictSeverity.Clean,
                Count = 1,
                Weight = VerdictFlag.WeightFor("aim_geometry_unmeasurable"),
                Derivation = WeightDerivation.FromCatalog(VerdictFlag.WeightFor("aim_geometry_unmeasurable")),
                Detail = "The server's aim-geometry read for this session was refused or failed, so this session was not scored on it. This is a server-side condition.",
            });
            // Returns here so an unreadable session never also receives the observed finding.
            return;
        }

        if (session.AimGeometry == null || session.AimGeometry.Count == 0)
        {
            return;
        }

        var windows = session.AimGeometry;

        // Takes the largest WindowsScored carried by any window rather than summing, so a total
        // repeated on every record is not multiplied.
        int windowsScored = 0;
        foreach (var w in windows)
        {
            if (w.WindowsScored > windowsScored)
            {
                windowsScored = w.WindowsScored;
            }
        }

        // Only windows of at least MinReportableDurMs are reportable.
        // A session whose windows are all shorter reports that nothing was reportable.
        int reportable = 0;
        // Starts at double.MaxValue so the first reportable window always sets it; it is only
        // printed when at least one window is reportable.
        double bestSevereRms = double.MaxValue;
        double longestBurstSec = 0;
        double steepestPull = 0;
        foreach (var w in windows)
        {
            if (w.DurMs < MinReportableDurMs)
            {
                continue;
            }
            reportable++;

            if (w.RmsDegrees < bestSevereRms)
            {
                bestSevereRms = w.RmsDegrees;
            }

            // Converts milliseconds to seconds for display, e.g. a DurMs of 1250 becomes 1.25 s.
            double durSec = w.DurMs / 1000.0;
            if (durSec > longestBurstSec)
            {
                longestBurstSec = durSec;
            }

            // The steepest pull is measured by magnitude, in either direction.
            double pull = Math.Abs(w.SlopeDegPerSec);
            if (pull > steepestPull)
            {
                steepestPull = pull;
            }
        }

        // Invariant culture keeps the decimal separator a dot whatever the machine's locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // An all-short session still reports its retained and scored counts, and still emits the
        // observed finding.
        string detail = reportable == 0
            ? string.Format(inv,
                "{0} window(s) retained of {1} scored; none reached {2} ms, so no residual is reportable",
                windows.Count, windowsScored, MinReportableDurMs)
            : string.Format(inv,
                "{0} of {1} retained window(s) reportable, {2} scored this session; tightest residual {3:F4}°, longest burst {4:F2} s, steepest pull {5:F1}°/s",
                reportable, windows.Count, windowsScored,
                bestSevereRms, longestBurstSec, steepestPull);

        flags.Add(new VerdictFlag
        {
            Code = "aim_geometry_observed",
            Label = "Server measured this player's sustained-fire aim",
            Severity = VerdictSeverity.Clean,
            Count = windows.Count,
            Weight = VerdictFlag.WeightFor("aim_geometry_observed"),
            Derivation = WeightDerivation.FromCatalog(VerdictFlag.WeightFor("aim_geometry_observed")),
            Detail = detail,
        });
    }
}
