/*
 * Describes one vendor software's store found under a search root: an optional path, a status that
 * defaults to "error" with optional detail, file count, total size and last change. It also lists
 * captured structural files, each with its size, a content status defaulting to "error", and an
 * optional SHA-256 hash and Base64 content.
 */
namespace ZalvaDex.Core.Models;

public class VendorStoreInventory
{
    public string Software { get; set; } = "";
    public string SearchRoot { get; set; } = "";
    public string? Path { get; set; }
    public string Status { get; set; } = "error";
    public string? StatusDetail { get; set; }
    public int FileCount { get; set; }
    public long TotalSizeBytes { get; set; }
    public DateTime? LastModified { get; set; }
    /// <summary>True when FileCount exceeded the inventory ceiling — a count above the cap is a lower bound, not a total.</summary>
    public bool Truncated { get; set; }

    public List<VendorStoreFile> StructuralFiles { get; set; } = new();

    public int StructuralFileCount { get; set; }
    public bool CaptureBudgetExhausted { get; set; }
}

public class VendorStoreFile
{
    public string Name { get; set; } = "";
    public long SizeBytes { get; set; }
    public string ContentStatus { get; set; } = "error";
    public string? ContentDetail { get; set; }
    public string? Sha256 { get; set; }
    public string? ContentBase64 { get; set; }
}
