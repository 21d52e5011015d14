namespace ZalvaDex.Core.Models;

/// <summary>
/// Loaded kernel drivers with their hashes, signature states and suspicious findings.
/// </summary>
public class DriverScanResult
{
    public DateTime ScanTime { get; set; }
    public bool Elevated { get; set; }
    public List<DriverInfo> LoadedDrivers { get; set; } = new();
    public string ScanStatus { get; set; } = "success";
    public string? ScanError { get; set; }
    public int SignatureCheckFailures { get; set; }
    public List<string> SuspiciousDrivers { get; set; } = new();
    public List<string> UnsignedDrivers { get; set; } = new();
}

/// <summary>
/// One loaded kernel driver.
/// </summary>
public class DriverInfo
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public bool IsSigned { get; set; }
    public SignatureState SignatureState { get; set; }
    public bool OutsideSystemDriverStore { get; set; }
}
