using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Tracks connected gaming mice.
/// </summary>
public interface IPeripheralScanner
{
    /// <summary>
    /// Scans connected peripherals and reports the result.
    /// </summary>
    PeripheralScanResult Scan();
}
