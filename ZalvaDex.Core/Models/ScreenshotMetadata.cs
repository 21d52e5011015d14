/*
 * One saved screenshot: index, file, time, SHA-256 hash, size, capture tier, foreground title,
 * whether the game window was iconic, and frame freshness.
 */
namespace ZalvaDex.Core.Models;

public class ScreenshotMetadata
{
    public int Index { get; set; }
    public string Filename { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public string Sha256 { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string CaptureTier { get; set; } = "";
    public string ForegroundWindowTitle { get; set; } = "";
    public bool GameWindowIconic { get; set; }
    public bool WasNewFrame { get; set; }
}
