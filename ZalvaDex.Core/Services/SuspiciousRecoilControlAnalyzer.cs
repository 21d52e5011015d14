using ZalvaDex.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Recoil-spray detection for automatic weapons, based on sustained single-direction
/// vertical mouse movement within a burst. Currently inert.
/// </summary>
public static class SuspiciousRecoilControlAnalyzer
{
    /// <summary>The analyzer ships dormant; Compute does not flag anything.</summary>
    public const bool Inert = true;

    // Burst selectivity (burst duration / burst count to separate sustained spray from a single flick).
    public const double MinBurstDurationMs  = 250;   // a spray burst must span at least this long (~15 frames at 60fps)
    /// <summary>
    /// This is compared with a count, so 8 is the smallest passing number of spray bursts.
    /// </summary>
    public const int    MinSprayBursts      = 8;     // min spray-qualifying bursts per round
    /// <summary>
    /// The bound is negative, so a burst qualifies only when its mean vertical velocity is below
    /// -2; for example -3 qualifies and -1 does not.
    /// </summary>
    public const double MaxDyMeanForRecoil  = -2;    // mean vertical velocity in burst below this = recoil direction
    public const double MaxDyStdevForRecoil = 1.5;   // recoil persistence: stdev must be below this (consistent direction)
    /// <summary>
    /// For example, in a round with 40 bursts at least 8 must be flagged, since 0.2 × 40 = 8.
    /// </summary>
    public const double MinFlaggedRatio     = 0.2;   // share of the round's bursts that must be flagged for a round-level signal

    // Weapons with recoil spray patterns (by weapon ID).
    public static readonly IReadOnlyDictionary<int, string> SprayPatternWeapons = new Dictionary<int, string>
    {
        [7]  = "Thompson", [8]  = "StG44", [11] = "BAR",  [12] = "MP40",  [17] = "MG42",
        [18] = "30Cal",    [22] = "GreaseGun", [23] = "FG42", [26] = "Sten", [27] = "Bren",
    };

    // `m_filter 1` smooths mouse input; applied to a stdev this is a factor of 1/√2.
    // `m_filter 0` = no smoothing.
    public const double MouseFilterStdevFactor = 0.7071067811865476;
    // Reference CPI for the dpi-normalisation math: the canonical default CPI
    // the recoil analyzer assumes.
    public const int ReferenceCpi = 800;

    /// <summary>
    /// Interpret a `m_filter` cvar value. Returns true when the client-side
    /// mouse filter is enabled (0 = off, anything else = on). Missing or
    /// unparseable values default to false (treat as off, no correction).
    /// </summary>
    internal static bool IsMouseFilterOn(IReadOnlyDictionary<string, string>? analysisCvars)
    {
        if (analysisCvars == null) return false;
        // Whether "M_FILTER" also matches depends on the comparer of the dictionary the caller
        // passes in.
        if (!analysisCvars.TryGetValue("m_filter", out var raw) || raw == null) return false;
        // The cvar may be written as an integer or a float, e.g. "1" or "1.0".
        if (!double.TryParse(raw.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v)) return false;
        // NaN is not equal to zero, so a parsed "NaN" counts as on, while "-0" and "0.0" count as
        // off.
        return v != 0;
    }

    /// <summary>
    /// Every argument is ignored and mouseAnomalies is never modified, so callers always get back
    /// exactly the list they passed.
    /// </summary>
    public static void Compute(
        IReadOnlyList<MouseBurstStat> bursts,
        WeaponTimeline?               weapons,
        AnchorContext?                anchors,
        List<MouseAnomaly>            mouseAnomalies,
        MouseConfig?                  mouseConfig    = null,
        IReadOnlyDictionary<string, string>? analysisCvars = null)
    {
        // Deliberately inert: no anomalies are added.
    }
}
