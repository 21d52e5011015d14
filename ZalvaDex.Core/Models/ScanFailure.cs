namespace ZalvaDex.Core.Models;

/// <summary>One accumulated sub-scanner failure. Collected so the operator
/// still gets a verdict alongside the failure evidence rather than a single swallowed
/// catch at the outermost boundary.</summary>
public class ScanFailure
{
    public string Scanner { get; set; } = "";
    public string ExceptionType { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC time the record is built, not the time the scanner actually failed.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
