using System;

namespace ZalvaDex.Core.Models;

/// <summary>
/// The toast's SOCD coverage facets, grounded in records the client
/// actually wrote.
/// </summary>
public enum SocdCoverageState
{
    /// <summary>Nothing recorded at all (input block never attempted or store absent).</summary>
    NoInputStream,
    /// <summary>Record exists but the store is off / session never counted any movement input.</summary>
    Unmeasurable,
    /// <summary>Movement input counted but no convertible timestamps.</summary>
    Uncalibrated,
    /// <summary>Measured, zero violations.</summary>
    MeasuredClean,
    /// <summary>Opposing-axis reversals within coalescence territory, not yet a verdict.</summary>
    Corridor,
    /// <summary>Reversals beyond the review threshold.</summary>
    Review,
}

/// <summary>
/// Database token of each facet.
/// </summary>
public static class SocdCoverageStates
{
    /// <summary>
    /// Tokens are the stored strings; renaming one breaks matching against stored rows, and an
    /// unlisted state throws rather than writing an empty token.
    /// </summary>
    public static string Token(SocdCoverageState state) => state switch
    {
        SocdCoverageState.NoInputStream => "no_input_stream",
        SocdCoverageState.Unmeasurable => "unmeasurable",
        SocdCoverageState.Uncalibrated => "uncalibrated",
        SocdCoverageState.MeasuredClean => "measured_clean",
        SocdCoverageState.Corridor => "corridor",
        SocdCoverageState.Review => "review",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "no database token"),
    };
}
