namespace ZalvaDex.Core.Models;

/// <summary>
/// Display-state snapshot taken alongside one screenshot capture attempt.
/// </summary>
public class CaptureDiagnostic
{
    public DateTime Timestamp { get; set; }
    public bool WasFresh { get; set; }
    public string Result { get; set; } = "";
    public int Index { get; set; }
    public int DisplayWidth { get; set; }
    public int DisplayHeight { get; set; }
    public int DisplayRefreshHz { get; set; }
    public int DesktopWidth { get; set; }
    public int DesktopHeight { get; set; }
    public int DesktopRefreshHz { get; set; }
    public bool ModeChanged { get; set; }
    public bool GameWindowCoversMonitor { get; set; }
    public bool GameWindowIconic { get; set; }
    public bool WindowStyleBorderless { get; set; }
}
