using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Checks the game's files against the server's manifest.
/// </summary>
public interface IGameFileScanner
{
    GameFileIntegrityResult Scan(Manifest? manifest, string? reviewFilesDir, string scanLabel = "scan");
}
