using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Scans running processes.
/// </summary>
public interface IProcessScanner
{
    /// <summary>
    /// Runs a process scan.
    /// </summary>
    List<ProcessInfo> Scan();

    /// <summary>
    /// True when the most recent Scan() could not read the system process list
    /// at all. The empty result does NOT mean the box was clean — the scan is
    /// conclusive-negative only when this is false.
    /// </summary>
    bool LastScanEnumFailed { get; }
}
