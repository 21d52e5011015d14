namespace ZalvaDex.Core.Models;

public class MouseConfig
{
    public string Vendor { get; set; } = "";
    public string? Model { get; set; }
    public int? Cpi { get; set; }
    public int? PollingHz { get; set; }
    public double? LiftOffMm { get; set; }
    public string SourceFile { get; set; } = "";
    public Dictionary<string, string> AdditionalProperties { get; set; } = [];
    public DateTime ParsedAt { get; set; }
    public string ParseStatus { get; set; } = "success";
    public string? ParseError { get; set; }

    /// <summary>
    /// Marks this mouse as only partially characterised and records which of
    /// CPI, polling rate and lift-off distance are missing in ParseError,
    /// followed by the caller's detail when one is given.
    /// </summary>
    public void MarkPartial(string? detail = null)
    {
        // The status is set to "partial" even when no field is missing; ParseError then reads
        // "incomplete".
        ParseStatus = "partial";

        List<string> missing = [];
        if (Cpi is null) missing.Add("cpi");
        if (PollingHz is null) missing.Add("polling_hz");
        if (LiftOffMm is null) missing.Add("lift_off_mm");

        // Example: with only Cpi set, ParseError becomes "missing: polling_hz, lift_off_mm".
        string reason = missing.Count > 0
            ? "missing: " + string.Join(", ", missing)
            : "incomplete";

        // Explicit caller detail does NOT replace the missing-fields summary.
        ParseError = detail is null ? reason : reason + " (" + detail + ")";
    }
}
