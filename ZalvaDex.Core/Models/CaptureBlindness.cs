namespace ZalvaDex.Core.Models;

/// <summary>
/// The single definition of a capture having been unable to see the game.
/// </summary>
public static class CaptureBlindness
{
    /// <summary>
    /// Only these five reasons mean the game was not visible; other null reasons such as stale
    /// frames or a minimized game do not count.
    /// </summary>
    public static bool IsBlindReason(CaptureNullReason reason) => reason is
        CaptureNullReason.DxgiAccessLost or
        CaptureNullReason.GameWindowNotFound or
        CaptureNullReason.WgcBlackFrame or
        CaptureNullReason.BlackFrame or
        CaptureNullReason.NoFreshFrameAnyTier;

    /// <summary>String-keyed form for consumers that hold the serialized reason
    /// name rather than the enum.</summary>
    public static bool IsBlindReason(string? result) => result is
        "BlackFrame" or "NoFreshFrameAnyTier" or "WgcBlackFrame"
        or "GameWindowNotFound" or "DxgiAccessLost";
}
