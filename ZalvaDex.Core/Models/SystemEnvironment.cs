/*
 * Snapshot of the host machine: virtualization and debugger indicators, hardware model and maker,
 * OS version, CPU count, memory in megabytes and uptime in milliseconds. Its scan status defaults
 * to "success" and has an optional error.
 */
using System.Text.Json.Serialization;

namespace ZalvaDex.Core.Models;

public class SystemEnvironment
{
    public bool HypervisorPresent { get; set; }
    public bool IsVirtualMachine { get; set; }
    public string SystemModel { get; set; } = "";
    public string SystemManufacturer { get; set; } = "";
    public bool DebuggerAttached { get; set; }
    public long SystemUptimeMs { get; set; }
    public string OsVersion { get; set; } = "";
    public int ProcessorCount { get; set; }
    public long TotalMemoryMB { get; set; }
    public int? SmartAppControlState { get; set; }
    public string ScanStatus { get; set; } = "success";
    public string? ScanError { get; set; }
}
