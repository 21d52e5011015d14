using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Where recoil-separation calibration comes from — one seam for the whole program.
/// </summary>
public static class RecoilCalibrationSource
{
    /// <summary>The bundled reference calibration. Null until it is measured; without it
    /// the separator reports not calibrated.</summary>
    public static RecoilCalibration? Current { get; } = null;
}
