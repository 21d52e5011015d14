/*
 * Per-burst numbers for one segmented cluster: event count, Cv, median, concentration, and a
 * two-mode split with its two centers.
 */
namespace ZalvaDex.Core.Models;

/// <summary>Per-burst statistics captured when a rapid-fire cluster is segmented.</summary>
public partial class MouseBurstStat
{
    public int EventCount { get; set; }
    public double Cv { get; set; }
    public double AbsMedianMs { get; set; }
    public double Concentration { get; set; }
    public double BimodalFraction { get; set; }
    public double Mode1Center { get; set; }
    public double Mode2Center { get; set; }
    /// <summary>
    /// Nullable, so an unset count stays distinguishable from a count of zero.
    /// </summary>
    public int? InjectedCount { get; set; }
    public int? PhysicalCount { get; set; }

    public double? PollQuantumMs { get; set; }

    public string Reason { get; set; } = "";

    public string Tier { get; set; } = "";
}
