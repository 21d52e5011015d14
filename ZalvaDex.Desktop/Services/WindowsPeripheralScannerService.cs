using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Windows platform wrapper for PeripheralScannerService.
/// </summary>
public class WindowsPeripheralScannerService : IPeripheralScanner
{
    /// <summary>
    /// Stateless pass-through to the static scanner; each call runs a fresh scan.
    /// </summary>
    public PeripheralScanResult Scan() => PeripheralScannerService.Scan();
}
