using ZalvaDex.Core.Models;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Coverage-bearing result of the config bind scanner. A clean findings list
/// means clean only for <see cref="FullyCovered"/> sweeps.
/// </summary>
public sealed class ConfigBindScanResult
{
    /// <summary>
    /// Set even when the directory turns out not to exist, so the report can name the path that was
    /// tried.
    /// </summary>
    public string? Root { get; internal set; }
    public bool RootResolved { get; internal set; }
    public bool EnumerationFailed { get; internal set; }
    public int FilesEnumerated { get; internal set; }
    public int FilesRead { get; internal set; }
    public int UnreadableFiles { get; internal set; }
    public bool Truncated { get; internal set; }
    public string? CoverageDetail { get; internal set; }

    /// <summary>
    /// All four must hold. For example, one unreadable file among 200 leaves the sweep not fully
    /// covered even when there are no findings.
    /// </summary>
    public bool FullyCovered =>
        RootResolved && !EnumerationFailed && !Truncated && UnreadableFiles == 0;

    public List<ConfigBindFinding> Findings { get; } = [];
}
