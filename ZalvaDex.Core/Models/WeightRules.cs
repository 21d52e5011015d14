namespace ZalvaDex.Core.Models;

/// <summary>The ONE vocabulary. Database tokens are owned here and nowhere else.</summary>
public static class WeightRules
{
    public static string Token(WeightRule rule) => rule switch
    {
        WeightRule.FlagWeightPinned => "flag_weight_pinned",
        WeightRule.PollGridArtifact => "poll_grid_artifact",
        WeightRule.HallEffectDownweight => "hall_effect_downweight",
        WeightRule.SmallSampleFloor => "small_sample_floor",
        WeightRule.CorroborationEscalation => "corroboration_escalation",
        WeightRule.UncorroboratedHold => "uncorroborated_hold",
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, "no database token"),
    };

    /// <summary>How a rule acts on its value — so the replay never grows a rule-specific
    /// body: each rule contributes ONE number and the shared step decides what it does.</summary>
    public static WeightOp OperatorFor(WeightRule rule) => rule switch
    {
        WeightRule.SmallSampleFloor => WeightOp.Clamp,
        WeightRule.FlagWeightPinned or WeightRule.PollGridArtifact or WeightRule.HallEffectDownweight
            or WeightRule.CorroborationEscalation or WeightRule.UncorroboratedHold => WeightOp.Set,
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, "no operator"),
    };

    /// <summary>
    /// Unknown or null tokens give null rather than throwing, unlike Token, so a stored row with an
    /// unrecognised rule can still be read.
    /// </summary>
    public static WeightRule? FromToken(string? token) => token switch
    {
        "flag_weight_pinned" => WeightRule.FlagWeightPinned,
        "poll_grid_artifact" => WeightRule.PollGridArtifact,
        "hall_effect_downweight" => WeightRule.HallEffectDownweight,
        "small_sample_floor" => WeightRule.SmallSampleFloor,
        "corroboration_escalation" => WeightRule.CorroborationEscalation,
        "uncorroborated_hold" => WeightRule.UncorroboratedHold,
        _ => null,
    };
}
