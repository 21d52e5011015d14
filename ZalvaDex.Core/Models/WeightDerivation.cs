using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

/// <summary>How a rule acts on the value before it. <see cref="WeightOp.None"/> exists
/// so a rule may RECORD a falsification without moving the number.</summary>
public enum WeightOp { None, Set, Clamp }

/// <summary>One rule application. Operand is the rule's constant, Signals the signals
/// the rule consumed.</summary>
public sealed class WeightStep
{
    public WeightRule Rule { get; set; }
    public int Operand { get; set; }
    public string RuleToken => WeightRules.Token(Rule);
    public List<string> Signals { get; set; } = new();
}

/// <summary>
/// The chain a flag's weight came down. It carries the outcome too, so the replay
/// result is read OFF it and not maintained beside it.
/// </summary>
public sealed class WeightDerivation
{
    public int CatalogWeight { get; set; }
    public List<WeightStep> Steps { get; set; } = new();

    /// <summary>
    /// Catalog → rules → final in one fold: each step's operator decides what its operand does.
    /// </summary>
    public int Replay()
    {
        // Steps fold in order, so a later Set overrides earlier steps, e.g. catalog 4, Set 1,
        // Clamp 0 gives 0.
        int current = CatalogWeight;
        foreach (var step in Steps)
        {
            current = WeightRules.OperatorFor(step.Rule) switch
            {
                WeightOp.Set => step.Operand,
                WeightOp.Clamp => Math.Min(current, step.Operand),
                _ => current,
            };
        }
        return current;
    }

    /// <summary>The rule that fixed the outcome, or null when none fired — the weight is the
    /// catalog's own.</summary>
    public WeightRule? DecidingRule => Steps.Count == 0 ? null : Steps[^1].Rule;

    /// <summary>A flag is reached by corroboration only when the escalation actually
    /// CONSUMED signals. A corroboration step with no signals maintains nothing.</summary>
    public bool ReachedByCorroboration =>
        Steps.Count > 0 && Steps[^1].Rule == WeightRule.CorroborationEscalation && Steps[^1].Signals.Count > 0;

    public static WeightDerivation FromCatalog(int catalogWeight) =>
        new() { CatalogWeight = catalogWeight };

    /// <summary>
    /// Mutates and returns this instance so calls chain; it does not make a copy.
    /// </summary>
    public WeightDerivation With(WeightRule rule, int operand, params string[] signals)
    {
        Steps.Add(new WeightStep { Rule = rule, Operand = operand, Signals = signals.ToList() });
        return this;
    }
}

/// <summary>One code's voice in the collapse. Kept for the codes that lost it, so
/// "not double-counted" is recorded rather than implied.</summary>
public sealed class WeightContribution
{
    public string Code { get; set; } = "";
    public int Weight { get; set; }
    public bool Counted { get; set; }
    public string? CollapsedInto { get; set; }
}

/// <summary>How a whole verdict's weight was summed: each flag's contribution, and whether the
/// coverage-only cap cut the total.</summary>
public sealed class VerdictWeightDerivation
{
    public List<WeightContribution> Contributions { get; set; } = new();
    public bool CoverageOnlyCapApplied { get; set; }
    public int CoverageOnlyCapCeiling { get; set; }
}
