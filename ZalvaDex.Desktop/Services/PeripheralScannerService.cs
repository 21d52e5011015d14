using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Services.PeripheralParsers;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Scans peripheral software configuration directories used to store cheat-adjacent
/// settings (macro profiles, button bindings, remap scripts).
/// Reports paths present on the system with sizes and hashes, then hands the
/// entries to the peripheral parsers (mouse config, binding stores, hall-effect
/// keyboard detection) and inventories vendor stores.
/// Windows-focused — on other platforms the scan simply finds nothing because
/// the Windows-specific paths don’t exist there.
/// </summary>
public static class PeripheralScannerService
{
    /// <summary>
    /// Known peripheral config paths to scan, stored as
    /// (software, path, shallowInventory).
    /// <c>shallowInventory = true</c> enumerates only the directory root (not its
    /// subtree) and records a <c>shallow inventory (root only): N subdir(s), M file(s) [; subdirs: …]</c>
    /// summary in <see cref="PeripheralEntry.StatusDetail"/> — intended for opaque
    /// macro/profile stores whose subtrees can be very large (Wooting
    /// <c>wootility-lekker</c>, the Razer <c>RazerAppEngine</c>/<c>RzAppEngine</c> roots).
    /// </summary>
    internal static readonly (string Software, string Path, bool ShallowInventory)[] ScanTargets =
    [
        ("Corsair iCUE", @"%APPDATA%\Corsair\CUE\profiles", false),
        ("Corsair iCUE4", @"%APPDATA%\Corsair\CUE4\profiles", false),
        ("Corsair iCUE5", @"%APPDATA%\Corsair\CUE5\profiles", false),
        ("Logitech GHUB Scripts", @"%LOCALAPPDATA%\LGHUB\scripts", false),
        ("Logitech GHUB Settings DB", @"%LOCALAPPDATA%\LGHUB\settings.db", false),
        ("Razer Synapse 3", @"%LOCALAPPDATA%\Razer\Synapse3\Profiles", false),
        ("Razer candidate: AppEngine (LocalAppData)", @"%LOCALAPPDATA%\Razer\RazerAppEngine", true),
        ("Razer candidate: AppEngine Apps", @"%LOCALAPPDATA%\Razer\RazerAppEngine\User Data\Apps", true),
        ("Razer candidate: AppEngine Apps Synapse", @"%LOCALAPPDATA%\Razer\RazerAppEngine\User Data\Apps\Synapse", true),
        ("Razer candidate: RzAppEngine (LocalAppData)", @"%LOCALAPPDATA%\Razer\RzAppEngine", true),
        ("Razer candidate: RzAppEngine Apps", @"%LOCALAPPDATA%\Razer\RzAppEngine\User Data\Apps", true),
        ("HyperX candidate: NGENUITY (UWP LocalState)", @"%LOCALAPPDATA%\Packages\33C30B79.HyperXNGenuity_0a78dr3hq0pvt\LocalState", false),
        ("Wooting Wootility", @"%APPDATA%\wootility-lekker", true),
        ("Wooting Wootility (two-he)", @"%APPDATA%\wootility-two-he", true),
        ("SteelSeries GG", @"%PROGRAMDATA%\SteelSeries\GG\apps", false),
        ("SteelSeries Engine 3", @"%PROGRAMDATA%\SteelSeries\SteelSeries Engine 3", false),
    ];

    private const int MaxEnumeratedFiles = 5000;
    private const int MaxShallowSubdirs = 24;
    private const int MaxShallowFiles = 64;

    public static PeripheralScanResult Scan()
    {
        var result = new PeripheralScanResult { ScanTime = DateTime.UtcNow };
        var scanErrors = new List<string>();

        foreach (var (software, rawPath, shallowInventory) in ScanTargets)
        {
            var expanded = Environment.ExpandEnvironmentVariables(rawPath);
            // Unset environment variables stay literal (%VAR%) after expansion, so that target
            // reports as absent or as an error rather than as found.
            var entry = ScanTarget(software, expanded, shallowInventory);

            // Record denied/error in the scan errors, never claim
            // "absent" when access was actually denied.
            if (entry.Status is "denied" or "error")
            {
                scanErrors.Add($"{software}: {entry.Status}" +
                    (entry.StatusDetail is not null ? $" ({entry.StatusDetail})" : ""));
            }

            result.Entries.Add(entry);
        }

        // Mouse config parse — reuses the existing entries (no second pass).
        try
        {
            // Each parser step has its own try, so one failing parser adds to scanErrors without
            // dropping the others' results.
            result.MouseConfig = PeripheralParserRegistry.TryParseFirst(result.Entries);
        }
        catch (Exception ex)
        {
            scanErrors.Add("mouse_config_parse: error (" + Describe(ex) + ")");
        }

        try
        {
            result.BindingStores = PeripheralParserRegistry.ExtractBindings(result.Entries);
        }
        catch (Exception ex)
        {
            scanErrors.Add("binding_extract: error (" + Describe(ex) + ")");
        }

        try
        {
            var heEvidence = PeripheralParserRegistry.DetectHallEffectKeyboard(result.Entries);
            if (heEvidence is not null)
            {
                result.RapidTriggerKeyboardDetected = true;
                result.RapidTriggerKeyboardDetail = heEvidence;
            }
        }
        catch (Exception ex)
        {
            scanErrors.Add("he_detect: error (" + Describe(ex) + ")");
        }

        try
        {
            result.StoreInventories = VendorStoreInventoryService.InventoryAll();
        }
        catch (Exception ex)
        {
            scanErrors.Add("store_inventory: error (" + Describe(ex) + ")");
        }

        // Any denied entry outranks every other error, so a denial is never hidden as a generic
        // partial_error.
        result.ScanStatus = result.Entries.Any(e => e.Status == "denied")
            ? "partial_denied"
            : scanErrors.Count > 0 ? "partial_error" : "success";
        if (scanErrors.Count > 0)
        {
            result.ScanError = string.Join("; ", scanErrors);
        }

        return result;
    }

    internal static PeripheralEntry ScanTarget(string software, string path, bool shallowInventory = false)
    {
        var entry = new PeripheralEntry
        {
            Software = software,
            Path = path,
            Exists = false,
        };

        try
        {
            // A single file, such as settings.db, gets a FileCount of 1 and a bare hash with no
            // "name:" prefix.
            if (File.Exists(path))
            {
                entry.Exists = true;
                entry.FileCount = 1;
                var info = new FileInfo(path);
                entry.TotalSizeBytes = info.Length;
                entry.LastModified = info.LastWriteTimeUtc;
                entry.FileHashes.Add(HashFile(path));
                entry.Status = "ok";
            }
            else if (Directory.Exists(path) && shallowInventory)
            {
                entry.Exists = true;
                entry.Status = "ok";
                ScanShallow(path, entry);
            }
            else if (Directory.Exists(path))
            {
                entry.Exists = true;
                entry.Status = "ok";
                // The listing is capped at 5000 files; the count, size and mtime then describe
                // only the files that were listed.
                var (filesArray, truncated) = SafeFileIngest.EnumerateFilesBounded(
                    path, "*", MaxEnumeratedFiles);
                var files = filesArray.Select(f => new FileInfo(f)).ToArray();
                entry.FileCount = files.Length;
                entry.TotalSizeBytes = files.Sum(fi => fi.Length);
                entry.LastModified = files.Length > 0
                    ? files.Max(fi => fi.LastWriteTimeUtc)
                    : (DateTime?)null;

                // Zero files can also mean an enumeration that skipped entries it could not reach,
                // so an unfiltered probe decides between ok and denied/error.
                if (files.Length == 0)
                {
                    // Empty existing directory — distinguish live-but-empty from
                    // an exists() that was not a real proof of access.
                    // Probe with a direct enumeration we fully own.
                    var (emptyStatus, emptyDetail) = ProbeEmptyDir(path);
                    entry.Status = emptyStatus;
                    entry.StatusDetail = emptyDetail;
                }

                var hashDenied = 0;
                // Only the first 20 files are hashed; a denied read on one of those can still turn
                // the status to denied.
                foreach (var fi in files.Take(20))
                {
                    try
                    {
                        entry.FileHashes.Add(fi.Name + ":" + HashFile(fi.FullName));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        entry.FileHashes.Add(fi.Name + ":unreadable-denied");
                        hashDenied++;
                    }
                    catch
                    {
                        entry.FileHashes.Add(fi.Name + ":unreadable");
                    }
                }

                // Denied takes priority over the truncation note, so StatusDetail shows only the
                // deny count here.
                if (hashDenied > 0)
                {
                    // A non-empty dir with deny-read entries must surface as
                    // denied, not "ok".
                    entry.Status = "denied";
                    entry.StatusDetail = $"{hashDenied} file(s) deny-read";
                }
                else if (truncated)
                {
                    entry.StatusDetail = $"listing truncated at {MaxEnumeratedFiles} files";
                }
            }
            else
            {
                ClassifyMissingPath(path, entry);
            }
        }
        catch (Exception ex)
        {
            entry.Status = StatusFromException(ex);
            entry.StatusDetail = Describe(ex);
        }

        return entry;
    }

    /// <summary>
    /// Root-only opaque-store inventory (macro/profile blobs): enumerate the
    /// target directory's immediate children; NO recursion into subdirs —
    /// metadata (child dir names, counts, sizes, mtime) is the report. Only the
    /// first 64 root files are inspected and the first 20 of those hashed, so a
    /// huge subtree can never block the scan.
    /// </summary>
    private static void ScanShallow(string path, PeripheralEntry entry)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        // Either root listing may still fail; degrade to empty instead of crashing.
        string[] childDirs;
        try
        {
            childDirs = Directory.GetDirectories(path, "*", options);
        }
        catch
        {
            childDirs = [];
        }
        string[] childFilesAll;
        try
        {
            childFilesAll = Directory.GetFiles(path, "*", options);
        }
        catch
        {
            childFilesAll = [];
        }
        // Only the first 64 root files feed the counts and hashes; the summary still reports the
        // full childFilesAll count.
        var childFiles = childFilesAll
            .Take(MaxShallowFiles)
            .Select(f =>
            {
                try { return new FileInfo(f); }
                catch { return null; }
            })
            .Where(fi => fi is not null)
            .Select(fi => fi!)
            .ToArray();

        entry.FileCount = childFiles.Length;
        entry.TotalSizeBytes = childFiles.Sum(fi =>
        {
            try { return fi.Length; } catch { return 0L; }
        });
        // A file whose mtime cannot be read counts as DateTime.MinValue, so it never wins the Max.
        entry.LastModified = childFiles.Length > 0
            ? childFiles.Max(fi =>
            {
                try { return fi.LastWriteTimeUtc; } catch { return DateTime.MinValue; }
            })
            : (DateTime?)null;

        // This checks the uncapped arrays, so a root with files that all failed FileInfo is not
        // treated as empty.
        if (childDirs.Length == 0 && childFilesAll.Length == 0)
        {
            var (emptyStatus, emptyDetail) = ProbeEmptyDir(path);
            entry.Status = emptyStatus;
            entry.StatusDetail = emptyDetail ?? "shallow inventory: root is empty";
            // A denied or error probe stops here so the empty note does not overwrite its detail.
            if (emptyStatus != "ok")
            {
                return;
            }
        }

        var rootHashDenied = 0;
        foreach (var fi in childFiles.Take(20))
        {
            try
            {
                entry.FileHashes.Add(fi.Name + ":" + HashFile(fi.FullName));
            }
            catch (UnauthorizedAccessException)
            {
                entry.FileHashes.Add(fi.Name + ":unreadable-denied");
                rootHashDenied++;
            }
            catch
            {
                entry.FileHashes.Add(fi.Name + ":unreadable");
            }
        }

        var sampleDirs = childDirs
            .Take(MaxShallowSubdirs)
            .Select(Path.GetFileName)
            .ToArray();
        // Example: 30 subdirs and 100 files give "30 subdir(s), 100 file(s); subdirs: " followed
        // by 24 names and ", …".
        var summary = $"shallow inventory (root only): {childDirs.Length} subdir(s), {childFilesAll.Length} file(s)"
            + (sampleDirs.Length > 0 ? "; subdirs: " + string.Join(", ", sampleDirs) : "")
            + (childDirs.Length > sampleDirs.Length ? ", …" : "");

        if (rootHashDenied > 0)
        {
            entry.Status = "denied";
            entry.StatusDetail = $"{rootHashDenied} file(s) deny-read; {summary}";
            return;
        }

        entry.StatusDetail = summary;
    }

    /// <summary>
    /// Decide what a non-existent/access-failed path really means. File.Exists and
    /// Directory.Exists both return false when we are NOT ALLOWED to open the path.
    /// </summary>
    private static void ClassifyMissingPath(string path, PeripheralEntry entry)
    {
        // Reaching this point means neither Exists call saw the path, which can also happen when
        // access is refused, so the attributes probe tells absent apart from refused.
        try
        {
            // GetAttributes also walks ancestor ACLs — a rejection on an ancestor
            // must not be reported as a clean "absent."
            File.GetAttributes(path);
            // Neither Exists helper found it, yet metadata read succeeded.
            // Do not invent readability from one probe.
            entry.Status = "error";
            entry.StatusDetail = "attributes readable but existence probe failed";
        }
        catch (FileNotFoundException)
        {
            entry.Status = "absent";
        }
        catch (DirectoryNotFoundException)
        {
            entry.Status = "absent";
        }
        catch (Exception ex)
        {
            entry.Status = StatusFromException(ex);
            entry.StatusDetail = Describe(ex);
        }
    }

    /// <summary>
    /// Resolve a directory that exists but yielded zero entries in the normal
    /// enumeration. Returns ok only after a fresh enumeration under this token,
    /// denied/error on any rejection.
    /// </summary>
    private static (string Status, string? Detail) ProbeEmptyDir(string path)
    {
        try
        {
            // Only the first MoveNext is needed, since an access denial surfaces there; an empty
            // result still counts as ok.
            using var en = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            en.MoveNext();
            return ("ok", null);
        }
        catch (Exception ex)
        {
            return (StatusFromException(ex), Describe(ex));
        }
    }

    /// <summary>
    /// Only access-type exceptions map to denied; anything else, including I/O errors, is reported
    /// as error.
    /// </summary>
    internal static string StatusFromException(Exception ex) =>
        ex is UnauthorizedAccessException or System.Security.SecurityException
            ? "denied"
            : "error";

    /// <summary>Exception type name + message.</summary>
    internal static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    private static string HashFile(string path)
    {
        // Peripheral config files should be small (KB–MB). Skip huge files —
        // this scan only records hashes, never file contents.
        try
        {
            var info = new FileInfo(path);
            // 104_857_600 bytes is 100 MiB; larger files get a marker in place of a hash, so the
            // scan time stays bounded.
            if (info.Length > 104_857_600L)
            {
                return "skipped-too-large";
            }
        }
        catch
        {
            return "skipped-stat-failed";
        }

        return SharedFileReader.HashSha256(path);
    }
}
