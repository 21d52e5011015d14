/*
 * Carries the summary of an analysed mouse-motion stream: bucket counts and span, held versus free
 * movement rates and directionality, CPI, and timestamp quality counters. The properties are
 * init-only, so a context is fixed once it is built, and a default instance reports Absent status
 * and analyzer version 1.
 */
namespace ZalvaDex.Core.Models;

public partial class MouseBurstStat
{
    public double StartMs { get; set; }
    public double EndMs { get; set; }
    public double DurationMs { get; set; }
    public int SampleCount { get; set; }
    public double DyMean { get; set; }
    public double DyStdev { get; set; }
}

public sealed class MouseMotionContext
{
    public MouseMotionStatus Status { get; init; } = MouseMotionStatus.Absent;

    public int AnalyzerVersion { get; init; } = 1;

    public int BucketCount { get; init; }
    public double SpanMs { get; init; }
    public long MotionPackets { get; init; }
    public double MotionPacketRateHz { get; init; }
    public double MedianBucketSpanMs { get; init; }

    public int FireWindowCount { get; init; }
    public int HeldBuckets { get; init; }
    public int FreeBuckets { get; init; }
    public double HeldSpanMs { get; init; }
    public double FreeSpanMs { get; init; }

    public double HeldDyPerSecond { get; init; }
    public double FreeDyPerSecond { get; init; }
    public double HeldAbsDyPerSecond { get; init; }
    public double HeldDirectionality { get; init; }
    public double FreeDirectionality { get; init; }
    public double FlickRatioP50 { get; init; }

    public int? Cpi { get; init; }

    public int WeaponSwitchCount { get; init; }
    /// <summary>
    /// Computed on each read rather than stored, so it cannot disagree with WeaponSwitchCount.
    /// </summary>
    public bool HasWeaponContext => WeaponSwitchCount > 0;

    public int ZeroSampleBuckets { get; init; }
    public int NonMonotonicTimestamps { get; init; }
    public int DuplicateTimestamps { get; init; }

    /// <summary>
    /// Computed from FireWindowCount in the same way, so a count of zero reads as false.
    /// </summary>
    public bool HasFireSegmentation => FireWindowCount > 0;
}
