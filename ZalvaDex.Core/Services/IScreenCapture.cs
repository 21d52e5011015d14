using System;
using System.Collections.Generic;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Screenshot capture primitive exposed by Core. Tests can substitute a fake implementation.
/// </summary>
public interface IScreenCapture : IDisposable
{
    /// <summary>
    /// Returns null when no screenshot is taken.
    /// </summary>
    ScreenshotMetadata? Capture();
    IReadOnlyCollection<ScreenshotMetadata> Screenshots { get; }
    /// <summary>
    /// Structured variant that reports why a capture returned null.
    /// Default implementation forwards to parameterless <see cref="Capture()"/> and tags
    /// failure as <see cref="CaptureNullReason.Other"/>.
    /// </summary>
    ScreenshotMetadata? Capture(out CaptureNullReason nullReason)
    {
        // Implementations that override only the parameterless Capture get this fallback, which
        // can report no reason finer than Other.
        var res = Capture();
        nullReason = res is null ? CaptureNullReason.Other : CaptureNullReason.None;
        return res;
    }
    /// <summary>
    /// Switches the capture's FSE-GL mode on or off. Default no-op.
    /// </summary>
    void SetFseGlMode(bool active) { }
    /// <summary>
    /// Notifies the capture that the display mode changed. Default no-op.
    /// </summary>
    void NotifyDisplayModeChanged() { }
}
