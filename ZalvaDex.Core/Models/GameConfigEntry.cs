namespace ZalvaDex.Core.Models;

/// <summary>A player-owned game config file that Half-Life exec's (autoexec/
/// userconfig/game.cfg).</summary>
public class GameConfigEntry
{
    public string Filename { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTime LastModified { get; set; }

    /// <summary>
    /// Marks the file as coming with the game rather than from the player.
    /// </summary>
    public bool Bundled { get; set; }
}
