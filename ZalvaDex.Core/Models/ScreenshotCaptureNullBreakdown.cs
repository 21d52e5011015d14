/*
 * Counts null-return screenshot captures with one integer property per reason, each starting at
 * zero.
 */
namespace ZalvaDex.Core.Models;

/// <summary>Typed per-reason counts of the null-return screenshot captures.</summary>
public class ScreenshotCaptureNullBreakdown
{
    public int DxgiStaleFrame { get; set; }
    public int WgcNotInitialized { get; set; }
    /// <summary>
    /// WgcBlackFrame, BlackFrame, DxgiAccessLost, GameWindowNotFound and NoFreshFrameAnyTier match
    /// the reasons CaptureBlindness.IsBlindReason treats as blind captures.
    /// </summary>
    public int WgcBlackFrame { get; set; }
    public int BlackFrame { get; set; }
    public int DxgiAccessLost { get; set; }
    public int DxgiAcquireTimeout { get; set; }
    public int FrozenFrameRecreate { get; set; }
    public int GameMinimized { get; set; }
    public int GdiFallbackFailed { get; set; }
    public int GameWindowNotFound { get; set; }
    public int NoFreshFrameAnyTier { get; set; }
    public int Disposed { get; set; }
    public int Other { get; set; }
}
