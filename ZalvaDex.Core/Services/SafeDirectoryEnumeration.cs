/*
 * Lists files under a root recursively without following reparse points, and can also report which
 * reparse-point directories were left out. Every file listing uses the shared NoReparsePoints
 * options. The skip report comes from a separate second walk that starts after the listing
 * finishes. That walk covers the root and its non-reparse subdirectories and checks each one's
 * direct children for the reparse-point attribute.
 */
using System.IO;

namespace ZalvaDex.Core.Services;

internal static class SafeDirectoryEnumeration
{
    /// <summary>
    /// Limits only the Names list. Count still tallies every skipped reparse point, so a tree with
    /// 20 junctions reports Count 20 with 8 names.
    /// </summary>
    private const int MaxReportedSkipNames = 8;

    internal readonly record struct ReparseSkips(
        int Count,
        IReadOnlyList<string> Names);

    internal static string[] EnumerateFilesNoReparse(
        string root,
        string searchPattern = "*") =>
        Directory.GetFiles(root, searchPattern, NoReparsePoints);

    /// <summary>
    /// Returns truncated=true only when one more file existed beyond max. Exactly max files gives
    /// false, while max 0 with any file at all gives true.
    /// </summary>
    internal static (string[], bool) EnumerateFilesNoReparseBounded(
        string root,
        int max,
        out ReparseSkips skipped,
        string searchPattern = "*")
    {
        var files = new List<string>();
        var truncated = false;
        foreach (var file in Directory.EnumerateFiles(root, searchPattern, NoReparsePoints))
        {
            if (files.Count >= max)
            {
                truncated = true;
                break;
            }
            files.Add(file);
        }

        // The skip scan runs even when the listing stopped early, so the report covers the whole
        // tree, not just the files returned.
        skipped = FindSkippedReparsePoints(root);
        return (files.ToArray(), truncated);
    }

    internal static string[] EnumerateFilesNoReparse(
        string root,
        out ReparseSkips skipped,
        string searchPattern = "*")
    {
        var files = Directory.GetFiles(root, searchPattern, NoReparsePoints);
        skipped = FindSkippedReparsePoints(root);
        return files;
    }

    private static ReparseSkips FindSkippedReparsePoints(string root)
    {
        var directories = new List<string> { root };
        // If the root's subdirectories can't be listed, the scan still checks the root's direct
        // children.
        try { directories.AddRange(Directory.GetDirectories(root, "*", NoReparsePoints)); }
        catch { }

        var names = new List<string>();
        var count = 0;
        foreach (var directory in directories)
        {
            string[] children;
            try { children = Directory.GetDirectories(directory); }
            catch { continue; }

            foreach (var child in children)
            {
                // Children whose attributes can't be read are left out of the count rather than
                // failing the scan.
                try { if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) continue; }
                catch { continue; }
                count++;
                if (names.Count < MaxReportedSkipNames)
                    names.Add($"{Path.GetRelativePath(root, child).Replace('\\', '/')}/");
            }
        }

        return new ReparseSkips(count, names);
    }

    /// <summary>
    /// IgnoreInaccessible skips unreadable folders instead of throwing. AttributesToSkip drops
    /// reparse-point entries, so recursion never goes into them.
    /// </summary>
    internal static EnumerationOptions NoReparsePoints { get; } = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };
}
