using System.Security.Cryptography;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Inventory of the Chromium IndexedDB LevelDB stores of the Razer Synapse desktop hosts.
///
/// Captures file STRUCTURE (presence, sizes, modification times), hashes and raw content of
/// the small structural files (CURRENT / MANIFEST-*) only. Record files (.ldb/.log) are
/// counted, never read. No LevelDB parsing happens here.
/// </summary>
public static class VendorStoreInventoryService
{
    private const string OriginVendorToken = "razer";
    private const string OriginSuffix = ".indexeddb.leveldb";

    // Search roots for the two Synapse host install layouts.
    internal static readonly (string Software, string Root)[] InventoryRoots =
    {
        (
            "Razer Synapse 4 IndexedDB (RazerAppEngine)",
            @"%LOCALAPPDATA%\Razer\RazerAppEngine\User Data\Default\IndexedDB"
        ),
        (
            "Razer Synapse 4 IndexedDB (RzAppEngine)",
            @"%LOCALAPPDATA%\Razer\RzAppEngine\User Data\Default\IndexedDB"
        ),
    };

    // Caps on enumeration and capture. Only structural files are ever read, each under a
    // 64 KB cap and all together under a 256 KB whole-scan budget.
    private const int MaxStoresPerRoot = 4;
    private const int MaxOriginDirs = 512;
    private const int MaxStoreFiles = 1_024;
    private const int MaxStructuralFiles = 8;
    private const long MaxStructuralFileBytes = 64 * 1024;
    private const long MaxTotalCaptureBytes = 256 * 1024;

    private static readonly EnumerationOptions ShallowNoReparse = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    // Inventories every configured root, sharing one capture budget across them.
    public static List<VendorStoreInventory> InventoryAll()
    {
        var result = new List<VendorStoreInventory>();
        // One budget for all roots: bytes captured under the first root reduce what the second may
        // capture.
        var budget = new CaptureBudget();
        foreach (var (software, rootTemplate) in InventoryRoots)
        {
            var root = Environment.ExpandEnvironmentVariables(rootTemplate);
            result.AddRange(InventoryRoot(software, root, budget: budget));
        }

        return result;
    }

    // Internal seam: the file reader and the capture budget can be injected. Stores are
    // processed in name order, at most MaxStoresPerRoot of them.
    internal static List<VendorStoreInventory> InventoryRoot(
        string software, string root,
        Func<string, byte[]>? readBytes = null, CaptureBudget? budget = null)
    {
        budget ??= new CaptureBudget();
        var results = new List<VendorStoreInventory>();
        if (!Directory.Exists(root))
        {
            // Directory.Exists also returns false on access errors, so the root is probed again to
            // tell absent from unreadable.
            results.Add(ClassifyMissingRoot(software, root));
            return results;
        }

        var stores = new List<string>();
        var scanned = 0;
        var originListingTruncated = false;
        try
        {
            // EnumerateDirectories streams the listing, so a pathological directory count ends
            // at MaxOriginDirs instead of an unbounded enumeration.
            foreach (var dir in Directory.EnumerateDirectories(root, "*", ShallowNoReparse))
            {
                // Checked before counting, so exactly MaxOriginDirs directories are looked at and
                // the 513th sets the flag.
                if (scanned >= MaxOriginDirs)
                {
                    originListingTruncated = true;
                    break;
                }

                scanned++;
                if (IsVendorStore(Path.GetFileName(dir)))
                {
                    stores.Add(dir);
                }
            }
        }
        catch (Exception ex)
        {
            results.Add(new VendorStoreInventory
            {
                Software = software,
                SearchRoot = root,
                Status = PeripheralScannerService.StatusFromException(ex),
                StatusDetail = PeripheralScannerService.Describe(ex),
            });
            return results;
        }

        // Sorted after the capped listing, so with more than 512 origins the chosen stores depend
        // on enumeration order.
        stores.Sort((a, b) => string.Compare(
            Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase));
        if (stores.Count == 0)
        {
            // No Razer origin at all: reported as absent, with the truncation noted if the
            // origin listing was capped.
            results.Add(new VendorStoreInventory
            {
                Software = software,
                SearchRoot = root,
                Status = "absent",
                StatusDetail = $"IndexedDB root present with {scanned} origin dir(s); "
                    + "none is a Razer LevelDB store"
                    + (originListingTruncated
                        ? $"; origin listing truncated at {MaxOriginDirs} " +
                          "— absent is a FLOOR here, not a measurement"
                        : ""),
            });
            return results;
        }

        // Computed before Take, so every inventoried store records that others were skipped.
        var storeListingTruncated = stores.Count > MaxStoresPerRoot;
        foreach (var store in stores.Take(MaxStoresPerRoot))
        {
            VendorStoreInventory inventory = InventoryStore(software, root, store, readBytes, budget);
            if (storeListingTruncated)
            {
                inventory.StatusDetail = Join(inventory.StatusDetail,
                    $"{MaxStoresPerRoot} of {stores.Count} Razer store(s) inventoried " +
                    $"(cap {MaxStoresPerRoot})");
            }

            if (originListingTruncated)
            {
                inventory.StatusDetail = Join(inventory.StatusDetail,
                    $"origin listing truncated at {MaxOriginDirs}");
            }

            results.Add(inventory);
        }

        return results;
    }

    // Distinguishes a root that does not exist (absent) from one that cannot be probed.
    private static VendorStoreInventory ClassifyMissingRoot(string software, string root)
    {
        var inventory = new VendorStoreInventory { Software = software, SearchRoot = root };
        try
        {
            // Only reached when Directory.Exists said false; a successful attribute read means the
            // root is there but could not be probed as a directory.
            File.GetAttributes(root);
            // Attributes readable although the existence probe failed.
            inventory.Status = "error";
            inventory.StatusDetail = "attributes readable but existence probe failed";
        }
        // Both not-found exceptions mean the root is absent.
        catch (FileNotFoundException)
        {
            inventory.Status = "absent";
            inventory.StatusDetail = "IndexedDB root not present";
        }
        catch (DirectoryNotFoundException)
        {
            inventory.Status = "absent";
            inventory.StatusDetail = "IndexedDB root not present";
        }
        catch (Exception probeEx)
        {
            inventory.Status = PeripheralScannerService.StatusFromException(probeEx);
            inventory.StatusDetail = PeripheralScannerService.Describe(probeEx);
        }

        return inventory;
    }

    // Live probe of a store directory holding no files: distinguishes an accessible
    // directory from one whose listing fails.
    private static (string Status, string? Detail) ProbeEmptyStore(string path)
    {
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            // Only the first entry is pulled; listing errors surface on the first MoveNext.
            entries.MoveNext();
            return ("ok", null);
        }
        catch (Exception ex)
        {
            return (PeripheralScannerService.StatusFromException(ex), PeripheralScannerService.Describe(ex));
        }
    }

    internal static VendorStoreInventory InventoryStore(
        string software, string root, string storePath,
        Func<string, byte[]>? readBytes = null, CaptureBudget? budget = null)
    {
        budget ??= new CaptureBudget();
        readBytes ??= SharedFileReader.ReadAllBytes;
        var inventory = new VendorStoreInventory
        {
            Software = software,
            SearchRoot = root,
            Path = storePath,
            Status = "ok",
        };

        string[] files;
        try
        {
            // EnumerateFiles, NOT Directory.GetFiles: the latter materializes the whole listing
            // before any count cap can bound it. Take pulls one past the cap to learn
            // truncation.
            files = Directory.EnumerateFiles(storePath, "*", ShallowNoReparse)
                .Take(MaxStoreFiles + 1).ToArray();
        }
        catch (Exception ex)
        {
            inventory.Status = PeripheralScannerService.StatusFromException(ex);
            inventory.StatusDetail = PeripheralScannerService.Describe(ex);
            return inventory;
        }

        if (files.Length > MaxStoreFiles)
        {
            inventory.Truncated = true;
            files = files.Take(MaxStoreFiles).ToArray();
        }

        var statFailures = 0;
        DateTime? newest = null;
        long total = 0;
        foreach (var file in files)
        {
            try
            {
                var info = new FileInfo(file);
                // A file that vanishes or cannot be stat-ed is skipped, so the total is a floor.
                total += info.Length;
                if (newest is null || info.LastWriteTimeUtc > newest) newest = info.LastWriteTimeUtc;
            }
            catch
            {
                statFailures++;
            }
        }

        inventory.FileCount = files.Length;
        inventory.TotalSizeBytes = total;
        inventory.LastModified = newest;
        if (files.Length == 0)
        {
            // A store directory holding no files: its status comes from the live probe.
            var (probeStatus, probeDetail) = ProbeEmptyStore(storePath);
            inventory.Status = probeStatus;
            inventory.StatusDetail = Join(probeDetail, "store directory holds no files");
            return inventory;
        }

        // Structural files sorted by name so the capped subset is deterministic.
        string[] structural = files.Where(f => IsStructuralFile(Path.GetFileName(f)))
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
        inventory.StructuralFileCount = structural.Length;
        var denied = 0;
        foreach (var file in structural.Take(MaxStructuralFiles))
        {
            // Only files under the cap are captured, and each one can use up the shared budget.
            if (CaptureStructural(file, readBytes, inventory, budget) == "denied") denied++;
        }

        var details = new List<string>();
        if (inventory.Truncated)
            details.Add($"listing truncated at {MaxStoreFiles} files; counts are floors, not totals");
        if (statFailures > 0)
            details.Add($"{statFailures} file(s) could not be stat-ed; size is a floor");
        if (structural.Length == 0)
            details.Add("no CURRENT/MANIFEST-* present — directory is not a live LevelDB");
        else if (structural.Length > MaxStructuralFiles)
            details.Add($"{MaxStructuralFiles} of {structural.Length} structural file(s) captured " +
                $"(cap {MaxStructuralFiles})");
        // Reflects the shared budget, so a store can be flagged as exhausted when an earlier store
        // spent it.
        inventory.CaptureBudgetExhausted = budget.Exhausted;
        if (budget.Exhausted)
            details.Add($"{MaxTotalCaptureBytes / 1024} KB whole-scan capture budget spent; " +
                "later files carry size + hash only");
        if (denied > 0)
        {
            inventory.Status = "denied";
            details.Add($"{denied} structural file(s) deny-read");
        }

        details.Add("inventory only: record files (.ldb/.log) are counted, never read");
        inventory.StatusDetail = Join(inventory.StatusDetail, string.Join("; ", details));
        return inventory;
    }

    private static string CaptureStructural(
        string file, Func<string, byte[]> read, VendorStoreInventory inv, CaptureBudget budget)
    {
        var entry = new VendorStoreFile { Name = Path.GetFileName(file) };
        try
        {
            entry.SizeBytes = new FileInfo(file).Length;
            // Oversized files get a hash but no content and never touch the budget.
            if (entry.SizeBytes > MaxStructuralFileBytes)
            {
                entry.ContentStatus = "too_large";
                entry.ContentDetail = $"over the {MaxStructuralFileBytes / 1024} KB capture cap";
                // Hashing reads the file in full and is not charged to the capture budget.
                entry.Sha256 = SharedFileReader.HashSha256(file);
            }
            else if (entry.SizeBytes > budget.Remaining)
            {
                // Whole-scan accounting: the REMAINING budget is enforced against the STAT size
                // BEFORE any buffered read.
                budget.Exhausted = true;
                entry.ContentStatus = "budget_exhausted";
                entry.ContentDetail =
                    $"whole-scan capture budget of {MaxTotalCaptureBytes / 1024} KB is spent";
                entry.Sha256 = SharedFileReader.HashSha256(file);
            }
            else
            {
                var bytes = read(file);
                // The read length is checked again because the file can grow after the stat; the
                // stat size is not trusted.
                if (bytes.Length > MaxStructuralFileBytes || bytes.Length > budget.Remaining)
                {
                    // Grew between stat and read — keep the hash and budget invariants whole. Within
                    // the per-file cap, it is the remaining budget that it grew past.
                    bool overCap = bytes.Length > MaxStructuralFileBytes;
                    budget.Exhausted |= !overCap;
                    entry.SizeBytes = bytes.Length;
                    entry.ContentStatus = overCap ? "too_large" : "budget_exhausted";
                    entry.ContentDetail = overCap ? "grew past the capture cap between stat and read"
                        : $"whole-scan capture budget of {MaxTotalCaptureBytes / 1024} KB is spent";
                    entry.Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
                }
                else
                {
                    entry.SizeBytes = bytes.Length;
                    entry.Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
                    entry.ContentBase64 = Convert.ToBase64String(bytes);
                    entry.ContentStatus = "captured";
                    // Only captured content is charged, so Remaining never drops below zero.
                    budget.Remaining -= bytes.Length;
                }
            }
        }
        catch (Exception ex)
        {
            entry.ContentStatus = PeripheralScannerService.StatusFromException(ex);
            entry.ContentDetail = PeripheralScannerService.Describe(ex);
        }

        inv.StructuralFiles.Add(entry);
        return entry.ContentStatus;
    }

    private static bool IsVendorStore(string name)
        => name.EndsWith(OriginSuffix, StringComparison.OrdinalIgnoreCase) &&
           name.Contains(OriginVendorToken, StringComparison.OrdinalIgnoreCase);

    // Case-insensitive structural filter: CURRENT and MANIFEST-*.
    internal static bool IsStructuralFile(string name)
        => name.Equals("CURRENT", StringComparison.OrdinalIgnoreCase) ||
           name.StartsWith("MANIFEST-", StringComparison.OrdinalIgnoreCase);

    private static string? Join(string? first, string? second)
        => string.IsNullOrEmpty(first) ? second : first + "; " + second;

    // Whole-scan 256 KiB accounting, threaded across roots.
    internal sealed class CaptureBudget
    {
        public long Remaining = MaxTotalCaptureBytes;
        public bool Exhausted;
    }
}
