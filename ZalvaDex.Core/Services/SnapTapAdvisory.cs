using System;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Decides whether to remind the player to switch off a SOCD / null-cancellation keyboard setting and
/// supplies the banner text. No violation is raised and no finding is produced.
/// </summary>
public static class SnapTapAdvisory
{
    /// <summary>
    /// Capable when the attribution is at least consistent, the config is present without identity, or the
    /// SOCD toggle is exposed; otherwise Undetermined.
    /// </summary>
    public static SnapTapAdvisoryState Evaluate(SessionData session)
    {
        // A null session yields the low-prominence state rather than throwing, so callers can pass
        // whatever they hold.
        if (session is null) return SnapTapAdvisoryState.Undetermined;

        // Passing no contradiction evidence means the attribution is classified from the session
        // alone.
        var attribution = SummaryGenerator.ClassifyHeAttribution(session, contradictionEvidence: null);
        var toggle = SocdToggleExposureAnalyzer.Analyze(session);
        // Any one of these three signals is enough to raise the state. This relies on the ordering
        // of HeAttributionState, where every level from Consistent upward counts as attributed.
        bool indicated = attribution.State >= HeAttributionState.Consistent
            || attribution.ConfigWithoutIdentity
            || toggle.State == SocdToggleExposure.Exposed;
        // Only two outcomes exist here, so the Capable banner text is reached only through a
        // positive signal.
        return indicated ? SnapTapAdvisoryState.Capable : SnapTapAdvisoryState.Undetermined;
    }

    /// <summary>Parses a persisted state; anything unrecognized lands Undetermined (fail toward less prominence).</summary>
    public static SnapTapAdvisoryState Parse(string? persisted) =>
        persisted == nameof(SnapTapAdvisoryState.Capable) ? SnapTapAdvisoryState.Capable : SnapTapAdvisoryState.Undetermined;

    /// <summary>Serializes a state for config persistence.</summary>
    public static string Persist(SnapTapAdvisoryState state) => state.ToString();

    /// <summary>
    /// Whether a fresh evaluation re-surfaces a banner dismissed under <paramref name="shown"/>: only the
    /// climb into Capable does, so the reminder fires once per rise in confidence and is silent while
    /// staying at the level the player already dismissed.
    /// </summary>
    public static bool ShouldResurface(SnapTapAdvisoryState shown, SnapTapAdvisoryState fresh) =>
        fresh == SnapTapAdvisoryState.Capable && shown != SnapTapAdvisoryState.Capable;

    /// <summary>The opaque token persisted on «Mark all addressed»; matching the current state's token suppresses the banner until the state shifts.</summary>
    public static string DismissToken(SnapTapAdvisoryState state) => state.ToString();

    /// <summary>Heading for the banner, or <c>null</c> for an unrecognized state.</summary>
    public static string? Heading(SnapTapAdvisoryState state) => state switch
    {
        SnapTapAdvisoryState.Undetermined => "Rule 4.6 — SOCD / null cancellation",
        SnapTapAdvisoryState.Capable => "Rule 4.6 — turn off SOCD / null cancellation",
        _ => null,
    };

    /// <summary>
    /// Body copy for the banner, or <c>null</c> for an unrecognized state. What the setting does, that
    /// Rapid Trigger and adjustable actuation points stay allowed, and that the reminder names no make
    /// or model.
    /// </summary>
    public static string? Body(SnapTapAdvisoryState state) => state switch
    {
        SnapTapAdvisoryState.Undetermined =>
            "Some keyboards offer a setting that resolves two opposing movement keys for you: press the other "
            + "direction and the first one releases without you lifting it. ELLEREL matches do not allow it, "
            + "whatever it is called — vendors brand it Snap Tap, Rappy Snappy, Snappy Tappy, SOCD handling "
            + "or null cancel.\n\nIf your keyboard has it, switch it off in your keyboard's software before "
            + "you play. Rapid Trigger and adjustable actuation points stay allowed; Rule 4.6 only bars the "
            + "part that resolves an input for you.\n\nA reminder, not a finding about your hardware.",
        SnapTapAdvisoryState.Capable =>
            "Keyboards like yours normally offer a setting that resolves two opposing movement keys for you: "
            + "press the other direction and the first one releases without you lifting it. ELLEREL matches do "
            + "not allow it. Vendors brand it differently — Snap Tap, Rappy Snappy, Snappy Tappy, SOCD "
            + "handling, null cancel — so find whatever your keyboard's software calls it and switch it off "
            + "before you play.\n\nRapid Trigger and adjustable actuation points stay allowed. Rule 4.6 only "
            + "bars the part that resolves an input for you.\n\nA reminder, not a finding — owning the "
            + "keyboard is not a problem.",
        _ => null,
    };

    /// <summary>
    /// The banner content for a persisted state, or nulls when the acknowledged token matches the
    /// dismiss token of that state.
    /// </summary>
    public static (string? Heading, string? Body) Banner(string? persistedState, string? acknowledgedToken)
    {
        // An unknown or null persisted value becomes Undetermined, so a corrupted config still
        // shows the milder banner instead of none.
        var state = Parse(persistedState);
        // The dismiss token is the state's name, so a dismissal holds only while the persisted
        // state is unchanged. Once it moves from Undetermined to Capable, the old token no longer
        // matches and the banner returns.
        if (string.Equals(acknowledgedToken, DismissToken(state), StringComparison.Ordinal))
            return (null, null);
        // Both parts come from the same state, so heading and body never mix the two variants.
        return (Heading(state), Body(state));
    }
}
