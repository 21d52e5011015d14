/*
 * Holds the counters and optional timing figures of one SOCD check and turns them into a
 * SocdMeasurementState. State is recomputed from the current counters on every read and returns
 * the enum member's name.
 */
using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class SocdCoverageReport
{
    public int InputEventsExamined { get; set; }
    public int MovementEventsExamined { get; set; }
    public int OpposingReversalsExamined { get; set; }
    public int ViolationsRecorded { get; set; }
    public int NullCancelViolations { get; set; }
    public int OverlapViolations { get; set; }
    public int UnrecordedSourceViolations { get; set; }
    public List<string> UnobservableMovementBinds { get; set; } = new();
    public bool CoalescenceMeasurable { get; set; }
    public string CoalescenceReason { get; set; } = string.Empty;
    public double? PollQuantumMs { get; set; }
    public double? MaxWindowPercent { get; set; }
    public double? SessionPercent { get; set; }
    public bool? ExceedsReviewThreshold { get; set; }
    public string State => StateOf(this).ToString();

    public static SocdMeasurementState StateOf(SocdCoverageReport? report)
    {
        if (report is null)
        {
            return SocdMeasurementState.NeverRecorded;
        }

        // This check runs first, so any recorded violation wins even when no reversals were
        // examined or binds were unobservable.
        if (report.ViolationsRecorded > 0)
        {
            return SocdMeasurementState.ViolationsRecorded;
        }

        // Example: 0 violations, 12 reversals and one unobservable bind give NotMeasured. Only
        // reversals above zero with no such binds yield a clean result.
        if (report.OpposingReversalsExamined <= 0 || report.UnobservableMovementBinds.Count > 0)
        {
            return SocdMeasurementState.NotMeasured;
        }

        return SocdMeasurementState.MeasuredNoViolations;
    }
}
