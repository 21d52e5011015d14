/*
 * One scanned process: string id, name, optional Steam id, suspicion flag, confidence and summary
 * text.
 */
namespace ZalvaDex.Core.Models;

public partial class ProcessInfo
{
    public string ProcessId { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string? SteamId { get; set; }
    public bool IsSuspicious { get; set; }
    public double Confidence { get; set; }
    public string DetectionSummary { get; set; } = "";
}
