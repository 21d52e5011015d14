/*
 * Summarizes one vendor's macro store: whether it was present or failed to parse, card totals,
 * bunny-hop assist state with an optional timeout, and per-sequence findings such as assignment,
 * mouse buttons, component count, repeat-while-held, keyboard use and an optional minimum delay.
 */
using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class VendorMacroStore
{
    public string Vendor { get; set; } = "";
    public bool Present { get; set; }
    public string? ParseError { get; set; }
    public int TotalCards { get; set; }
    public int BunnyHopCards { get; set; }
    public bool BunnyHopAssistEnabled { get; set; }
    public int? BunnyHopTimeoutMs { get; set; }
    public List<MacroSequenceFinding> Sequences { get; set; } = new();
}

public class MacroSequenceFinding
{
    public string Name { get; set; } = "";
    public bool Assigned { get; set; }
    public List<string> MouseButtons { get; set; } = new();
    public int ComponentCount { get; set; }
    public bool RepeatWhileHeld { get; set; }
    public int? MinDelayMs { get; set; }
    public bool UsesKeyboard { get; set; }
}
