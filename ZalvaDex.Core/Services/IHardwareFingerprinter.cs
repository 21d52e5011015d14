using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Collects this machine's hardware fingerprint.
/// </summary>
public interface IHardwareFingerprinter
{
    HardwareFingerprint Collect();
}
