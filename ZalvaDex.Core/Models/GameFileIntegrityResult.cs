namespace ZalvaDex.Core.Models;

/// <summary>
/// Outcome of one game-file integrity scan against the server manifest.
/// </summary>
public class GameFileIntegrityResult
{
    public DateTime ScanTime { get; set; }
    public string ScanStatus { get; set; } = "success";
    public string? ScanError { get; set; }
    public string? ManifestFetchError { get; set; }
    public string ManifestVersion { get; set; } = "";
    public string DodPath { get; set; } = "";
    public string DodPathResolution { get; set; } = "";
    public List<string> InstallCandidates { get; set; } = new();
    public int FilesScanned { get; set; }
    public int RejectedManifestPaths { get; set; }
    public int ManifestReviewEntries { get; set; }
    public int ManifestViolationEntries { get; set; }
    public int ManifestUnrecognisedSeverityEntries { get; set; }
    public List<string> UnrecognisedSeverities { get; set; } = new();
    public string ShadowScanState { get; set; } = "disabled";
    public int ShadowSearchPathsPresent { get; set; }
    public int ShadowSearchPathsRefused { get; set; }
    public List<ShadowedFile> ShadowedFiles { get; set; } = new();
    public List<ShadowedModule> ShadowedModules { get; set; } = new();
    public List<MissingFile> MissingFiles { get; set; } = new();
    public List<IntegrityViolation> Violations { get; set; } = new();
    public List<FileForReview> FilesForReview { get; set; } = new();
    public List<string> UnexpectedDlls { get; set; } = new();
    public List<UnexpectedDllDetail> UnexpectedDllDetails { get; set; } = new();
    public List<EngineModuleDetail> EngineModules { get; set; } = new();
    public List<EngineModuleDetail> NameSkippedDlls { get; set; } = new();
    public List<CaptureCapBinding> CaptureCapBindings { get; set; } = new();
}

/// <summary>
/// A manifest file that is not present in the install.
/// </summary>
public class MissingFile : ManifestFileFinding
{
    public List<string>? ReferencedBy { get; set; }
}

/// <summary>
/// What every finding about one manifest file carries from its manifest entry.
/// </summary>
public abstract class ManifestFileFinding
{
    public string RelativePath { get; set; } = "";
    public string ExpectedHash { get; set; } = "";
    public string Category { get; set; } = "";
    public string Severity { get; set; } = "";
    public string? Origin { get; set; }
    public int ReferencedByCount { get; set; }
    public bool? Stock { get; set; }
}

/// <summary>
/// A manifest file whose on-disk hash does not match, or that could not be read.
/// </summary>
public class IntegrityViolation : ManifestFileFinding
{
    public string ActualHash { get; set; } = "";
    public string Reason { get; set; } = "";
    public string? BundleReviewPath { get; set; }
    public string? CaptureSkipReason { get; set; }
}

/// <summary>
/// A review-severity manifest file whose on-disk hash differs.
/// </summary>
public class FileForReview : ManifestFileFinding
{
    public string ActualHash { get; set; } = "";
    public string? BundleReviewPath { get; set; }
    public string? CaptureSkipReason { get; set; }
}

/// <summary>
/// A manifest file found in a sibling search tree that shadows the primary install.
/// </summary>
public class ShadowedFile : ManifestFileFinding
{
    public int SearchPathOrdinal { get; set; }
    public string ActualHash { get; set; } = "";
    public bool PresentInPrimary { get; set; }
    public string? ReadError { get; set; }
    public bool Matches { get; set; }
}

/// <summary>
/// An engine module found in a sibling search tree that shadows the primary install.
/// </summary>
public class ShadowedModule
{
    public int SearchPathOrdinal { get; set; }
    public bool PresentInPrimary { get; set; }
    public EngineModuleDetail Module { get; set; } = new();
}

/// <summary>
/// Descriptor for a DLL found in the install roots that is not on the known list.
/// </summary>
public class UnexpectedDllDetail : BinaryFileDetail
{
    public string? HashSkipReason { get; set; }
    public string? BundleReviewPath { get; set; }
    public string? CaptureSkipReason { get; set; }
}

/// <summary>
/// What is recorded of a binary in the install: link state, size, date, version info, hash and signature.
/// </summary>
public abstract class BinaryFileDetail
{
    public string Name { get; set; } = "";
    public FileLinkState LinkState { get; set; }
    public long SizeBytes { get; set; }
    public DateTime? ModifiedUtc { get; set; }
    public string? CompanyName { get; set; }
    public string? ProductName { get; set; }
    public string? FileVersion { get; set; }
    public string? OriginalFilename { get; set; }
    public string? Sha256 { get; set; }
    public SignatureState Signature { get; set; }
    public string? SignerName { get; set; }
}

/// <summary>
/// Descriptor for an engine-loaded module: presence, link state, version info, hash and signature.
/// </summary>
public class EngineModuleDetail : BinaryFileDetail
{
    public EngineModulePresence Presence { get; set; }
    public string? CheckError { get; set; }
}

/// <summary>
/// Whether a capture lane ran and which of its caps stopped it.
/// </summary>
public class CaptureCapBinding
{
    public string CaptureClass { get; set; } = "";
    public string LaneState { get; set; } = "";
    public bool FileCapBound { get; set; }
    public bool TotalBytesCapBound { get; set; }
}
