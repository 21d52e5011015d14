namespace ZalvaDex.Core.Models;

/// <summary>
/// Render geometry the game was running at.
/// </summary>
public class GameVideoSettings
{
    // Where the values were read from.
    public string Source { get; set; } = "";

    /// <summary>
    /// These values are null when the source did not provide them, not zero.
    /// </summary>
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? Bpp { get; set; }
    public bool? Windowed { get; set; }

    public string? Renderer { get; set; }

    // UTC time this particular result was computed.
    public DateTime ScanTime { get; set; }

    /// <summary>
    /// Defaults to "success", so a result built without setting this field reads as successful.
    /// </summary>
    public string ScanStatus { get; set; } = "success";

    // Why a non-"success" status happened.
    public string? ScanError { get; set; }
}
