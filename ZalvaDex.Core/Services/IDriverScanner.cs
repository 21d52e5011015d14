using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Scans the loaded kernel drivers.
/// </summary>
public interface IDriverScanner
{
    DriverScanResult Scan();
}
