using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class VerdictSummary
{
    public VerdictSeverity Severity { get; set; }
    public List<VerdictFlag> Flags { get; set; } = new();
    public string OverallLabel { get; set; } = "";
    public string Platform { get; set; } = "";

    /// <summary>Integer severity budget: sum of flag weights, with same-physical-measurement families
    /// counted once at the strongest member's weight (see VerdictFlag.SameMeasurementCodes) so
    /// one joystick-state sample — stored under multiple downstream codes — cannot stack into
    /// a Flagged verdict on its own.</summary>
    public int Weight => Score().Weight;

    /// <summary>How this verdict's weight was derived when it was last scored — the one
    /// Score() keeps.</summary>
    [JsonIgnore]
    public VerdictWeightDerivation? Derivation { get; set; }

    /// <summary>The one scorer. Builds <see cref="Derivation"/> as it scores — additions and the
    /// collapse applied using only the flags' own weights — so the derivation's final total is
    /// Score()'s by construction.</summary>
    private (int Weight, VerdictWeightDerivation Derivation) Score()
    {
        // No flags scores 0 with an empty derivation, which SeverityFromWeight maps to Clean.
        var d = new VerdictWeightDerivation();
        if (Flags is null || Flags.Count == 0)
        {
            return (0, d);
        }

        int weight = 0;
        int sameMeasurementCodesFlagWeight = 0;
        // The flag the shared-measurement family counts AS — the highest-weighted one,
        // not the first in enumeration order.
        VerdictFlag? sameMeasurementCodesRepresentative = null;
        var sameMeasurementCodesFlags = new List<VerdictFlag>();
        foreach (var flag in Flags)
        {
            if (VerdictFlag.SameMeasurementCodes.Contains(flag.Code))
            {
                sameMeasurementCodesFlags.Add(flag);
                // The first family member always seeds the representative; later ones replace it
                // only on a strictly higher weight, so on ties the earliest stays.
                if (sameMeasurementCodesRepresentative is null || flag.Weight > sameMeasurementCodesFlagWeight)
                {
                    sameMeasurementCodesFlagWeight = flag.Weight;
                    sameMeasurementCodesRepresentative = flag;
                }
            }
            else
            {
                weight += flag.Weight;
                d.Contributions.Add(new WeightContribution { Code = flag.Code, Weight = flag.Weight, Counted = true });
            }
        }
        // The whole family adds only its strongest weight, e.g. socd_hold 1, input_anomaly 1 and
        // socd_coalescence_review 4 add 4, not 6.
        weight += sameMeasurementCodesFlagWeight;
        foreach (var flag in sameMeasurementCodesFlags)
        {
            // Compared by reference so two flags with the same code are told apart; only the
            // representative is Counted.
            bool counted = ReferenceEquals(flag, sameMeasurementCodesRepresentative);
            d.Contributions.Add(new WeightContribution
            {
                Code = flag.Code,
                Weight = flag.Weight,
                Counted = counted,
                CollapsedInto = counted ? null : sameMeasurementCodesRepresentative!.Code,
            });
        }

        // Weight-0 info flags are ignored here, so they neither block nor trigger the
        // coverage-only cap.
        var actionable = Flags.Where(f => f.Weight >= 1).ToList();
        if (actionable.Count > 0 && actionable.All(f => VerdictFlag.IsCoverageCode(f.Code)))
        {
            // A coverage-only result is capped below the flag threshold: incomplete
            // checks alone never compute as FLAGGED.
            if (weight >= VerdictFlag.FlagThreshold)
            {
                d.CoverageOnlyCapApplied = true;
                d.CoverageOnlyCapCeiling = VerdictFlag.FlagThreshold - 1;
                return (VerdictFlag.FlagThreshold - 1, d);
            }
        }

        return (weight, d);
    }

    /// <summary>
    /// Total of every flag's weight with NO collapse of the shared-measurement family.
    /// </summary>
    [JsonIgnore]
    public int RawWeight => Flags?.Sum(f => f.Weight) ?? 0;

    /// <summary>Count of flags whose severity is not Clean.</summary>
    public int FlagCount => Flags?.Count(f => f.Severity != VerdictSeverity.Clean) ?? 0;

    /// <summary>Recompute <see cref="Severity"/> and <see cref="OverallLabel"/> from the current
    /// <see cref="Flags"/> list. Call after mutating flags — severity can drift otherwise.</summary>
    public void RecomputeSeverityAndLabel()
    {
        // Derivation is stored only here; reading Weight scores again but does not update it.
        var (weight, d) = Score();
        Derivation = d;
        Severity = VerdictFlag.SeverityFromWeight(weight);
        // The label counts flags by their own weight, e.g. one flag of 10 and two of 1 give "(1
        // high, 2 other)".
        OverallLabel = Severity switch
        {
            VerdictSeverity.Flagged => $"FLAGGED weight {weight} ({Flags.Count(f => f.Weight >= VerdictFlag.FlagThreshold)} high, {Flags.Count(f => f.Weight >= 1 && f.Weight < VerdictFlag.FlagThreshold)} other)",
            VerdictSeverity.Warn when Flags.Where(f => f.Weight >= 1).All(f => VerdictFlag.IsCoverageCode(f.Code))
                => $"WARN (coverage only — nothing found, checks incomplete) weight {weight} " +
                   $"({Flags.Count(f => f.Weight >= 1)} non-info flag(s))",
            VerdictSeverity.Warn => $"WARN weight {weight} ({Flags.Count(f => f.Weight >= 1)} non-info flag(s))",
            _ => "CLEAN", // catches Clean and any unexpected severity
        };
    }

    /// <summary>The session's SOCD coverage state, carried so the client renders the
    /// all-clear line from the same derivation branches the server uses.</summary>
    [JsonIgnore]
    public SocdCoverageState? SocdCoverage { get; set; }
}
