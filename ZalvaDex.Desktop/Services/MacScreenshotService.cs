using System.Security.Cryptography;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Screenshot provider for macOS. Captures the game window and keeps a list of
/// <see cref="ScreenshotMetadata"/> entries, each with an index, timestamp,
/// filename (BGRA raw bytes), SHA256, and dimensions.
/// </summary>
public class MacScreenshotService : IScreenCapture, IDisposable
{
    private readonly string _screenshotDir;
    private readonly List<ScreenshotMetadata> _screenshots = new();
    private int _index;

    public IReadOnlyCollection<ScreenshotMetadata> Screenshots => _screenshots;

    public MacScreenshotService(string tempDir)
    {
        _screenshotDir = Path.Combine(tempDir, "screenshots");
        Directory.CreateDirectory(_screenshotDir);
    }

    /// <summary>Capture a single screenshot synchronously. Returns metadata
    /// or null if the game window isn't on screen.</summary>
    public ScreenshotMetadata? Capture()
    {
        try
        {
            // Capture failures, including a missing window, end in the catch below and return null
            // rather than throwing.
            uint wid = MacScreenCapture.FindGameWindow();
            var (bgra, w, h) = MacScreenCapture.CaptureWindow(wid);
            // A null buffer or zero dimension counts as no capture; the index is not advanced, so
            // numbering stays gapless.
            if (bgra is null || w == 0 || h == 0) return null;

            _index++;
            // Index is padded to three digits, e.g. 7 gives "007_1700000000.raw"; from 1000 on it
            // just grows wider.
            string filename = $"{_index:D3}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.raw";
            string path = Path.Combine(_screenshotDir, filename);

            // Write raw BGRA bytes.
            File.WriteAllBytes(path, bgra);

            // The hash covers the same bytes written to disk, so the file can be checked against
            // it later.
            string sha = Convert.ToHexStringLower(SHA256.HashData(bgra));

            var meta = new ScreenshotMetadata
            {
                Index = _index,
                Timestamp = DateTime.UtcNow,
                Filename = filename,
                Sha256 = sha,
                Width = w,
                Height = h,
            };
            // Added only after the write and hash succeed; a failure there leaves the file
            // possibly written but unlisted.
            _screenshots.Add(meta);
            return meta;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        // Nothing to dispose.
    }
}
