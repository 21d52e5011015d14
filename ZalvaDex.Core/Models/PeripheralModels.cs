using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class PeripheralScanResult
{
    /// <summary>
    /// The property has no setter, so Populate makes the deserializer add into the existing list
    /// instead of skipping it.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<PeripheralEntry> Entries { get; } = [];
    public MouseConfig? MouseConfig { get; set; }
    public List<VendorBindingStore> BindingStores { get; set; } = [];

    /// <summary>
    /// True when any rapid-trigger keyboard was found.
    /// </summary>
    public bool RapidTriggerKeyboardDetected { get; set; }
    /// <summary>
    /// Further detail on the rapid-trigger finding.
    /// </summary>
    public string? RapidTriggerKeyboardDetail { get; set; }
    public DateTime ScanTime { get; set; }
    /// <summary>
    /// Null until the scan sets a status, unlike the other scan results, which default to
    /// "success".
    /// </summary>
    public string? ScanStatus { get; set; }
    public string? ScanError { get; set; }

    /// <summary>
    /// Vendor store inventory rows.
    /// </summary>
    public List<VendorStoreInventory>? StoreInventories { get; set; }
}

public class PeripheralEntry
{
    public string Software { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Exists { get; set; }
    public int FileCount { get; set; }
    public long TotalSizeBytes { get; set; }
    public DateTime? LastModified { get; set; }

    /// <summary>
    /// Getter-only, so Populate is needed here too; without it the hashes would be dropped on
    /// deserialisation.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<string> FileHashes { get; } = [];

    // Collection outcome for this entry.
    public string? Status { get; set; }

    // Reason for the Status value.
    public string? StatusDetail { get; set; }

    // How many files were actually catalogued, which can differ from
    // FileHashes.Count. Null when that count was never taken.
    public int? CollectedFileCount { get; set; }

    // Detail on how the files were collected.
    public string? CollectionDetail { get; set; }
}

public partial class ProcessInfo
{
    public string Name { get; set; } = "";
    public int Pid { get; set; }
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string SignerName { get; set; } = "";
    public bool IsKnownCheat { get; set; }
    public bool IsSigned { get; set; }
    public DateTime ScanTime { get; set; }

    /// <summary>True when the image base name was not read.</summary>
    public bool NameSkipped { get; set; }
}
