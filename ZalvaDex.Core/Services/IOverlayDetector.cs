using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Detects rogue overlay DLLs injected into server or game client processes.
/// </summary>
public interface IOverlayDetector
{
    /// <summary>
    /// Scans running processes for injected overlay DLLs.
    /// </summary>
    OverlayScanResult Scan();
}
