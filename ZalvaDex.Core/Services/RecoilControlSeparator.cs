using System;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Separates recoil control from ordinary game movement.
///
/// Both legs are relative to the player's own ordinary motion, measured from the
/// mouse stream alone.
///
/// Leg 1 is MAGNITUDE: the held-fire vertical rate in excess of free motion,
/// normalised by the recovered CPI, so a higher-CPI sensor does not look different.
/// Leg 2 is DIRECTIONALITY of the held-fire motion.
///
/// Neither leg is meaningful without the other: a player's own movement can be
/// directional and slow, and rolling recoil can be directional and noisy.</summary>
public static class RecoilControlSeparator
{
    public static RecoilControlAssessment Assess(
        MouseMotionContext? context,
        RecoilCalibration? calibration)
    {
        if (calibration is null)
            return RecoilControlAssessment.NotCalibrated;
        if (context is null)
            return RecoilControlAssessment.Unmeasurable("no_context");
        // The failure reason string embeds the lowercased status name.
        if (context.Status is not MouseMotionStatus.Ok)
            return RecoilControlAssessment.Unmeasurable("stream_" + context.Status.ToString().ToLowerInvariant());

        if (!context.HasFireSegmentation)
            return RecoilControlAssessment.Unmeasurable("no_fire_segmentation");

        // A bucket needs real mouse samples; without a usable grid there is no assessment.
        if (context.MedianBucketSpanMs < MouseMotionContextAnalyzer.BucketFloorMs)
            return RecoilControlAssessment.Unmeasurable("no_bucket_grid");

        if (context.FireWindowCount < calibration.MinFireWindows)
            return RecoilControlAssessment.Unmeasurable("too_few_fire_windows");
        if (context.HeldBuckets < calibration.MinHeldBuckets)
            return RecoilControlAssessment.Unmeasurable("too_few_held_buckets");

        // An unknown CPI must not be assumed when the magnitude leg is used.
        if (calibration.UsesMagnitudeLeg
            && (context.Cpi is null || context.Cpi <= 0))
            return RecoilControlAssessment.Unmeasurable("cpi_unknown");

        // Excess over free motion: a player who is simply speeding up while firing
        // must not read as recoil control.
        double excess = context.HeldDyPerSecond - context.FreeDyPerSecond;

        // Normalise to the reference CPI.
        if (calibration.UsesMagnitudeLeg
            && context.Cpi is { } cpi && cpi > 0)
        {
            // Scaling uses reference CPI divided by sensor CPI. With a reference of 800 and a
            // sensor at 1600, an excess of 200 becomes 100.
            excess *= (double)calibration.ReferenceCpi / cpi;
        }

        double directionality = context.HeldDirectionality;

        // When the magnitude leg is off, the magnitude check always passes, and directionality
        // alone decides.
        bool magnitudeOk = !calibration.UsesMagnitudeLeg
            || excess > calibration.MaxCleanHeldMinusFreePerSecond;
        // Both comparisons are strict, so a value exactly at its limit stays Clean.
        bool directionalOk = directionality > calibration.MaxCleanHeldDirectionality;

        var state = magnitudeOk && directionalOk
            ? RecoilAssessmentState.Track
            : RecoilAssessmentState.Clean;

        return new RecoilControlAssessment(state, string.Empty, excess, directionality);
    }
}
