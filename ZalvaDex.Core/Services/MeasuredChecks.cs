using System.Text;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// What this client actually measured on a session, as opposed to what a clean verdict is
/// assumed to mean.
///
/// A verdict-absent result is never evidence of cleanliness — it is unknown.
///
/// This layer derives from nothing but the verdict's own flag list. Every NOT MEASURED line
/// here owes its existence to a code that says its family could not be measured, to a
/// spanning code naming that family, or to this build not attempting the family at all
/// (<see cref="BuildUnmeasurable"/>). It exists so the lane can say, in words, what it idled through.
/// </summary>
public static class MeasuredChecks
{
    /// <summary>Wire code: no verdict at all → every family NotMeasured.</summary>
    public const string VerdictAbsent = "verdict_absent";

    /// <summary>
    /// Wire code for a family whose detector is compile-gated out of this build.
    /// </summary>
    public const string RecoilDetectorInert = "recoil_detector_inert";

    /// <summary>
    /// Every family in the catalog, counted or not.
    /// </summary>
    public static int FamilyCount => FamilyCatalog.Length;

    /// <summary>
    /// The families this build cannot attempt at all, pinned to the wire code that names the
    /// condition.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PinnedFamilies()
    {
        // Keys must match a FamilyCatalog family name exactly, ordinal; a key naming no family
        // pins nothing and is never printed.
        var build = new Dictionary<string, string>(System.StringComparer.Ordinal);
        build["Mouse aim / recoil"] = RecoilDetectorInert;
        return build;
    }

    /// <summary>The families the denominator actually counts — <see cref="CountedFamilies"/>.</summary>
    public static int CountedFamilyCount => CountedFamilies.Count;

    /// <summary>
    /// One result per family, in catalog order. Verdict-absent is answered by <c>Measured</c>
    /// and <c>NotMeasured</c>, never by inventing a third state.
    ///
    /// A spanning code speaks only for the families it names; a code that names a different
    /// check is not that family's answer.
    /// </summary>
    public static IReadOnlyList<CheckResult> Evaluate(VerdictSummary? verdict)
    {
        // Ordinal set, so codes match exactly by case and duplicate flags collapse to one; a null
        // verdict or null flag list gives an empty set.
        var present = new HashSet<string>(
            verdict?.Flags?.Select(f => f.Code) ?? Enumerable.Empty<string>(), System.StringComparer.Ordinal);

        // A verdict that carries NO flags at all, or nothing but spanning codes, has told us
        // nothing about any one family: every family is reported NOT MEASURED, naming the
        // spanning codes, or verdict_absent when there are none.
        var presentSpanning = SpanningCatalog.Where(sc => present.Contains(sc.Check)).ToList();
        // Spanning codes are the only codes counted in presentSpanning, so equal counts mean every
        // present code is spanning, or there are none. Unrecognised codes break this: a verdict
        // holding only a code no catalog names skips this branch, and every family with no code of
        // its own is then reported measured.
        if (present.Count == presentSpanning.Count)
        {
            // With no spanning code present, each family cites verdict_absent alone; otherwise
            // each family cites every present spanning code, even ones that do not name it,
            // because the verdict said nothing per family.
            var absent = presentSpanning.Count == 0
                ? new[] { VerdictAbsent }
                : presentSpanning.Select(sc => sc.Check).ToArray();
            // Pinned families still get their build code appended here and keep Counted false, so
            // the uncounted family stays out of the fraction even when nothing was reported.
            return FamilyCatalog
                .Select(f => new CheckResult(f.Family, CheckState.NotMeasured,
                    BuildUnmeasurable.TryGetValue(f.Family, out var built)
                        ? absent.Append(built).ToArray()
                        : absent,
                    Counted: !BuildUnmeasurable.ContainsKey(f.Family)))
                .ToList();
        }

        var results = new List<CheckResult>(FamilyCatalog.Length);
        foreach (var (family, codes) in FamilyCatalog)
        {
            // A family is NOT MEASURED when one of its own codes, a spanning code that names
            // it, or this build's pin is present; with none of them, it was measured.
            //
            // A spanning code is folded in ONLY when it says something about THIS family, and
            // the mapping rides the catalog itself (SpanningCatalog).
            var unmeasuredCodes = codes.Where(present.Contains)
                .Concat(presentSpanning
                    .Where(sc => sc.Families.Contains(family, System.StringComparer.Ordinal))
                    .Select(sc => sc.Check))
                .Concat(BuildUnmeasurable.TryGetValue(family, out var built)
                    ? new[] { built } : System.Array.Empty<string>())
                .Distinct(System.StringComparer.Ordinal)
                .ToList();
            // Counted comes from CountedFamilies, which mirrors BuildUnmeasurable, so a pinned
            // family always lands NotMeasured and uncounted here, never Measured.
            results.Add(unmeasuredCodes.Count == 0
                ? new CheckResult(family, CheckState.Measured, unmeasuredCodes, CountedFamilies.Contains(family))
                : new CheckResult(family, CheckState.NotMeasured, unmeasuredCodes, CountedFamilies.Contains(family)));
        }
        return results;
    }

    /// <summary>How many counted families were actually measured (Measured and counted).</summary>
    public static int MeasuredCount(IReadOnlyList<CheckResult> results) =>
        results.Count(r => r.State == CheckState.Measured && r.Counted);

    /// <summary>How many families this build counts towards the fraction at all.</summary>
    public static int CountedTotal(IReadOnlyList<CheckResult> results) =>
        results.Count(r => r.Counted);

    /// <summary>
    /// The one-line version, for places with no room for the tree. Families this build does
    /// not attempt are named as unknown after the fraction.
    /// </summary>
    public static string Headline(IReadOnlyList<CheckResult> results)
    {
        var measured = MeasuredCount(results);
        var counted = CountedTotal(results);
        // Uncounted is whatever the results list holds beyond the counted rows; with the current
        // catalog of 14 families and one pin, a full run reads "All 13 checks ran" plus the
        // one-family note.
        var uncounted = results.Count - counted;
        var otherNote = uncounted switch
        {
            0 => string.Empty,
            1 => " 1 further family is not attempted by this build at all, and stays unknown.",
            _ => $" {uncounted} further families are not attempted by this build at all, "
                 + "and stay unknown.",
        };

        // Checked before the fraction so a build pinning every family never prints "0 of 0 checks
        // ran".
        if (counted == 0)
            return "This build attempted no checks on this session; nothing here was measured." +
                   otherNote;
        // For example, 10 measured of 13 counted gives "10 of 13 checks ran on this session; 3
        // could not."
        if (measured != counted)
            return $"{measured} of {counted} checks ran on this session; {counted - measured} could not." +
                   otherNote;
        return $"All {counted} checks ran on this session." + otherNote;
    }

    /// <summary>The ordered listing the lane prints. Deliberately includes the measured rows:
    /// "none of the checks could fail" is a different finding from "this session was never
    /// checked", and a player can only tell them apart if both are actually here.</summary>
    public static string Describe(IReadOnlyList<CheckResult> results)
    {
        var b = new StringBuilder();
        b.AppendLine("WHAT WAS MEASURED");
        b.AppendLine("-------------------------------------------------------------");
        b.AppendLine($"  {Headline(results)}");
        b.AppendLine();

        foreach (var r in results)
        {
            if (r.State == CheckState.Measured)
                b.AppendLine($"  ✓ measured      {r.Family}");
            else if (!r.Counted)
                // Not a miss, a scope choice. See BuildUnmeasurable.
                b.AppendLine($"  ⚡ NOT MEASURED  {r.Family} — {string.Join(", ", r.Codes)}" +
                             "  [not attempted by this build — outside the count]");
            else
                b.AppendLine($"  ⚡ NOT MEASURED  {r.Family} — {string.Join(", ", r.Codes)}");
        }

        // Uncounted rows are listed twice on purpose: once in order above and again here, grouped
        // under the note explaining why they stay out of the fraction.
        var notAttempted = results.Where(r => !r.Counted).ToList();
        var counted = CountedTotal(results);
        // counted > 0 keeps an empty denominator from reading as every check having run, since 0
        // equals 0.
        var allRan = counted > 0 && MeasuredCount(results) == counted;
        if (notAttempted.Count > 0)
        {
            b.AppendLine();
            b.AppendLine("  Not attempted by this build at all, and therefore not in the count above:");
            foreach (var r in notAttempted)
                b.AppendLine($"    {r.Family} — {string.Join(", ", r.Codes)}");
            b.AppendLine("  A check this build does not make is UNKNOWN, exactly like one that could not");
            b.AppendLine("  run. It is out of the fraction because counting it would leave every session");
            b.AppendLine("  short by the same amount forever — never because it was answered.");
        }
        b.AppendLine();
        // Three closings: all ran with nothing pinned, all counted ran with pinned families left
        // unknown, or at least one counted family not measured.
        if (allRan && notAttempted.Count == 0)
        {
            b.AppendLine("  Every check this client performs ran on this session. A clean verdict here");
            b.AppendLine("  means the checks were made and found nothing — not that nothing was looked at.");
        }
        else if (allRan)
        {
            b.AppendLine("  Every check this build attempts ran on this session. A clean verdict here means");
            b.AppendLine("  those checks were made and found nothing — it says nothing at all about the");
            b.AppendLine("  families listed above as not attempted, which stay unknown.");
        }
        else
        {
            b.AppendLine("  A check marked NOT MEASURED produced no evidence either way.");
            b.AppendLine("  It is not a finding, and it is not a clean result: nothing was looked at.");
            b.AppendLine("  Treat those families as unknown, and read them as something for us to fix");
            b.AppendLine("  rather than as anything about this player.");
        }
        return b.ToString();
    }

    /// <summary>One entry per family, grouping every code the client can emit that says the
    /// family could not be measured. The lane is judged in families, so any one of these codes
    /// marks its whole family NOT MEASURED.</summary>
    private static readonly (string Family, string[] Codes)[] FamilyCatalog =
    {
        ("Game file integrity", new[]
        {
            "game_files_unscanned", "content_unverified_no_scan", "manifest_paths_rejected",
            "game_install_ambiguous", "mid_session_diff_incomplete", "missing_file_classification_unavailable",
            "manifest_severity_unrecognised",
        }),
        ("Game configs", new[] { "game_configs_unscanned" }),
        ("Kernel drivers", new[] { "driver_scan_empty", "driver_scan_incomplete", "driver_signature_unverifiable" }),
        ("Keyboard input", new[]
        {
            "input_coverage_missing", "input_gate_discard_high", "input_subpoll_unmeasurable",
            "movement_bind_unobservable", "duck_usage_unmeasurable", "wheel_duck_usage_unmeasurable",
        }),
        ("Opposing-key / SOCD", new[]
        {
            "socd_coalescence_unmeasurable", "socd_coalescence_uncalibrated", "socd_source_unrecorded",
            "socd_toggle_unmeasurable",
        }),
        ("Mouse aim / recoil", new[] { "recoil_coverage_missing" }),
        ("Screen capture", new[] { "capture_blind_window", "uncapturable_fse_gl", "stuck_screenshot_capture" }),
        ("Overlays", new[] { "overlay_signature_unverifiable" }),
        ("GPU driver profile", new[] { "gpu_profile_unreadable" }),
        ("Peripheral vendor stores", new[] { "vendor_macro_store_unparsed", "vendor_binding_store_unreadable" }),
        ("Hardware identity", new[] { "narrow_hwid_churn_unmeasurable" }),
        ("Server-side aim geometry", new[] { "aim_geometry_unmeasurable" }),
        ("Evidence streams", new[] { "evidence_stream_memberless" }),
        ("Session long enough to judge", new[] { "session_too_short" }),
    };

    /// <summary>Codes about a subject wider than any one family. A present spanning code marks
    /// each family it names as not measured, and no other.</summary>
    private static readonly (string Check, string[] Families)[] SpanningCatalog =
    {
        ("session_evidence_absent", new[]
        {
            "Keyboard input", "Opposing-key / SOCD", "Screen capture",
        }),
    };

    /// <summary>Every code this layer recognises, family and spanning codes alike.</summary>
    public static System.Collections.Generic.IReadOnlySet<string> ClaimedCodes { get; } =
        new System.Collections.Generic.HashSet<string>(
            FamilyCatalog.SelectMany(f => f.Codes).Concat(SpanningCatalog.Select(sc => sc.Check)),
            System.StringComparer.Ordinal);

    /// <summary>
    /// Catalog order, the same order Evaluate returns rows in.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Families { get; } =
        FamilyCatalog.Select(f => f.Family).ToArray();

    /// <summary>Each spanning check's scope, pinned: a spanning code must defeat the families it
    /// describes and no more.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>
        SpanningFamilies { get; } = SpanningCatalog.ToDictionary(
            sc => sc.Check, sc => (System.Collections.Generic.IReadOnlyList<string>)sc.Families,
            System.StringComparer.Ordinal);

    /// <summary>The families this build does not attempt, each with the wire code naming why.
    /// They are NOT MEASURED on every session and kept out of the count.</summary>
    public static IReadOnlyDictionary<string, string> BuildUnmeasurable { get; } = PinnedFamilies();

    /// <summary>
    /// The families this build counts: every family not pinned in <see cref="BuildUnmeasurable"/>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> CountedFamilies { get; } =
        FamilyCatalog.Where(f => !BuildUnmeasurable.ContainsKey(f.Family))
            .Select(f => f.Family).ToArray();

    /// <summary>The families this build does not attempt, and so leaves out of the count.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> UncountedFamilies { get; } =
        FamilyCatalog.Where(f => BuildUnmeasurable.ContainsKey(f.Family))
            .Select(f => f.Family).ToArray();

    /// <summary>One row of the measured-checks screen. <c>Counted</c> says whether this family
    /// is in this build's denominator at all; a family this build does not make carries its
    /// pinned code, because "not attempted" is not "attempted, nothing found".</summary>
    public readonly record struct CheckResult(string Family, CheckState State,
        IReadOnlyList<string> Codes, bool Counted = true);

    /// <summary>
    /// Only two states exist; verdict-absent is expressed as NotMeasured with its own code, never a
    /// third value.
    /// </summary>
    public enum CheckState
    {
        /// <summary>No code reported this family as unmeasurable. Says nothing about whether
        /// it found a violation — a clean all-measured session is a real, informative result,
        /// and must never be rendered the way verdict-absent is.</summary>
        Measured,

        /// <summary>A code reported this family as unmeasurable: nothing is known about this
        /// subject, which is never the same thing as it being checked and coming up clean.</summary>
        NotMeasured,
    }
}
