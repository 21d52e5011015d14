using System.Globalization;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

/// <summary>
/// Process-scoped dedupe of network connections across scans.
///
/// A process that beacons the same server every few seconds would otherwise put
/// hundreds of near-identical rows into the report. Only connections not seen in
/// an earlier scan are kept; the raw count of each scan survives as
/// <c>NetworkScanResult.ObservedConnectionCount</c>.
///
/// Held in memory only: a scan is a point-in-time observation, and a row from a
/// previous launch described sockets that may be long gone.
/// </summary>
public sealed class NetworkScanDeduper
{
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public void Process(NetworkScanResult result)
    {
        // ObservedConnectionCount is set before filtering, so it holds the raw count even when
        // every row turns out to be a repeat.
        if (result == null) return;

        result.ObservedConnectionCount = result.Connections.Count;
        if (result.Connections.Count == 0) return;

        var kept = new List<ActiveConnection>(result.Connections.Count);
        foreach (var conn in result.Connections)
        {
            // HashSet.Add returns false for a key already seen in this or an earlier scan, so
            // duplicates within one scan are dropped too.
            if (_seen.Add(KeyOf(conn)))
                kept.Add(conn);
        }
        result.Connections = kept;
    }

    private static string KeyOf(ActiveConnection c)
    {
        // Invariant culture keeps the key text stable whatever the machine's locale; State and the
        // owner are part of the key, so a state change shows the same socket again.
        return string.Create(CultureInfo.InvariantCulture,
            $"{c.LocalAddress}:{c.LocalPort}|{c.RemoteAddress}:{c.RemotePort}|{c.OwnerPid}|{c.OwnerProcess}|{c.State}");
    }
}
