using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Windows platform wrapper for ProcessScannerService.
/// </summary>
public class WindowsProcessScannerService : IProcessScanner
{
    /// <summary>
    /// True when the most recent <see cref="Scan"/> call reported that the
    /// process enumeration failed — "couldn't tell", not "not found".
    /// Refreshed on every Scan.
    /// </summary>
    public bool LastScanEnumFailed { get; private set; }

    public List<ProcessInfo> Scan()
    {
        // The static scan reports enumeration failure through an out flag; it is stored so callers
        // can tell an empty list from a failed enumeration.
        var processes = ProcessScannerService.Scan(out var enumFailed);
        LastScanEnumFailed = enumFailed;
        return processes;
    }
}
