using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Config-persistence detector: flags mouse-wheel binds that trigger a
/// pulse-attack / pulse-crouch action, either directly or through an alias.
/// An unbind of the same wheel key in the same file clears the bind.
///
/// Classifies only: returns findings; callers persist/log/report them.
/// Scans every .cfg under dod/ and follows exec references that stay inside
/// the dod directory.
///
/// SCAN COVERAGE: unresolved roots, failed enumeration, unreadable files and
/// an exhausted file-read budget are recorded on the result.
/// </summary>
public static class ConfigBindSecurityScanner
{
    // Wheelup/wheeldown only.
    private static readonly HashSet<string> WheelKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "mwheelup",
        "mwheeldown"
    };

    // Press halves of the pulse patterns. Release-only halves (-attack,
    // -duck, et al.) never match.
    private static readonly HashSet<string> BannedActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "+attack",
        "+duck"
    };

    private const int AliasDepth = 6;

    public static List<ConfigBindFinding> Scan()
    {
        // Coverage is dropped here, so an empty list cannot be told apart from an incomplete
        // sweep; use ScanDetailed when that matters.
        return ScanDetailed().Findings;
    }

    /// <summary>
    /// Directory-injectable seam for tests.
    /// </summary>
    internal static List<ConfigBindFinding> Scan(string root)
    {
        return ScanDetailed(root).Findings;
    }

    /// <summary>
    /// Default-path scan with coverage statistics. An unresolved dod root is
    /// reported in the coverage detail.
    /// </summary>
    public static ConfigBindScanResult ScanDetailed()
    {
        var dodRoot = GameConfigScanner.FindDodDirectory();
        if (dodRoot is null)
            return new() { CoverageDetail = "dod root not resolved" };
        return ScanDetailed(dodRoot);
    }

    internal static ConfigBindScanResult ScanDetailed(string root)
    {
        var result = new ConfigBindScanResult { Root = root };
        // RootResolved stays false, which keeps FullyCovered false.
        if (!Directory.Exists(root))
        {
            result.CoverageDetail = "dod root does not exist";
            return result;
        }
        result.RootResolved = true;

        string[] files;
        try
        {
            files = Directory.GetFiles(root, "*.cfg", CfgWalk);
        }
        catch (Exception ex)
        {
            result.EnumerationFailed = true;
            // Only the exception type name is recorded, not its message.
            result.CoverageDetail = "cfg enumeration failed: " + ex.GetType().Name;
            return result;
        }
        result.FilesEnumerated = files.Length;
        ScanFiles(root, files, null, int.MaxValue, result);
        return result;
    }

    /// <summary>
    /// Scans the given files and every contained cfg they exec. The optional
    /// seed text replaces the contents of the first file, and reading stops
    /// once the file-read budget is exhausted.
    /// </summary>
    internal static List<ConfigBindFinding> ScanFiles(string root, IEnumerable<string> files)
        => ScanFiles(root, files, null, int.MaxValue, out _);

    internal static List<ConfigBindFinding> ScanFiles(string root, IEnumerable<string> files,
        string? seedText, int maxFilesRead, out bool truncated)
    {
        var result = new ConfigBindScanResult { Root = root, RootResolved = true };
        ScanFiles(root, files, seedText, maxFilesRead, result);
        truncated = result.Truncated;
        return result.Findings;
    }

    internal static void ScanFiles(string root, IEnumerable<string> files, string? seedText,
        int maxFilesRead, ConfigBindScanResult result)
    {
        var findings = result.Findings;
        // Trailing separators are trimmed so that root + separator forms exactly one prefix. For
        // example, "C:\game\dod\" becomes "C:\game\dod", and "C:\game\dod2\x.cfg" then fails the
        // prefix test.
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        string? seed = null;
        foreach (var f in files)
        {
            var full = SafeFullPath(f);
            if (full is null)
                continue;
            // Only the first usable path receives seedText; files whose path cannot be resolved
            // are skipped and cannot become the seed.
            seed ??= full;
            queue.Enqueue(full);
        }

        int filesRead = 0;
        while (queue.Count > 0)
        {
            // The budget is tested before the visited check, so queued duplicates still count
            // toward Truncated.
            if (filesRead >= maxFilesRead)
            {
                result.Truncated = true;
                if (result.CoverageDetail is null)
                    result.CoverageDetail = $"file-read budget ({maxFilesRead}) exhausted with {queue.Count} unread";
                break;
            }
            var full = queue.Dequeue();
            // Paths compare case-insensitively, so exec cycles and repeated references read each
            // file once.
            if (!visited.Add(full))
                continue;

            string text;
            if (seedText is not null
                && full.Equals(seed, StringComparison.OrdinalIgnoreCase))
            {
                text = seedText;
            }
            else
            {
                try
                {
                    text = System.Text.Encoding.UTF8.GetString(SharedFileReader.ReadAllBytes(full));
                }
                catch
                {
                    // An unreadable file counts against coverage but not against the read budget.
                    result.UnreadableFiles++;
                    continue;
                }
            }
            filesRead++;

            // Aliases and unbinds are scoped to this one file; an unbind in another file does not
            // clear this bind.
            var (reports, unbinds) = ScanText(text);
            string display = DisplayName(rootFull, full);
            foreach (var report in reports)
            {
                if (unbinds.Contains(report.wheel))
                    continue; // an unbind of the same wheel key clears the bind
                findings.Add(new ConfigBindFinding
                {
                    File = display,
                    WheelKey = report.wheel,
                    BannedAction = report.action,
                    RawLine = report.line
                });
            }

            // follow exec references into contained cfgs; extension-less exec
            // gets .cfg appended (the engine's own rule)
            foreach (var reference in ExecRefs(text))
            {
                var resolved = ResolveExec(rootFull, reference);
                if (resolved is not null && !visited.Contains(resolved))
                    queue.Enqueue(resolved);
            }
        }
        // This adds rather than assigns, so counts accumulate if the same result is passed to
        // several calls.
        result.FilesRead += filesRead;
    }

    /// <summary>
    /// Resolves what each alias expands to, using the Core config parser.
    /// </summary>
    private static Dictionary<string, string> BuildAliases(string text)
    {
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ConfigBindParser.CollectAliases(text, aliases);

        // Level-expansion AFTER full collection (order independent).
        // Self-references are left literal.
        for (int level = 0; level < AliasDepth; level++)
        {
            foreach (var name in aliases.Keys.ToList())
            {
                var expanded = new List<string>();
                foreach (var statement in ConfigBindParser.SplitStatements(aliases[name]))
                {
                    var toks = ConfigBindParser.Tokenize(statement.Trim());
                    // A statement whose first token is another alias is replaced by that alias's
                    // whole body, so any arguments after the alias name are dropped.
                    if (toks.Count > 0
                        && !toks[0].Equals(name, StringComparison.OrdinalIgnoreCase)
                        && aliases.TryGetValue(toks[0], out var inner))
                    {
                        expanded.Add(inner);
                    }
                    else
                    {
                        expanded.Add(statement);
                    }
                }
                aliases[name] = string.Join(";", expanded);
            }
        }
        return aliases;
    }

    private static IEnumerable<string> BannedIn(string action,
        Dictionary<string, string> aliases)
    {
        var acts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var statement in ConfigBindParser.SplitStatements(action))
        {
            var toks = ConfigBindParser.Tokenize(statement.Trim());
            if (toks.Count == 0)
                continue;
            var cmd = toks[0];
            if (BannedActions.Contains(cmd))
            {
                acts.Add(cmd.ToLowerInvariant());
                continue;
            }
            // Only one alias level is inspected here; this relies on BuildAliases having already
            // flattened deeper chains.
            if (!aliases.TryGetValue(cmd, out var expansion))
                continue;
            foreach (var inner in ConfigBindParser.SplitStatements(expansion))
            {
                var itoks = ConfigBindParser.Tokenize(inner.Trim());
                if (itoks.Count > 0 && BannedActions.Contains(itoks[0]))
                    acts.Add(itoks[0].ToLowerInvariant());
            }
        }
        // A set, so "+attack;+attack" in one bind yields a single finding.
        return acts;
    }

    private static (List<(string wheel, string action, string line)> reports, HashSet<string> unbinds)
        ScanText(string text)
    {
        var aliases = BuildAliases(text);

        // collect first, flag at end, so the scan is order independent
        var binds = new List<(string wheel, string action, string line)>();
        var unbinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (toks, raw) in ConfigBindParser.Statements(text))
        {
            {
                var cmd = toks[0];
                if (cmd.Equals("unbind", StringComparison.OrdinalIgnoreCase)
                    && toks.Count >= 2 && WheelKeys.Contains(toks[1]))
                {
                    unbinds.Add(toks[1].ToLowerInvariant());
                }
                if (cmd.Equals("bind", StringComparison.OrdinalIgnoreCase)
                    && toks.Count >= 3)
                {
                    // Lowercased so that report.wheel matches the lowercased unbind entries.
                    string key = toks[1].ToLowerInvariant();
                    if (WheelKeys.Contains(key))
                    {
                        foreach (var act in BannedIn(toks[2], aliases))
                            binds.Add((key, act, raw));
                    }
                }
            }
        }
        return (binds, unbinds);
    }

    private static IEnumerable<string> ExecRefs(string text)
    {
        foreach (var (toks, _) in ConfigBindParser.Statements(text))
        {
            // Exec targets resolve against the dod root, not against the directory of the file
            // that runs them.
            if (toks.Count >= 2 && toks[0].Equals("exec", StringComparison.OrdinalIgnoreCase))
                yield return toks[1];
        }
    }

    /// <summary>
    /// Resolves an exec target strictly inside the dod containment: exists,
    /// full path prefixed by the dod root, appends .cfg when no extension
    /// (the engine's own rule).
    /// </summary>
    internal static string? ResolveExec(string rootFull, string reference)
    {
        // Backslashes are normalized before the extension test. "exec autoexec" becomes
        // "autoexec.cfg", and "exec foo.txt" becomes "foo.txt.cfg".
        var r = reference.Trim().Replace('\\', '/');
        if (r.Length == 0)
            return null;
        if (!r.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
            r += ".cfg";
        // Path.Combine would discard the root for a rooted path, so such paths are rejected before
        // combining.
        if (Path.IsPathRooted(r))
            return null; // never climb out of the containment via an absolute path

        string full;
        try
        {
            // GetFullPath collapses "..", so "../x.cfg" lands outside the root and fails the
            // prefix test below.
            full = Path.GetFullPath(Path.Combine(rootFull, r));
        }
        catch
        {
            return null;
        }

        var prefix = rootFull + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !full.Equals(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A missing target yields null, so it is never enqueued.
        return File.Exists(full) ? full : null;
    }

    private static string? SafeFullPath(string p)
    {
        try
        {
            return Path.GetFullPath(p);
        }
        catch
        {
            return null;
        }
    }

    private static string DisplayName(string rootFull, string full)
    {
        var prefix = rootFull + Path.DirectorySeparatorChar;
        // For example, "C:\game\dod\cfg\a.cfg" is shown as "cfg/a.cfg"; a file outside the root is
        // shown by its file name alone.
        var rel = full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? full[prefix.Length..]
            : Path.GetFileName(full);
        return rel.Replace('\\', '/');
    }

    // Recursive walk that skips inaccessible entries and reparse points.
    private static readonly EnumerationOptions CfgWalk = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };
}
