namespace ZalvaDex.Core.Models;

/// <summary>
/// Exemptions records windows that were skipped, so they stay visible alongside those that were
/// flagged.
/// </summary>
public class OverlayScanResult
{
    public List<SuspiciousWindow> SuspiciousWindows { get; set; } = [];
    public DateTime ScanTime { get; set; }
    public string ScanStatus { get; set; } = "success";
    public string? ScanError { get; set; }
    public List<OverlayExemption> Exemptions { get; set; } = [];
}

// An overlay window that was exempted, with the reason it was considered clean.
public class OverlayExemption
{
    public string OwnerProcess { get; set; } = "";
    public string OwnerPath { get; set; } = "";

    /// <summary>
    /// The signer subject the signature check matched; null when the
    /// exemption involved no signature check.
    /// </summary>
    public string? SignerSubject { get; set; }

    public string ClassName { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class SuspiciousWindow
{
    public string Title { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string OwnerProcess { get; set; } = "";
    public string OwnerPath { get; set; } = "";
    public int ExStyle { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsTransparent { get; set; }
    public bool IsLayered { get; set; }
    public bool IsTopmost { get; set; }
    public bool OverlapsGame { get; set; }

    /// <summary>
    /// Signer subject of OwnerPath's signature, when one was read.
    /// </summary>
    public string? SignerSubject { get; set; }
    /// <summary>
    /// Null when no signature check was made.
    /// </summary>
    public SignatureState? SignatureState { get; set; }

    /// <summary>
    /// Whether the window's shape matched a known crosshair shape; null when
    /// no shape comparison was made.
    /// </summary>
    public bool? MatchesCrosshairShape { get; set; }
    /// <summary>
    /// Defaults to "ok"; any other value notes why the owner process could not be fully queried.
    /// </summary>
    public string ProcessQueryNote { get; set; } = "ok";
}
