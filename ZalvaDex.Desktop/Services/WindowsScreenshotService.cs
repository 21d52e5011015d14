/*
 * Adapts one ScreenshotService, created in the constructor, to IScreenCapture by forwarding each
 * capture, metadata and display-mode call to it and disposing it with this wrapper.
 */
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Windows screenshot implementation. Wraps the cross-platform ScreenshotService.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsScreenshotService : IScreenCapture, IDisposable
{
    private readonly ScreenshotService _inner;

    public WindowsScreenshotService(string tempDir)
    {
        // Only the directory comes from the caller; the three numeric arguments are fixed, so
        // every instance shares them.
        _inner = new ScreenshotService(tempDir, 1280, 720, 85);
    }

    public ScreenshotMetadata? Capture() => _inner.Capture();

    /// <summary>
    /// The null reason comes straight from the inner service.
    /// </summary>
    public ScreenshotMetadata? Capture(out CaptureNullReason nullReason) => _inner.Capture(out nullReason);

    public IReadOnlyCollection<ScreenshotMetadata> Screenshots => _inner.Screenshots;

    public void SetFseGlMode(bool active) => _inner.SetFseGlMode(active);

    public void NotifyDisplayModeChanged() => _inner.NotifyDisplayModeChanged();

    public void Dispose() => _inner.Dispose();
}
