namespace ZalvaDex.Core.Models;

/// <summary>
/// Observed connections may outnumber Connections; compare against ObservedConnectionCount rather
/// than the list size.
/// </summary>
public class NetworkScanResult
{
    public List<ActiveConnection> Connections { get; set; } = [];
    public List<DnsCacheEntry> DnsCache { get; set; } = [];
    /// <summary>
    /// Holds identifiers of flagged connections as strings, separate from the Connections objects.
    /// </summary>
    public List<string> SuspiciousConnections { get; set; } = [];
    public DateTime ScanTime { get; set; }
    public string ScanStatus { get; set; } = "success";

    /// <summary>
    /// Total connections observed this scan, including ones not listed in
    /// Connections.
    /// </summary>
    public int ObservedConnectionCount { get; set; }

    // Detail carried when the scan failed.
    public string? ScanError { get; set; }

    // Detail carried when the DNS cache could not be read.
    public string? DnsScanError { get; set; }
}

public class ActiveConnection
{
    public string LocalAddress { get; set; } = "";
    public int LocalPort { get; set; }
    public string RemoteAddress { get; set; } = "";
    public int RemotePort { get; set; }
    public int OwnerPid { get; set; }
    public string OwnerProcess { get; set; } = "";
    public string State { get; set; } = "";
}

public class DnsCacheEntry
{
    public string Hostname { get; set; } = "";
    public string IpAddress { get; set; } = "";
}
