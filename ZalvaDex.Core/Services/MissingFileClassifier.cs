using System.Linq;
using System.Reflection;

using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Triage for the "STILL MISSING" bucket.
///
/// A missing path falls into one of three classes:
///
/// <list type="bullet">
///   <item><see cref="ExpectedAbsent"/> — neither a stock path nor a known dead manifest entry.</item>
///   <item><see cref="DeadManifestEntry"/> — listed in the manifest but known to be absent from every install.
///     It is never held against the player.</item>
///   <item><see cref="MissingStockFile"/> — the path is part of the stock game file list.</item>
/// </list>
///
/// Dead entries take precedence over the other two classes.
/// </summary>
public static class MissingFileClassifier
{
    /// <summary>
    /// Manifest entries known to be absent from every install.
    /// Add a path here only when it has been checked against the whole install.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownDeadManifestEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "models/p_bar.mdl",
        "models/p_mp44.mdl",
    };

    /// <summary>
    /// Built on first read of StockPaths and cached for the process; a failed or empty load stays
    /// empty until restart.
    /// </summary>
    private static readonly System.Lazy<IReadOnlySet<string>> _stockPaths = new(LoadStockPaths);

    /// <summary>Test seam. Null in product code; the lazy load runs.</summary>
    internal static IReadOnlySet<string>? StockPathsOverride;

    /// <summary>
    /// Every relative path in the embedded stock file list, loaded once.
    /// </summary>
    public static IReadOnlySet<string> StockPaths => StockPathsOverride ?? _stockPaths.Value;

    /// <summary>False if the resource failed to load or was empty, so a missing list reads as "no stock paths".</summary>
    public static bool StockListAvailable => StockPaths.Count > 0;

    private static IReadOnlySet<string> LoadStockPaths()
    {
        // Case-insensitive to match the dead-entry set, so "Models/X.mdl" and "models/x.mdl" count
        // as one path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var asm = typeof(MissingFileClassifier).Assembly;
            // Matched by suffix because the resource name carries the assembly's namespace prefix;
            // the first match wins if several end the same way.
            var resource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("dod-depot31-stock-paths.txt", StringComparison.OrdinalIgnoreCase));
            if (resource is null)
                return paths;

            using var stream = asm.GetManifestResourceStream(resource);
            if (stream is null)
                return paths;
            using var reader = new StreamReader(stream);
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                var p = line.Trim();
                // Trim runs first, so an indented "#" line is still skipped.
                if (p.Length == 0 || p[0] == '#') // blank line or comment
                    continue;
                // Backslashes become forward slashes so list entries compare equal to normalized
                // lookups.
                paths.Add(Normalize(p));
            }
        }
        catch
        {
            // Any read failure yields an empty set, which StockListAvailable reports as false,
            // rather than a partial list.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        return paths;
    }

    /// <summary>
    /// Only slashes and outer whitespace change; case is left to the set comparers.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').Trim();

    /// <summary>
    /// True when the path is in the stock file list.
    /// </summary>
    public static bool IsStockPath(string relativePath)
        => !string.IsNullOrWhiteSpace(relativePath) && StockPaths.Contains(Normalize(relativePath));

    /// <summary>True only for paths listed in <see cref="KnownDeadManifestEntries"/>.</summary>
    public static bool IsDeadManifestEntry(string relativePath)
        => !string.IsNullOrWhiteSpace(relativePath) && KnownDeadManifestEntries.Contains(Normalize(relativePath));

    /// <summary>The three classes a "missing" path can be. Dead entries win over the other two tests.</summary>
    public static string Classify(string? relativePath)
    {
        // A null path fails both tests through IsNullOrWhiteSpace and falls through to
        // ExpectedAbsent.
        if (IsDeadManifestEntry(relativePath!))
            return DeadManifestEntry;

        // With no stock list loaded, every non-dead path lands in ExpectedAbsent.
        return IsStockPath(relativePath!) ? MissingStockFile : ExpectedAbsent;
    }

    /// <summary>Convenience for call sites already holding a <see cref="MissingFile"/>.</summary>
    public static string Classify(MissingFile? file) => Classify(file?.RelativePath);

    /// <summary>A missing file that is neither a stock path nor a known dead manifest entry.</summary>
    public const string ExpectedAbsent = "expected_absent";

    /// <summary>
    /// The missing path is part of the stock game file list.
    /// </summary>
    public const string MissingStockFile = "missing_stock_file";

    /// <summary>A manifest entry known to be absent from every install. Never attributed to the player.</summary>
    public const string DeadManifestEntry = "dead_manifest_entry";

    /// <summary>
    /// Flag code for a missing stock file.
    /// </summary>
    public const string MissingStockFileFlagCode = MissingStockFile;

    /// <summary>Counts of a run's missing files per class, with the missing stock files themselves.</summary>
    public sealed record Breakdown(
        int ExpectedAbsentCount,
        int MissingStockCount,
        int DeadEntryCount,
        IReadOnlyList<MissingFile> MissingStock)
    {
        /// <summary>Total missing files the breakdown describes.</summary>
        public int Total => ExpectedAbsentCount + MissingStockCount + DeadEntryCount;
    }

    /// <summary>Splits a run's missing files into the three classes.</summary>
    public static Breakdown Summarize(IEnumerable<MissingFile>? missing)
    {
        int expected = 0, stock = 0, dead = 0;
        var missingStock = new List<MissingFile>();
        foreach (var f in missing ?? Enumerable.Empty<MissingFile>())
        {
            // A null element classifies as ExpectedAbsent and is counted, not skipped.
            switch (Classify(f))
            {
                case DeadManifestEntry:
                    dead++;
                    break;
                case MissingStockFile:
                    stock++;
                    // Only stock misses keep the file itself; the other classes are counts.
                    missingStock.Add(f);
                    break;
                default:
                    expected++;
                    break;
            }
        }

        // Total always equals the number of input items, nulls included.
        return new Breakdown(expected, stock, dead, missingStock);
    }

    /// <summary>Short category breakdown, first six names alphabetically with a rest count.</summary>
    public static string DescribeMissingStock(IReadOnlyList<MissingFile> missingStock)
    {
        if (missingStock.Count == 0)
            return "";

        // Biggest category first; equal counts fall back to Ordinal name so output is stable
        // between runs.
        var parts = missingStock.GroupBy(m => string.IsNullOrEmpty(m.Category) ? "uncategorized" : m.Category)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                var names = g.Select(m => m.RelativePath).OrderBy(p => p, StringComparer.Ordinal).ToList();
                var first = string.Join(", ", names.Take(6));
                // Example: 9 files shows six names then ", +3 more"; exactly 6 shows no suffix.
                return names.Count <= 6 ? $"{g.Key} ({names.Count}): {first}" : $"{g.Key} ({names.Count}): {first}, +{names.Count - 6} more";
            });
        return string.Join(" | ", parts);
    }

    /// <summary>Missing files for one manifest origin, with the maps that referenced them.</summary>
    public sealed record OriginCount(string Origin, int Count, IReadOnlyList<string> Maps)
    {
        /// <summary>True only for the .res origin, the one whose Maps list is shown.</summary>
        public bool IsMapReferenced => string.Equals(Origin, ".res", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing files grouped by manifest origin, largest first; ties in Ordinal name order.
    /// </summary>
    public static IReadOnlyList<OriginCount> SummarizeProvenance(IEnumerable<MissingFile>? missing)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var maps = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var m in missing ?? Enumerable.Empty<MissingFile>())
        {
            // Sanitise gets null for a null item, so null entries still count under whatever
            // origin it returns.
            var origin = ManifestProvenance.Sanitise(m?.Origin);
            counts[origin] = counts.GetValueOrDefault(origin) + 1;
            // Map names are collected for every origin, although DescribeProvenance shows them
            // only for .res.
            if (m?.ReferencedBy is { Count: > 0 } refs)
            {
                if (!maps.TryGetValue(origin, out var set))
                    maps[origin] = set = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var r in refs)
                    set.Add(ManifestProvenance.Sanitise(r));
            }
        }

        return counts
            .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new OriginCount(kv.Key, kv.Value, maps.TryGetValue(kv.Key, out var set) ? set.ToList() : (IReadOnlyList<string>)Array.Empty<string>()))
            .ToList();
    }

    /// <summary>
    /// Short per-manifest-origin breakdown, e.g. "origin 4 · .res 3 (maps: a, b, c)".
    /// </summary>
    public static string DescribeProvenance(IEnumerable<MissingFile>? missing)
    {
        var parts = SummarizeProvenance(missing).Select(o =>
        {
            // Maps name only the .res origin; every other count reads as a plain number.
            if (!o.IsMapReferenced || o.Maps.Count == 0)
                return $"{o.Origin} {o.Count}";
            var names = string.Join(", ", o.Maps.Take(4));
            // Example: 7 maps prints four names then ", +3 more".
            return o.Maps.Count <= 4 ? $"{o.Origin} {o.Count} (maps: {names})" : $"{o.Origin} {o.Count} (maps: {names}, +{o.Maps.Count - 4} more)";
        });
        return string.Join(" · ", parts);
    }
}
