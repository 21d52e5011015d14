/*
 * One wheel burst: Cv, concentration, notch and real-message counts, median interval, injected
 * count, optional poll quantum, tier.
 */
namespace ZalvaDex.Core.Models;

public class WheelTurboBurst
{
    public double Cv { get; set; }
    public double Concentration { get; set; }
    public int NotchCount { get; set; }
    public int RealMessageCount { get; set; }
    public double MedianMs { get; set; }
    public int InjectedCount { get; set; }
    public double? PollQuantumMs { get; set; }
    public string Tier { get; set; } = "";
}
