using System.Text.RegularExpressions;

namespace ZalvaDex.Core.Services;

public static class CheatSignatureDatabase
{
    // Keep in sync with ZalvaDexDetector.SuspiciousNames — add names to
    // BOTH lists when introducing a new generic cheat keyword match (e.g. the
    // bare "esp" pattern added in 0.1.9.2 closed a false-negative gap against
    // "ESP.exe"-style ESP/wallhack cheats).
    static readonly string[] SuspiciousNamePatterns =
    [
        "aimbot", "wallhack", "esp", "cheatengine",
        "cheat engine", "artmoney", "gamehack", "injector",
    ];

    // Compiled once — this runs per process, twice (in Core's scan and again
    // in the Windows client's ScanHelpers), on a ~10-second loop.
    static readonly Regex[] SuspiciousNameRegexes = SuspiciousNamePatterns
        .Select(p => new Regex(@"\b" + Regex.Escape(p) + @"\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled))
        .ToArray();

    /// <summary>
    /// Hashes are matched case-insensitively, so uppercase and lowercase hex lists both work.
    /// </summary>
    static readonly HashSet<string> KnownCheatHashes = new(StringComparer.OrdinalIgnoreCase);

    public static void LoadSignatures(string filePath)
    {
        LoadInto(filePath, KnownCheatHashes);
    }

    /// <summary>Known-bad driver hashes, delivered the same way. 0.7.8.0.</summary>
    public static void LoadDriverSignatures(string filePath) =>
        LoadInto(filePath, KnownBadDriverHashes);

    static readonly HashSet<string> KnownBadDriverHashes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing file leaves the set unchanged. Loading again adds to the set and never clears it.
    /// </summary>
    static void LoadInto(string filePath, HashSet<string> target)
    {
        if (!File.Exists(filePath)) return;

        foreach (var line in File.ReadAllLines(filePath))
        {
            var trimmed = line.Trim();
            // Only 64-character lines are kept, which matches a SHA-256 hex string. Comments and
            // any other lengths are dropped without an error.
            if (trimmed is { Length: 64 } && !trimmed.StartsWith('#'))
                target.Add(trimmed);
        }
    }

    public static bool IsKnownBadDriverHash(string sha256) =>
        !string.IsNullOrEmpty(sha256) && KnownBadDriverHashes.Contains(sha256);

    public static bool IsKnownCheat(string sha256, string processName)
    {
        // An empty hash skips the hash lookup. The name check still runs.
        if (sha256.Length > 0 && KnownCheatHashes.Contains(sha256))
            return true;

        // The word boundaries stop "esp" from matching inside longer words, but "ESP.exe" still
        // matches.
        foreach (var rx in SuspiciousNameRegexes)
        {
            if (rx.IsMatch(processName))
                return true;
        }

        return false;
    }
}
