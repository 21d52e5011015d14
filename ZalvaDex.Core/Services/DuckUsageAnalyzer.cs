using System.Text.RegularExpressions;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Measures presses of the key '+duck' is bound to: the count, the fastest and median gap between
/// presses, and the most presses within one second. Measure-only; see the attribute below.
/// </summary>
[FrozenDetector(
    "Measure-only with no cheat class asking for it: the corpus distribution exists but nothing tells us " +
        "where in it a violation would sit, and DoD's duck cooldown is not established. A regular duck " +
        "macro is already reachable through InputMultiplicationAnalyzer, which does not need this threshold.",
    "A reported or observed crouch-spam exploit, or a rules change that defines a duck rate as a violation.")]
public static class DuckUsageAnalyzer
{
    public readonly record struct Result(
        int Presses,
        double? FastestGapMs,
        double? MedianGapMs,
        int PeakPerSecond,
        bool Resolved,
        int VirtualKey);

    // Ctrl, the default duck key. Used when no cfg resolves the key — an assumption, named here so it
    // is not mistaken for one the cfgs confirmed.
    private const int DefaultDuckVk = 17;

    // An action counts once it contains '+duck' anywhere, so a prefix ahead of it still matches.
    private static readonly Regex DuckBind = new(
        @"^\s*bind\s+""?(?<key>[^""\s]+)""?\s+""?(?<action>[^""\r\n]*\+duck[^""\r\n]*)""?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// The VK '+duck' is bound to. Falls back to DefaultDuckVk when there is no session or no bind
    /// resolves; null when the only binds found are to keys whose presses cannot be observed.
    /// </summary>
    public static int? ResolveDuckKey(SessionData? session)
    {
        if (session == null) return DefaultDuckVk;

        int? vk = null;
        bool unobservable = false;
        foreach (var content in session.GameConfigContents.Values)
        {
            if (string.IsNullOrEmpty(content)) continue;
            foreach (Match m in DuckBind.Matches(content))
            {
                string key = m.Groups["key"].Value;
                if (MovementKeyResolver.IsUnobservableKey(key)) { unobservable = true; continue; }
                int? resolved = MovementKeyResolver.VirtualKeyFor(key);
                if (resolved.HasValue) vk = resolved.Value;
            }
        }
        if (vk.HasValue) return vk.Value;
        return unobservable ? null : DefaultDuckVk;
    }

    public static Result Analyze(IReadOnlyList<InputEvent> events, SessionData? session)
    {
        var resolved = ResolveDuckKey(session);
        // VirtualKey 0 with Resolved false marks that the key could not be observed, as opposed to
        // zero presses.
        if (!resolved.HasValue) return new Result(0, null, null, 0, false, 0);
        int vk = resolved.Value;

        var presses = new List<double>();
        if (events != null)
            foreach (var e in events)
                if (e.IsKeyDown && !e.IsRepeat && e.VirtualKey == vk) presses.Add(e.TimestampMs);
        // Sorted so the gaps are never negative even if events arrive out of order.
        presses.Sort();

        // With fewer than two presses there is no gap; the peak equals the count (0 or 1).
        if (presses.Count < 2) return new Result(presses.Count, null, null, presses.Count, true, vk);

        var gaps = new List<double>(presses.Count - 1);
        for (int i = 1; i < presses.Count; i++) gaps.Add(presses[i] - presses[i - 1]);
        gaps.Sort();
        // Median of the gaps; for gaps 50, 80, 120, 300 it is (80 + 120) / 2 = 100.
        double median = gaps.Count % 2 == 1 ? gaps[gaps.Count / 2] : (gaps[gaps.Count / 2 - 1] + gaps[gaps.Count / 2]) / 2.0;

        // Sliding window: lo moves forward until the presses from lo to hi span at most 1000 ms.
        // Presses at 0, 400, 1000 and 1001 give a peak of 3.
        int peak = 1, lo = 0;
        for (int hi = 0; hi < presses.Count; hi++)
        {
            while (presses[hi] - presses[lo] > 1000.0) lo++;
            peak = Math.Max(peak, hi - lo + 1);
        }

        // gaps[0] is the fastest gap because gaps was sorted.
        return new Result(presses.Count, gaps[0], median, peak, true, vk);
    }
}
