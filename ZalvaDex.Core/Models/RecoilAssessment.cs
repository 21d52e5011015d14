namespace ZalvaDex.Core.Models;

/// <summary>
/// Knobs the recoil-control scanner decides by.
/// </summary>
public sealed record RecoilCalibration
{
    /// <summary>Session-record CPI all scales below apply at.</summary>
    public required int ReferenceCpi { get; init; }

    /// <summary>
    /// The values below are thresholds; ReferenceCpi is the CPI they are scaled to.
    /// </summary>
    public required bool UsesMagnitudeLeg { get; init; }

    public required double MaxCleanHeldMinusFreePerSecond { get; init; }

    public required double MaxCleanHeldDirectionality { get; init; }

    public required int MinFireWindows { get; init; }

    public required int MinHeldBuckets { get; init; }
}

public enum RecoilAssessmentState
{
    /// <summary>No measured session CPI in the capture — nothing to interpret motion against.</summary>
    NotCalibrated,

    /// <summary>Not enough windows, or not the full balanced active set: no opinion either way.</summary>
    Unmeasurable,

    /// <summary>
    /// States after Unmeasurable are graded outcomes, from Clean upward, once enough windows were
    /// measured.
    /// </summary>
    Clean,
    Track,
    Strong,
    Strongest
}

public sealed record RecoilControlAssessment(
    RecoilAssessmentState State,
    string Reason,
    double HeldMinusFreePerSecond,
    double HeldDirectionality)
{
    /// <summary>A capture with no measured CPI: the scanner abstains on every profile alike.</summary>
    public static RecoilControlAssessment NotCalibrated { get; } =
        new(RecoilAssessmentState.NotCalibrated, "no_calibration", 0, 0);

    /// <summary>
    /// The "evidence seen, could not be read" state: Unmeasurable, the given reason, zero magnitudes.
    /// </summary>
    public static RecoilControlAssessment Unmeasurable(string reason) =>
        new(RecoilAssessmentState.Unmeasurable, reason, 0, 0);
}
