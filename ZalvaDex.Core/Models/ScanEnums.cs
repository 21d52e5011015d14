namespace ZalvaDex.Core.Models;

/// <summary>Authenticode state of a binary.</summary>
public enum SignatureState
{
    Unknown,
    Signed,
    Unsigned,
    SigningError,
    /// <summary>A valid signature; the overlay code's name for <see cref="Signed"/>.</summary>
    Verified = Signed,
}

public enum FileLinkState
{
    Unknown,
    Regular,
    ReparsePoint,
}

public enum EngineModulePresence
{
    Missing,
    Unreadable,
    Present,
}

public enum VerdictSeverity
{
    Clean,
    Warn,
    Flagged,
}

/// <summary>Outcome of one update attempt. Saved as numbers: the order is fixed.</summary>
public enum UpdateOutcome
{
    Success,
    Dismissed,
    DownloadFailed,
    HashMismatch,
    Truncated,
    SignatureInvalid,
    RolledBack,
}

/// <summary>Why a screenshot capture returned no frame. Names that the capture code and the
/// session tally give the same reason share one value.</summary>
public enum CaptureNullReason
{
    None,
    Other,
    Disposed,
    DxgiAccessLost,
    DxgiAcquireTimeout,
    DxgiStaleFrame,
    GdiFallbackFailed,
    GameWindowNotFound,
    GameMinimized,
    WgcNotInitialized,
    WgcSourceMissing,
    WgcBlackFrame,
    BlackFrame,
    FrozenFrameRecreate,
    NoFreshFrameAnyTier,
    MonitorFrameStaleMismatch,
    ResourcesDisposed = Disposed,
    NotInitialized = WgcNotInitialized,
    DxgiWaitTimeout = DxgiAcquireTimeout,
    LastPresentTimeUnchanged = DxgiStaleFrame,
    DxgiFrameBlack = BlackFrame,
    GameIconic = GameMinimized,
}
