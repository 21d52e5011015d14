using System.Collections.Generic;
using System.Globalization;

namespace ZalvaDex.Core.Services;

/// <summary>
/// The engine-side cvar clamps the servers enforce (rate fixed at 100000, cl_updaterate 100–120).
/// A configured value outside them is overridden by the server, so it is annotated with the
/// effective value rather than taken at face value.
/// </summary>
public static class FleetCvarPolicy
{
    public readonly record struct Clamp(double? Min, double? Max)
    {
        /// <summary>
        /// True only when both bounds exist and are equal; rate is fixed this way.
        /// </summary>
        public bool IsFixed => Min is { } a && Max is { } b && a == b;
    }

    private static readonly Dictionary<string, Clamp> Enforced =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["rate"] = new(100000, 100000),
            ["cl_updaterate"] = new(100, 120),
        };

    /// <summary>
    /// Exposed read-only; keys compare case-insensitively.
    /// </summary>
    public static IReadOnlyDictionary<string, Clamp> All => Enforced;

    /// <returns>Non-null when <paramref name="cvar"/> is fleet-enforced: a clarification suitable as a
    /// <see cref="DetectionFinding"/> Detail. When the configured value is numeric and falls outside the
    /// clamp, it also names the effective (clamped) value rather than just "out of range".</returns>
    public static string? AnnotationFor(string cvar, string configuredValue)
    {
        if (!Enforced.TryGetValue(cvar, out var c)) return null;
        string range = c.IsFixed
            ? $"fleet-locked at {c.Min:0.##}"
            : $"server clamps to {c.Min:0.##}–{c.Max:0.##}";

        // A non-numeric value gets only the range text, with no effective value.
        if (!double.TryParse(configuredValue, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double configured))
            return range;

        double effective = configured;
        if (c.Min is { } lo && effective < lo) effective = lo;
        if (c.Max is { } hi && effective > hi) effective = hi;
        // The tolerance avoids reporting float noise as an override. For example, cl_updaterate 60
        // is clamped to 100, and rate 100000 returns the range text alone.
        return Math.Abs(effective - configured) < 0.0001
            ? range
            : $"{range} — configured {configured:0.##} is overridden, effective {effective:0.##}";
    }
}
