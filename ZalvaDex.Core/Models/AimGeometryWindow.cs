/*
 * Stores one aim-geometry window as scaled integers; the read-only properties convert them to
 * degrees and rates.
 */
namespace ZalvaDex.Core.Models;

/// <summary>
/// One validated capture window of aim-geometry extrema.
/// </summary>
public class AimGeometryWindow
{
    /// <summary>Integer micro-degrees.</summary>
    public int RmsMicroDeg { get; set; }
    public int SlopeMilliDegPerSec { get; set; }
    public int DurMs { get; set; }
    public int Samples { get; set; }
    public int WindowsScored { get; set; }
    public int GroundTouches { get; set; }
    public int ShortestGroundMs { get; set; }

    public double RmsDegrees => RmsMicroDeg / 1_000_000.0;
    public double SlopeDegPerSec => SlopeMilliDegPerSec / 1000.0;
    /// <summary>
    /// Returns 0 when DurMs is 0 or negative; 500 samples over 2000 ms gives 250.
    /// </summary>
    public double SamplesPerSecond => DurMs > 0 ? Samples * 1000.0 / DurMs : 0.0;
}
