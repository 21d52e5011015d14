namespace ZalvaDex.Core.Models;

/// <summary>A bind of a wheel button to an action, discovered in the game's config set.</summary>
public class ConfigBindFinding
{
    /// <summary>
    /// Path of the config file the bind was found in.
    /// </summary>
    public string File { get; set; } = "";
    /// <summary>MWHEELUP / MWHEELDOWN.</summary>
    public string WheelKey { get; set; } = "";

    /// <summary>
    /// The action the wheel key is bound to.
    /// </summary>
    public string BannedAction { get; set; } = "";

    /// <summary>True when this file was absent at session prep and appeared
    /// after capture start.</summary>
    public bool AppearedMidSession { get; set; }

    /// <summary>Raw line for analyst forensics.</summary>
    public string RawLine { get; set; } = "";
}
