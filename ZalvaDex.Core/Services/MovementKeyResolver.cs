using System.Text.RegularExpressions;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Resolves which Windows VK codes are actually bound to "move left/right" and
/// "move forward/back" for a session, from the player's own config rather than
/// from fixed WASD codes.
/// </summary>
/// <remarks>
/// An axis with no readable movement bind in the config keeps the default WASD
/// keys for that axis, so a missing bind is never read as "no movement keys".
/// </remarks>
public static class MovementKeyResolver
{
    /// <summary>
    /// Matches quoted or bare key and action at line start; only actions starting with '+' followed
    /// by letters are captured, and the search ignores case.
    /// </summary>
    private static readonly Regex BindLine = new(
        @"^\s*bind\s+""?(?<key>[^""\s]+)""?\s+""?(?<action>\+[a-z]+)""?",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Dictionary<string, Direction> ActionDirections = new(StringComparer.OrdinalIgnoreCase)
    {
        ["+moveleft"] = new Direction(Axis.Strafe, false),
        ["+moveright"] = new Direction(Axis.Strafe, true),
        ["+forward"] = new Direction(Axis.Forward, true),
        ["+back"] = new Direction(Axis.Forward, false),
    };

    private static readonly Dictionary<int, Direction> DefaultWasd = new()
    {
        ['A'] = new Direction(Axis.Strafe, false),
        ['D'] = new Direction(Axis.Strafe, true),
        ['W'] = new Direction(Axis.Forward, true),
        ['S'] = new Direction(Axis.Forward, false),
    };

    /// <summary>
    /// Maps a config key name to its Windows virtual-key code; null when the name
    /// is not recognised.
    /// </summary>
    public static int? VirtualKeyFor(string? keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName)) return null;
        var k = keyName.Trim().ToUpperInvariant();

        // Letters and digits map to their own uppercase code point, which is their VK code.
        if (k.Length == 1 && k[0] >= 'A' && k[0] <= 'Z') return k[0];
        if (k.Length == 1 && k[0] >= '0' && k[0] <= '9') return k[0];

        // OEM punctuation keys.
        switch (k)
        {
            case ";": return 186;
            case "=": return 187;
            case ",": return 188;
            case "-": return 189;
            case ".": return 190;
            case "/": return 191;
            case "`": return 192;
            case "[": return 219;
            case "\\": return 220;
            case "]": return 221;
            case "'": return 222;
        }

        // Only F1 to F12; F0, F13 and longer names fall through to the table below. F1 gives 112,
        // F12 gives 123.
        if (k.Length is >= 2 and <= 3 && k[0] == 'F' &&
            int.TryParse(k.AsSpan(1), out var f) &&
            f is >= 1 and <= 12)
        {
            return 112 + f - 1;
        }

        return k switch
        {
            "UPARROW" => 38,
            "DOWNARROW" => 40,
            "LEFTARROW" => 37,
            "RIGHTARROW" => 39,
            "SPACE" => 32,
            "CTRL" => 17,
            "SHIFT" => 16,
            "ALT" => 18,
            "TAB" => 9,
            "ENTER" or "KP_ENTER" => 13,
            "ESCAPE" => 27,
            "BACKSPACE" => 8,
            "CAPSLOCK" => 20,
            "PAUSE" => 19,
            "SEMICOLON" => 186,
            "INS" => 45,
            "DEL" => 46,
            "HOME" => 36,
            "END" => 35,
            "PGUP" => 33,
            "PGDN" => 34,
            "KP_INS" => 96,
            "KP_END" => 97,
            "KP_DOWNARROW" => 98,
            "KP_PGDN" => 99,
            "KP_LEFTARROW" => 100,
            "KP_5" => 101,
            "KP_RIGHTARROW" => 102,
            "KP_HOME" => 103,
            "KP_UPARROW" => 104,
            "KP_PGUP" => 105,
            "KP_STAR" or "KP_MULTIPLY" => 106,
            "KP_PLUS" => 107,
            "KP_MINUS" => 109,
            "KP_DEL" => 110,
            "KP_SLASH" => 111,
            _ => null,
        };
    }

    /// <summary>
    /// Key names that can be bound to movement but have no virtual-key code the
    /// client can report.
    /// </summary>
    private static readonly HashSet<string> UnobservableKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "MOUSE1", "MOUSE2", "MOUSE3", "MOUSE4", "MOUSE5",
        "MWHEELUP", "MWHEELDOWN",
    };

    /// <summary>True when a key name names an input we cannot report as <see cref="VirtualKeyFor"/>.</summary>
    public static bool IsUnobservableKey(string? keyName) =>
        !string.IsNullOrWhiteSpace(keyName) && UnobservableKeys.Contains(keyName.Trim());

    /// <summary>
    /// Maps each movement-bound VK code to its direction, from the session's config
    /// binds; axes with no readable bind fall back to WASD.
    /// </summary>
    public static IReadOnlyDictionary<int, Direction> Resolve(SessionData? session)
    {
        var map = new Dictionary<int, Direction>();
        var boundAxes = new HashSet<Axis>();

        // Across all config texts, a later bind of the same key overwrites the earlier direction.
        foreach (var text in ConfigTexts(session))
        {
            foreach (Match match in BindLine.Matches(text))
            {
                if (!ActionDirections.TryGetValue(match.Groups["action"].Value, out var direction))
                    continue;
                // Binds whose key has no VK code are skipped and do not mark the axis as bound, so
                // that axis keeps its WASD defaults.
                if (VirtualKeyFor(match.Groups["key"].Value) is { } vk)
                {
                    map[vk] = direction;
                    boundAxes.Add(direction.Axis);
                }
            }
        }

        foreach (var (vk, direction) in DefaultWasd)
        {
            // Defaults are added only for axes with no readable bind, and never over a key already
            // bound to something.
            if (!boundAxes.Contains(direction.Axis) && !map.ContainsKey(vk))
                map[vk] = direction;
        }

        return map;
    }

    private static IEnumerable<string> ConfigTexts(SessionData? session)
    {
        if (session == null) yield break;
        foreach (var text in session.GameConfigContents.Values)
        {
            if (!string.IsNullOrEmpty(text))
                yield return text;
        }
    }

    /// <summary>
    /// Movement binds whose key cannot be reported as a VK code, as
    /// "key -> action" entries without duplicates.
    /// </summary>
    public static IReadOnlyList<string> UnobservableMovementBinds(SessionData? session)
    {
        var result = new List<string>();
        foreach (var text in ConfigTexts(session))
        {
            foreach (Match match in BindLine.Matches(text))
            {
                var action = match.Groups["action"].Value;
                if (!ActionDirections.ContainsKey(action)) continue;

                var key = match.Groups["key"].Value;
                // Mouse and wheel keys are always listed; any other key is listed only when it has
                // no VK code.
                if (!IsUnobservableKey(key) && VirtualKeyFor(key).HasValue) continue;

                var entry = key.Trim() + " -> " + action.ToLowerInvariant();
                // Linear Contains keeps first-seen order; lists are small.
                if (!result.Contains(entry, StringComparer.OrdinalIgnoreCase))
                    result.Add(entry);
            }
        }
        return result;
    }

    /// <summary>True when the resolved movement keys differ from plain WASD.</summary>
    public static bool RebindsMovement(SessionData? session)
    {
        var map = Resolve(session);
        // Any extra bound key, a missing default, or a default with a different direction counts
        // as a rebind.
        return map.Count != DefaultWasd.Count ||
               DefaultWasd.Any(d => !map.TryGetValue(d.Key, out var direction) || direction != d.Value);
    }

    /// <summary>True when both directions lie on the same axis with opposite senses.</summary>
    public static bool AreOpposing(Direction a, Direction b) =>
        a.Axis == b.Axis && a.Positive != b.Positive;

    /// <summary>Axis of a movement action.</summary>
    public enum Axis
    {
        Strafe = 0,
        Forward = 1,
    }

    /// <summary>A movement direction: which axis, and which sense along it.</summary>
    public readonly record struct Direction(Axis Axis, bool Positive);
}
