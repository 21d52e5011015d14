/*
 * Plain value types for raw mouse events, for per-device motion buckets that sum deltas and track
 * the peak absolute deltas over a sample count, and for detected mouse anomalies with a text
 * detail.
 */
namespace ZalvaDex.Core.Models;

public struct MouseEvent
{
    public double TimestampMs { get; set; }
    public MouseEventType Type { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int DeltaX { get; set; }
    public int DeltaY { get; set; }
    public int WheelDelta { get; set; }
    public bool Injected { get; set; }
}

public struct MouseMotionBucket
{
    public double TimestampMs { get; set; }
    public int DeviceIndex { get; set; }
    public int SumDx { get; set; }
    public int SumDy { get; set; }
    public int SampleCount { get; set; }
    public int MaxAbsDx { get; set; }
    public int MaxAbsDy { get; set; }
}

public struct MouseAnomaly
{
    public double TimestampMs { get; set; }
    public MouseAnomalyType Type { get; set; }
    /// <summary>
    /// A default-constructed struct leaves Detail null despite its non-nullable type.
    /// </summary>
    public string Detail { get; set; }
}
