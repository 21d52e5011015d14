/*
 * Reports, for a fixed list of peripheral and remapping tools, whether each configuration path
 * exists and, if so, its file count, total size and latest write time. Scan expands "~" to the
 * user's home and produces one entry per target, in list order. ScanTarget handles a single path:
 * it treats a plain file as one file and enumerates a directory through SafeFileIngest.
 */
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Services.PeripheralParsers;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// macOS peripheral scanner service that checks configuration directories
/// of common peripheral and key-remapping software.
/// </summary>
public class MacPeripheralScannerService : IPeripheralScanner
{
    private static readonly (string Software, string Path)[] ScanTargets = new (string, string)[]
    {
        ("Corsair iCUE", "~/Library/Application Support/Corsair/CUE"),
        ("Logitech G Hub", "~/Library/Application Support/lghub"),
        ("Razer Synapse", "~/Library/Application Support/Razer/Synapse3"),
        ("SteelSeries GG", "~/Library/Application Support/SteelSeries"),
        ("Wooting Wootility", "~/Library/Application Support/wootility-lekker"),
        ("Karabiner-Elements", "~/.config/karabiner"),
    };

    public PeripheralScanResult Scan()
    {
        var result = new PeripheralScanResult { ScanTime = DateTime.UtcNow };
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        foreach (var (software, path) in ScanTargets)
        {
            // Replace swaps every "~", not just a leading one; each listed path has only the
            // leading tilde, so "~/.config/karabiner" becomes "<home>/.config/karabiner".
            var expandedPath = path.Replace("~", home);
            result.Entries.Add(ScanTarget(software, expandedPath));
        }

        return result;
    }

    internal static PeripheralEntry ScanTarget(string software, string path)
    {
        // When the path is neither a file nor a directory, the entry is returned as is, with
        // Exists false and no Status set here.
        var entry = new PeripheralEntry
        {
            Software = software,
            Path = path,
            Exists = false
        };

        try
        {
            if (File.Exists(path))
            {
                entry.Exists = true;
                entry.Status = "ok";
                entry.FileCount = 1;
                var fi = new FileInfo(path);
                entry.TotalSizeBytes = fi.Length;
                entry.LastModified = fi.LastWriteTimeUtc;
            }
            else if (Directory.Exists(path))
            {
                entry.Exists = true;
                entry.Status = "ok";

                // Hardened enumeration: symlinks inside the target are not
                // followed; the skipped ones are reported in the status detail.
                var files = SafeFileIngest.EnumerateFilesSafe(path, "*", out var skips)
                    .Select(f => new FileInfo(f))
                    .ToArray();

                entry.FileCount = files.Length;
                entry.TotalSizeBytes = files.Sum(fi => fi.Length);
                // Max throws on an empty sequence, so an empty directory gets null here, while Sum
                // simply yields 0.
                entry.LastModified = files.Length > 0 ? files.Max(fi => fi.LastWriteTimeUtc) : null;

                if (skips.Count > 0)
                {
                    entry.StatusDetail =
                        $"{skips.Count} symlink(s) not followed: " +
                        string.Join(", ", skips.Names);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception after Exists was set leaves Exists true and keeps any counts already
            // assigned, while Status and StatusDetail are overwritten by the mapped error.
            entry.Status = PeripheralScannerService.StatusFromException(ex);
            entry.StatusDetail = PeripheralScannerService.Describe(ex);
        }

        return entry;
    }
}
