using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Analyses RAW hardware input (WM_INPUT) and the player's config content.
///
///   Timeline  — opposing reversals whose same-key gap is below the settlement
///               threshold, and the doctoring-by-absence gates comparing raw and
///               derived evidence counts.
///   Wheel     — machine-paced wheel-turbo runs, binds that put an attack/crouch
///               function on a wheel key, recoil scripts (+attack combined with view
///               rotation, directly or via aliases) and gameplay alias loops.
///   Grid      — a polling-quantum fit over consecutive input gaps.
///
/// Everything here is pure string/timeline analysis.
/// </summary>
public static class RawInputStreamAnalyzer
{
    /// <summary>Opposing reversal (w↔s / a↔d) with a same-key gap below this → below-settlement
    /// evidence.</summary>
    public const double ConservativeReversalMs = 4.0;

    /// <summary>Minimum raw sub-4 ms event count before the trim gate is trusted. Below this
    /// a trim is noise, not doctoring.</summary>
    public const int MinRawEvidence = 10;

    // Raw wheel structure: a turbo run is 6+ notches, every gap at most 40 ms, and
    // machine-paced (inter-pulse CV below 3%).
    internal const double TurboMaxGapMs = 40.0;
    /// <summary>
    /// Coefficient of variation is the population standard deviation of the gaps divided by their
    /// mean. Gaps of 10, 10.2 and 9.8 ms give roughly 0.016 and pass; gaps of 10, 11 and 9 ms give
    /// roughly 0.08 and fail.
    /// </summary>
    private const double TurboMaxCv = 0.03;
    internal const int TurboMinNotches = 6;

    /// <summary>
    /// Wheel keys are compared ordinal-ignore-case, so MWHEELUP matches as well.
    /// </summary>
    private static readonly string[] WheelKeys = { "mwheelup", "mwheeldown" };
    private static readonly string[] BannedWheelActions = { "+attack", "+duck" };
    private static readonly string[] ViewRotationCommands = { "+lookdown", "+lookup", "+left", "+right" };
    private static readonly HashSet<string> PlusMinusGameActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "attack", "attack2", "jump", "duck", "prone", "use", "reload",
        "forward", "back", "moveleft", "moveright", "moveup", "movedown",
        "speed", "strafe", "walk", "lookup", "lookdown", "left", "right",
    };

    /// <summary>Count of raw opposing flips whose same-key reversal came under
    /// <see cref="ConservativeReversalMs"/>.</summary>
    public static int CountSub4msOpposingReversals(IReadOnlyList<InputEvent> events)
    {
        // The last release time of each key is kept across holds, so a make is compared against
        // the most recent break of its opposite, however old that break is.
        var lastUp = new Dictionary<int, double>();
        var held = new HashSet<int>();
        int hits = 0;
        foreach (var e in events)
        {
            int vk = e.VirtualKey;
            if (e.IsKeyDown)
            {
                // A key-down for a key already held is an auto-repeat make. It must neither reset
                // the hold nor count as a fresh reversal.
                if (held.Contains(vk))
                    continue; // repeat-make while held
                held.Add(vk);

                int opp = OpposingKeys.GetOpposing(vk);
                // The opposite key must be released at this moment. Rolling from one key onto the
                // other while both are held is overlap, not a reversal.
                if (opp != 0 && !held.Contains(opp)
                    && lastUp.TryGetValue(opp, out double up))
                {
                    double gap = e.TimestampMs - up;
                    // The gap must be strictly positive, so identical or out-of-order timestamps
                    // never count. An up at 100.0 followed by a down at 103.5 gives a gap of 3.5
                    // ms and counts; a gap of exactly 4.0 ms does not.
                    if (gap > 0 && gap < ConservativeReversalMs)
                        hits++;
                }
            }
            else
            {
                held.Remove(vk);
                // Release times overwrite earlier ones, so only the latest break of each key is
                // remembered.
                lastUp[vk] = e.TimestampMs;
            }
        }
        return hits;
    }

    /// <summary>Doctoring-by-absence gate: the raw stream showed enough sub-4 ms settlement
    /// evidence, yet the derived stream keeps fewer than half of it.</summary>
    public static bool IsEvidenceTrimmed(int rawSub4Count, int derivedSub5Count)
        => rawSub4Count >= MinRawEvidence && derivedSub5Count * 2 < rawSub4Count;

    /// <summary>Count of UNAMBIGUOUS wheel-turbo runs in the raw mouse stream: 6+
    /// consecutive 120-delta notches, every gap ≤ <see cref="TurboMaxGapMs"/> and the
    /// whole run machine-paced (within-run inter-pulse CV below <see cref="TurboMaxCv"/>).
    /// Valid data with none = 0 runs, never inconclusive.</summary>
    public static int CountUnambiguousWheelTurboRuns(IReadOnlyList<MouseEvent>? events)
    {
        if (events == null)
            return 0;

        var ts = new List<double>();
        foreach (var e in events)
        {
            // Single notches only, in either direction.
            if (e.Type == MouseEventType.Wheel && Math.Abs(e.WheelDelta) == WheelTurboAnalyzer.NotchDelta)
                ts.Add(e.TimestampMs);
        }
        if (ts.Count < TurboMinNotches)
            return 0;

        // Sorting makes the gaps non-negative, whatever order the events arrived in.
        ts.Sort();
        int runs = 0;
        int start = 0;
        // The loop runs to Count inclusive, so the last open run is closed and tested at the end.
        for (int i = 1; i <= ts.Count; i++)
        {
            bool splits = i == ts.Count || ts[i] - ts[i - 1] > TurboMaxGapMs;
            if (splits)
            {
                // Six notches give five gaps. A run split by a gap above 40 ms is tested as
                // separate pieces, and each piece must reach six notches on its own.
                if (i - start >= TurboMinNotches && IsMachinePaced(ts, start, i))
                    runs++;
                start = i;
            }
        }
        return runs;
    }

    private static bool IsMachinePaced(List<double> ts, int from, int to)
    {
        // The range [from, to) holds to − from timestamps and one fewer gap. A single gap has no
        // spread, so it is never taken as machine-paced.
        int gaps = to - from - 1;
        if (gaps < 2)
            return false;
        double sum = 0;
        for (int i = from + 1; i < to; i++)
            sum += ts[i] - ts[i - 1];
        double mean = sum / gaps;
        // A mean of zero means every notch landed on the same timestamp, and the CV would divide
        // by zero.
        if (mean <= 0)
            return false;
        double sq = 0;
        for (int i = from + 1; i < to; i++)
        {
            double d = ts[i] - ts[i - 1] - mean;
            sq += d * d;
        }
        return Math.Sqrt(sq / gaps) / mean < TurboMaxCv;
    }

    /// <summary>Doctoring-by-absence gate for wheel turbo (symmetric to
    /// <see cref="IsEvidenceTrimmed"/>): the raw stream shows at least
    /// <see cref="MinRawMouseEvidence"/> machine-paced runs, but the derived side
    /// keeps fewer than half of them.</summary>
    public static bool IsMouseEvidenceTrimmed(int rawRuns, int derivedBursts)
        => rawRuns >= MinRawMouseEvidence && derivedBursts * 2 < rawRuns;

    public const int MinRawMouseEvidence = 3;

    /// <summary>Binds that land an attack/crouch function on a wheel key.
    /// Returns file: key->command findings. Only mwheelup/mwheeldown are scanned.</summary>
    public static List<string> FindWheelBinds(IReadOnlyDictionary<string, string> configContents)
    {
        var findings = new List<string>();
        if (configContents == null)
            return findings;
        foreach (var (source, content) in configContents)
        {
            if (string.IsNullOrEmpty(content))
                continue;
            foreach (var rawLine in content.Split('\n'))
            {
                string line = ConfigBindParser.StripComment(rawLine);
                // This is a cheap substring pre-filter. The token check below still requires
                // "bind" as the first token.
                if (line.IndexOf("bind", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var toks = ConfigBindParser.Tokenize(line);
                if (toks.Count < 3 || !toks[0].Equals("bind", StringComparison.OrdinalIgnoreCase))
                    continue;
                string key = toks[1];
                if (!WheelKeys.Any(w => key.Equals(w, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var commandWords = ConfigBindParser.Words(toks.Skip(2));
                foreach (var banned in BannedWheelActions)
                {
                    if (ConfigBindParser.HasWord(commandWords, banned))
                    {
                        // Only the part after the last '/' or '\' is kept.
                        string file = source[(source.LastIndexOfAny(['/', '\\']) + 1)..];
                        findings.Add($"{file}: {key.ToLowerInvariant()}->{banned}");
                        // Each line is reported at most once, under the first banned action found.
                        break;
                    }
                }
            }
        }
        return findings;
    }

    /// <summary>Recoil injection: a line that fires (+attack) while rotating the view,
    /// directly or through one level of alias expansion. When cl_pitchspeed is set, its
    /// smallest value is appended to each finding.</summary>
    public static List<string> FindRecoilScripts(IReadOnlyDictionary<string, string> configContents)
    {
        var findings = new List<string>();
        if (configContents == null)
            return findings;

        // One-level alias map for indirection
        var aliases = BuildAliasMap(configContents);
        // This set is filled while scanning, so an alias only suppresses its indirect reports when
        // it appears earlier in the file order.
        var recoilAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The smallest cl_pitchspeed across all files is appended to every finding.
        double? pitchSpeed = FindPitchSpeed(configContents);

        foreach (var (source, content) in configContents)
        {
            if (string.IsNullOrEmpty(content))
                continue;
            string file = source[(source.LastIndexOfAny(['/', '\\']) + 1)..];
            foreach (var raw in content.Split('\n'))
            {
                string line = ConfigBindParser.StripComment(raw);
                if (line.Length == 0)
                    continue;
                var words = ConfigBindParser.Words(ConfigBindParser.Tokenize(line));
                if (ConfigBindParser.HasWord(words, "+attack") && FirstViewCommand(words) != null)
                {
                    findings.Add(Describe(file, line, pitchSpeed));
                    if (words.Count >= 2 && words[0].Equals("alias", StringComparison.OrdinalIgnoreCase))
                        recoilAliases.Add(words[1]);
                    // A line that already matches directly is not checked again through its
                    // aliases, so it is never reported twice.
                    continue;
                }
                // Indirection: a line whose commands, together with their alias
                // expansions, combine +attack with a view rotation.
                var expanded = new List<string>(words);
                var hit = new List<string>();
                foreach (var w in words)
                {
                    if (!aliases.TryGetValue(w, out var exp))
                        continue;
                    // Expansion goes only one level deep. Aliases inside an expansion are not
                    // expanded again.
                    expanded.AddRange(ConfigBindParser.Words(ConfigBindParser.Tokenize(exp)));
                    hit.Add(w);
                }
                if (hit.Count == 0 || !ConfigBindParser.HasWord(expanded, "+attack")
                    || FirstViewCommand(expanded) == null)
                    continue;

                // Skipped when every alias the line invoked was already reported as a
                // recoil script itself.
                bool alreadyReported = hit.All(a => recoilAliases.Contains(a));
                if (!alreadyReported)
                    findings.Add(Describe(file, line, pitchSpeed)
                        + " [via alias " + string.Join(",", hit) + "]");
            }
        }
        return findings;
    }

    private static string Describe(string file, string line, double? pitchSpeed)
    {
        string e = file + ": " + line.Trim();
        if (pitchSpeed is { } ps)
            e += $" [cl_pitchspeed {ps:0.##}]";
        return e;
    }

    private static string? FirstViewCommand(List<string> words)
    {
        foreach (var c in ViewRotationCommands)
            if (ConfigBindParser.HasWord(words, c))
                return c;
        return null;
    }

    private static Dictionary<string, string> BuildAliasMap(
        IReadOnlyDictionary<string, string> configContents)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, content) in configContents)
        {
            if (!string.IsNullOrEmpty(content))
                ConfigBindParser.CollectAliases(content, map);
        }
        return map;
    }

    /// <summary>Gameplay alias loops: an alias or bind body that alternates a game toggle
    /// (+attack/-attack, ±duck …) across <c>wait</c> and repeats or re-enters itself, or
    /// that re-arms the <c>_special</c> trampoline. Detector-only.</summary>
    public static List<string> FindMacroLoopScripts(
        IReadOnlyDictionary<string, string> configContents)
    {
        var findings = new List<string>();
        if (configContents == null)
            return findings;
        var aliases = BuildAliasMap(configContents);

        foreach (var (source, content) in configContents)
        {
            if (string.IsNullOrEmpty(content))
                continue;
            // Public summary label: bare filename only — never the scanned-pack
            // absolute path, which embeds the user's Windows username.
            string file = source[(source.LastIndexOfAny(['/', '\\']) + 1)..];

            // Multi-line bodies too: ConfigBindParser.Statements splits whole statements.
            foreach (var (words, text) in ConfigBindParser.Statements(content))
            {
                // Both forms need at least three words, because words[2] is taken as the body.
                bool isAlias = words.Count >= 3 &&
                    words[0].Equals("alias", StringComparison.OrdinalIgnoreCase);
                bool isBind = words.Count >= 3 &&
                    words[0].Equals("bind", StringComparison.OrdinalIgnoreCase);
                // Owner for the re-entry test: the alias being defined.
                string? owner = isAlias ? words[1] : null;
                // alias NAME "body" / bind KEY "body" → body = 3rd arg.
                string body = (isAlias || isBind)
                    ? words[2]
                    : string.Join(" ", words);

                string? loopReason = ClassifyMacroLoopBody(body, owner, aliases);
                if (loopReason != null)
                    findings.Add($"{file}: {text.Trim()} [{loopReason}]");
            }
        }

        return findings;
    }

    private const string SpecialTrampoline = "_special";
    private const int OscillationAlternations = 3;

    private static string? ClassifyMacroLoopBody(
        string body,
        string? owner,
        IReadOnlyDictionary<string, string> aliases)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        // A statement in the body that redefines the `_special` alias.
        foreach (var stmt in ConfigBindParser.SplitStatements(body))
        {
            var sw = ConfigBindParser.Tokenize(stmt);
            if (sw.Count >= 3
                && sw[0].Equals("alias", StringComparison.OrdinalIgnoreCase)
                && sw[1].Equals(SpecialTrampoline, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(sw[2]))
            {
                return "re-arms _special (engine re-entry)";
            }
        }

        var words = ConfigBindParser.Words(ConfigBindParser.Tokenize(body));
        // Without a wait there is no loop timing, so sign changes alone never count.
        if (!ConfigBindParser.HasWord(words, "wait"))
            return null;   // no loop timing without wait

        // Alternations are counted per ± game toggle: each sign change adds one.
        var last = new Dictionary<string, (char Sign, int Alt)>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in words)
        {
            if (w.Length < 2)
                continue;
            char c = w[0];
            if (c != '+' && c != '-')
                continue;
            string bare = w[1..];
            if (!PlusMinusGameActions.Contains(bare))
                continue;
            if (last.TryGetValue(bare, out var prev))
                last[bare] = c == prev.Sign ? prev : (c, prev.Alt + 1);
            else
                last[bare] = (c, 0);
        }

        if (last.Count == 0)
            return null;
        // Ties in the count are resolved by the dictionary's order.
        var dominant = last.OrderByDescending(kv => kv.Value.Alt).First();
        if (dominant.Value.Alt == 0)
            return null;

        if (dominant.Value.Alt >= OscillationAlternations)
            return $"±{dominant.Key} alternates {dominant.Value.Alt}x across wait";

        // One or two flips only count when something in the body re-enters the sequence.
        string? perp = FindPerpetuator(words, owner, aliases);
        if (perp != null)
            return "±" + dominant.Key + " across wait, re-entered via " + perp;
        return null;
    }

    // Tokens inside an alias body that re-enter a sequence.
    private static string? FindPerpetuator(
        IReadOnlyList<string> words,
        string? owner,
        IReadOnlyDictionary<string, string> aliases)
    {
        foreach (var w in words)
        {
            // The word "special" matches in any case, while _special matches only exactly.
            if (w.Equals("special", StringComparison.OrdinalIgnoreCase))
                return w;
            if (w.Equals(SpecialTrampoline, StringComparison.Ordinal))
                return w;
            if (owner != null && w.Equals(owner, StringComparison.OrdinalIgnoreCase))
                return "self (" + owner + ")";
            // bare re-entry via a user alias whose chain names the owner (one level).
            if (owner != null && aliases.TryGetValue(w, out var exp)
                && ConfigBindParser.HasWord(
                    ConfigBindParser.Words(ConfigBindParser.Tokenize(exp)), owner))
                return w + " -> " + owner;
        }
        return null;
    }

    private static double? FindPitchSpeed(IReadOnlyDictionary<string, string> configContents)
    {
        double? minPitchSpeed = null;
        foreach (var (_, content) in configContents)
        {
            if (string.IsNullOrEmpty(content))
                continue;
            foreach (var raw in content.Split('\n'))
            {
                var toks = ConfigBindParser.Tokenize(ConfigBindParser.StripComment(raw));
                if (toks.Count >= 2
                    && toks[0].Equals("cl_pitchspeed", StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(toks[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                {
                    // Track the SMALLEST value seen.
                    if (minPitchSpeed is null || v < minPitchSpeed.Value)
                        minPitchSpeed = v;
                }
            }
        }
        return minPitchSpeed;
    }

    // ─────────────────────── grid quantum ───────────────────────

    /// <summary>Polling quanta the grid fit considers (ms), coarsest first.</summary>
    private static readonly double[] CandidatePeriodsMs = { 16.0, 8.0, 4.0, 2.0, 1.0 };

    /// <summary>Minimum phase concentration for a quantum, and the minimum gap count
    /// before a fit is attempted.</summary>
    public const double QuantumConcentrationThreshold = 0.9;
    public const int MinGapsForQuantum = 200;
    // The gaps must also span at least this many distinct integer multiples of the period.
    private const int MinDistinctMultiples = 3;

    /// <summary>Gaps between consecutive non-repeat events, limited to
    /// [<paramref name="minMs"/>, <paramref name="maxMs"/>]. Gaps that form an opposing
    /// movement reversal are left out.</summary>
    public static IEnumerable<double> GridGaps(
        IReadOnlyList<InputEvent> events,
        IReadOnlyDictionary<int, MovementKeyResolver.Direction>? movement = null,
        double minMs = 0.3, double maxMs = 60.0)
    {
        InputEvent? prev = null;
        foreach (var e in events)
        {
            if (e.IsRepeat)
                continue;
            if (prev is { } p)
            {
                var gap = e.TimestampMs - p.TimestampMs;
                // Repeat events are dropped before gaps are measured, so a gap always spans two
                // non-repeat events, even when repeats sit between them.
                if (gap >= minMs && gap <= maxMs && !IsOpposingReversal(p, e, movement))
                    yield return gap;
            }
            prev = e;
        }
    }

    private static bool IsOpposingReversal(
        InputEvent prev, InputEvent cur,
        IReadOnlyDictionary<int, MovementKeyResolver.Direction>? movement)
    {
        return movement != null
               && !prev.IsKeyDown && cur.IsKeyDown
               && movement.TryGetValue(prev.VirtualKey, out var dPrev)
               && movement.TryGetValue(cur.VirtualKey, out var dCur)
               && MovementKeyResolver.AreOpposing(dPrev, dCur);
    }

    /// <summary>Best candidate quantum (ms) for the event stream's gaps, or null.</summary>
    public static double? ComputePollQuantumMs(
        IReadOnlyList<InputEvent> events,
        IReadOnlyDictionary<int, MovementKeyResolver.Direction>? movement = null)
        => FitQuantumMs(GridGaps(events, movement).ToList());

    /// <summary>Core grid fit over raw gaps: the first candidate period whose phase
    /// concentration reaches <see cref="QuantumConcentrationThreshold"/> and whose gaps
    /// span <see cref="MinDistinctMultiples"/> distinct multiples.</summary>
    public static double? FitQuantumMs(IReadOnlyList<double> gapsMs)
    {
        // Below 200 gaps no quantum is fitted at all.
        if (gapsMs.Count < MinGapsForQuantum)
            return null;
        // Candidates are tried from coarsest to finest. Every multiple of 16 ms is also a multiple
        // of 8, 4, 2 and 1 ms, so trying the finer period first would always win and hide the
        // coarser one.
        foreach (var period in CandidatePeriodsMs)
        {
            if (PhaseConcentration(gapsMs, period) >= QuantumConcentrationThreshold
                && SpansDistinctMultiples(gapsMs, period))
                return period;
        }
        return null;
    }

    private static bool SpansDistinctMultiples(IReadOnlyList<double> gapsMs, double periodMs)
    {
        var ticks = new HashSet<long>();
        foreach (var g in gapsMs)
        {
            // Gaps that all sit near one multiple, such as 8 ms gaps against a 4 ms period, are
            // refused. Gaps of 4, 8 and 12 ms reach three multiples and pass.
            ticks.Add((long)Math.Round(g / periodMs));
            if (ticks.Count >= MinDistinctMultiples)
                return true;
        }
        return false;
    }

    /// <summary>Rayleigh concentration of gaps mod one quantum: 0 = uniform (unquantized),
    /// →1 = every gap phase-locked to one poller's tick.</summary>
    public static double PhaseConcentration(IReadOnlyList<double> gapsMs, double periodMs)
    {
        if (gapsMs.Count == 0 || periodMs <= 0)
            return 0;
        double sumCos = 0;
        double sumSin = 0;
        foreach (var g in gapsMs)
        {
            // Each gap is mapped to its phase angle within the period. Gaps of 8 and 16 ms both
            // fall at angle 0 for a 4 ms period, and the concentration is 1.0.
            double angle = 2 * Math.PI * (g / periodMs);
            sumCos += Math.Cos(angle);
            sumSin += Math.Sin(angle);
        }
        return Math.Sqrt(sumCos * sumCos + sumSin * sumSin) / gapsMs.Count;
    }
}
