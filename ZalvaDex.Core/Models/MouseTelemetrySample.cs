namespace ZalvaDex.Core.Models;

// One sample read from the mouse-telemetry buffer.
public struct MouseTelemetrySample
{
    public double TimestampMs { get; set; }
    public int AccumulatedDeltaX { get; set; }
    public int AccumulatedDeltaY { get; set; }
    public int SampleCount { get; set; }
    public bool Mouse1Held { get; set; }                     // left button
    public bool Mouse2Held { get; set; }                     // right button
}
