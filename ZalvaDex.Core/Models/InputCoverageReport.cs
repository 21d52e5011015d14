/*
 * Groups input-monitor diagnostics with motion packet counters and an optional motion start error.
 */
namespace ZalvaDex.Core.Models;

public class InputCoverageReport
{
    public InputMonitorDiagnostics? Diagnostics { get; set; }
    public long MotionPacketsAccumulated { get; set; }
    public long MotionPacketsUnfocused { get; set; }
    public string? MotionStartError { get; set; }
}
