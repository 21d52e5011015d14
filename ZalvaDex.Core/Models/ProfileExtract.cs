using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

/// <summary>
/// Advisory profile extract: display, peripheral, DPI and CVar settings (no hashes).
/// </summary>
public class ProfileExtract
{
    // --- Display ---
    public int? ResolutionW { get; set; }
    /// <summary>
    /// Null means the setting was not found in the setup, not zero.
    /// </summary>
    public int? ResolutionH { get; set; }
    public int? ResolutionHz { get; set; }
    public int? DesktopW { get; set; }
    public int? DesktopH { get; set; }
    public int? DesktopHz { get; set; }
    public string? DisplayMode { get; set; } // exclusive | borderless | windowed

    // --- Effective in-game settings ---
    // Render geometry the game was actually running at — as opposed to the
    // desktop/display-mode fields above, which describe the monitor.
    public int? GameResolutionW { get; set; }
    public int? GameResolutionH { get; set; }
    public int? GameColorDepth { get; set; }
    public bool? GameWindowed { get; set; }

    // --- Peripheral: mouse ---
    public string? MouseModel { get; set; }
    public string? MouseVendor { get; set; }
    public int? MouseDpi { get; set; }
    public int? MousePollingHz { get; set; }
    public double? MouseLiftOffMm { get; set; }

    // --- Peripheral: keyboard ---
    public string? KeyboardModel { get; set; }

    // --- Mouse/DPI ---
    public double? Edpi { get; set; }
    /// <summary>
    /// Derived from the mouse DPI and the in-game sensitivity; null when either is missing.
    /// </summary>
    public double? Cm360 { get; set; }

    /// <summary>
    /// Cvar name → last-wins value text.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> EffectiveCvars { get; } = new();

    /// <summary>
    /// Subset of cvars relevant to the fleet policy.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> CvarFleetPolicy { get; } = new();

    /// <summary>
    /// Per-file cvar breakdown; empty when there is none.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, Dictionary<string, string>> PerFileCvars { get; } = [];
}
