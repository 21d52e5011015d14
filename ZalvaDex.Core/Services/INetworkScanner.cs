using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Scans the game's network connections.
/// </summary>
public interface INetworkScanner
{
    NetworkScanResult Scan();
}
