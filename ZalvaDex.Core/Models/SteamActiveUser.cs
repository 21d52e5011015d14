/*
 * Records one SteamId with an optional AccountId, a Source label and the scan outcome. ScanStatus
 * starts as "not_run".
 */
using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class SteamActiveUser
{
    public string SteamId { get; set; }
    public uint? AccountId { get; set; }
    public string Source { get; set; } = "";
    public string ScanStatus { get; set; } = "not_run";
    public string? ScanError { get; set; }
    public DateTime ScanTime { get; set; }
}
