// Stand-in for the screen: this machine (neither Windows nor macOS) has no game window to capture.
// Each capture writes a blank frame of the capture size, in the raw BGRA form the macOS capture
// writes, and returns its metadata.
using System.Security.Cryptography;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;

namespace ZalvaDex.Desktop.Services;

public sealed class BlankScreenCapture : IScreenCapture
{
    private const int Width = 1280, Height = 720;
    private static readonly byte[] Frame = new byte[Width * Height * 4];
    private static readonly string FrameSha = Convert.ToHexStringLower(SHA256.HashData(Frame));

    private readonly string _screenshotDir;
    private readonly List<ScreenshotMetadata> _screenshots = new();

    public IReadOnlyCollection<ScreenshotMetadata> Screenshots => _screenshots;

    public BlankScreenCapture(string tempDir)
    {
        _screenshotDir = Path.Combine(tempDir, "screenshots");
        Directory.CreateDirectory(_screenshotDir);
    }

    public ScreenshotMetadata? Capture()
    {
        int index = _screenshots.Count + 1;
        string filename = $"{index:D3}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.raw";
        File.WriteAllBytes(Path.Combine(_screenshotDir, filename), Frame);
        var meta = new ScreenshotMetadata
        {
            Index = index,
            Timestamp = DateTime.UtcNow,
            Filename = filename,
            Sha256 = FrameSha,
            Width = Width,
            Height = Height,
            WasNewFrame = index == 1,
        };
        _screenshots.Add(meta);
        return meta;
    }

    public void Dispose() { }
}
