/*
 * One burst for a virtual key: Cv, median interval, press and injected counts, optional poll
 * quantum, tier.
 */
namespace ZalvaDex.Core.Models;

public class InputMultiplicationBurst
{
    public int VirtualKey { get; set; }
    public double Cv { get; set; }
    public int PressCount { get; set; }
    public int InjectedCount { get; set; }
    public double MedianMs { get; set; }
    public double? PollQuantumMs { get; set; }
    public string Tier { get; set; } = "";
}
