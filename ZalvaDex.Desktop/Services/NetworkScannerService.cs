using System.Net;
using System.Runtime.InteropServices;
using ZalvaDex.Core.Models;
using ZalvaDex.Core.Services;
using ZalvaDex.Desktop.Interop;

namespace ZalvaDex.Desktop.Services;

/// <summary>
/// Enumerates IPv4/IPv6 TCP connections via GetExtendedTcpTable, resolving the owning
/// process name for each connection.
///
/// Both passes drop connections in the LISTEN state and connections whose remote
/// peer is a loopback address.
///
/// Failure to enumerate both tables reports status "blind" — a genuinely unscanned
/// state must never read as a computed "all clear".
/// </summary>
public class NetworkScannerService : INetworkScanner
{
    private const int AF_INET = 2;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int AF_INET6 = 23;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable, ref int dwOutBufLen, bool sort,
        int ipVersion, int tblClass, uint reserved);

    public NetworkScanResult Scan()
    {
        var result = new NetworkScanResult { ScanTime = DateTime.UtcNow };

        // IPv4 and IPv6 walks are independent and contribute to the same
        // connection list; blind only when both fail.
        var ipv4Ok = ScanTcpConnections(result);
        // Both passes always run, even when IPv4 fails. IPv4 rows land in the list before IPv6
        // rows.
        var ipv6Ok = ScanTcp6Connections(result);

        // A single failed family still leaves the status untouched, because the other family's
        // rows are a real partial scan.
        if (!ipv4Ok && !ipv6Ok)
        {
            result.ScanStatus = "blind";
            result.ScanError = "GetExtendedTcpTable enumeration failed for IPv4 and IPv6 "
                             + "(hooked/filtered iphlpapi or broken net stack)";
        }

        return result;
    }

    private bool ScanTcpConnections(NetworkScanResult result)
    {
        try
        {
            return WalkTcpTable<MIB_TCPROW_OWNER_PID>(AF_INET, row =>
            {
                // TCP_STATE_LISTEN = 2: listeners are skipped.
                if (row.dwState == 2) return null;

                // The address field is already in network byte order, which is what the
                // IPAddress(long) constructor expects.
                var remoteAddr = new IPAddress(row.dwRemoteAddr);
                // Loopback peers are excluded.
                if (IPAddress.IsLoopback(remoteAddr)) return null;

                return new ActiveConnection
                {
                    LocalAddress = new IPAddress(row.dwLocalAddr).ToString(),
                    LocalPort    = NtoHs(row.dwLocalPort),
                    RemoteAddress = remoteAddr.ToString(),
                    RemotePort   = NtoHs(row.dwRemotePort),
                    OwnerPid     = (int)row.dwOwningPid,
                    OwnerProcess = GetProcessName(row.dwOwningPid),
                    State        = GetTcpStateName(row.dwState)
                };
            }, result.Connections);
        }
        catch { return false; }
    }

    private bool ScanTcp6Connections(NetworkScanResult result)
    {
        try
        {
            return WalkTcpTable<MIB_TCP6ROW_OWNER_PID>(AF_INET6, row =>
            {
                // Same LISTEN filter as IPv4, plus a guard against a malformed
                // remote address before the loopback check.
                if (row.dwState == 2) return null;
                // ByValArray normally yields exactly 16 bytes. This check keeps the IPAddress
                // constructor from throwing, since a throw would fail the whole IPv6 pass.
                if (row.ucRemoteAddr == null || row.ucRemoteAddr.Length != 16) return null;

                var remoteAddr = new IPAddress(row.ucRemoteAddr);
                if (IPAddress.IsLoopback(remoteAddr)) return null;
                return new ActiveConnection
                {
                    LocalAddress  = new IPAddress(row.ucLocalAddr).ToString(),
                    LocalPort     = NtoHs(row.dwLocalPort),
                    RemoteAddress = remoteAddr.ToString(),
                    RemotePort    = NtoHs(row.dwRemotePort),
                    OwnerPid      = (int)row.dwOwningPid,
                    OwnerProcess  = GetProcessName(row.dwOwningPid),
                    State         = GetTcpStateName(row.dwState)
                };
            }, result.Connections);
        }
        catch { return false; }
    }

    /// <summary>
    /// Two-pass GetExtendedTcpTable walker. Pass 1 retrieves the required buffer
    /// length (error 122 = ERROR_INSUFFICIENT_BUFFER); pass 2 fills it. Walks the
    /// row array, invoking onRow for each entry to project the family-specific
    /// MIB struct into the shared ActiveConnection surface — caller returns null
    /// to skip a row (filters).
    /// </summary>
    private bool WalkTcpTable<TRow>(int family, Func<TRow, ActiveConnection?> project, List<ActiveConnection> sink)
        where TRow : struct
    {
        var bufferSize = 0;
        // The first call passes a null buffer only to learn the table size. A return of 0 or 232
        // is treated as an empty table and counts as success.
        var ret = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, family, TCP_TABLE_OWNER_PID_ALL, 0);
        if (ret == 0 || ret == 232) return true; // nothing to read
        // Any other first-pass result, or a non-positive size, fails this address family without
        // allocating.
        if (ret != 122 || bufferSize <= 0) return false;
        var buf = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // The table can grow between the two calls. If the second call then fails for lack of
            // space, this family reports failure rather than retrying.
            if (GetExtendedTcpTable(buf, ref bufferSize, true, family, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                return false;
            // The buffer holds a 4-byte row count followed by the row array. Both row structs
            // contain only 4-byte fields and byte arrays, so the rows start directly at offset 4.
            var numEntries = Marshal.ReadInt32(buf);
            var p = buf + 4;
            // This is 24 bytes for the IPv4 row and 56 bytes for the IPv6 row, and it must match
            // the native stride exactly.
            var rowSize = Marshal.SizeOf<TRow>();
            var end = buf + bufferSize;
            for (var i = 0; i < numEntries; i++)
            {
                // The loop stops at the end of the buffer even if the count claims more rows, so a
                // bad count never reads past the allocation.
                if (p + rowSize > end) break;
                var row = Marshal.PtrToStructure<TRow>(p);
                p += rowSize;
                var conn = project(row);
                if (conn != null) sink.Add(conn);
            }
            return true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// IPv4 MIB_TCPROW_OWNER_PID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint dwState;
        public uint dwLocalAddr;
        /// <summary>
        /// Only the low 16 bits hold the port, in network order; see NtoHs.
        /// </summary>
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;
    }

    /// <summary>
    /// IPv6 MIB_TCP6ROW_OWNER_PID. Address fields are 16-byte arrays marshalled
    /// via [MarshalAs(ByValArray, SizeConst = 16)]; the row is 56 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucLocalAddr;
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucRemoteAddr;
        public uint dwRemoteScopeId;
        public uint dwRemotePort;
        public uint dwState;
        public uint dwOwningPid;
    }

    private static string GetProcessName(uint pid)
    {
        // When the path cannot be resolved, the PID stands in for the name, for example
        // "PID:1234".
        if (ProcessNameResolver.TryResolvePath(pid, out var path) != ProcessNameResolver.Status.Ok)
            return $"PID:{pid}";
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// GetExtendedTcpTable stores the port in network byte order in the low
    /// 16 bits of a DWORD; only those bits are meaningful for TCP ports.
    /// </summary>
    private static ushort NtoHs(uint networkPort) =>
        (ushort)IPAddress.NetworkToHostOrder((short)(networkPort & 0xFFFF));

    /// <summary>
    /// Values follow the MIB_TCP_STATE numbering. Anything else is kept visible as UNKNOWN(n)
    /// rather than dropped.
    /// </summary>
    private static string GetTcpStateName(uint state) => state switch
    {
        1 => "CLOSED", 2 => "LISTEN", 3 => "SYN_SENT", 4 => "SYN_RCVD",
        5 => "ESTABLISHED", 6 => "FIN_WAIT1", 7 => "FIN_WAIT2", 8 => "CLOSE_WAIT",
        9 => "CLOSING", 10 => "LAST_ACK", 11 => "TIME_WAIT", 12 => "DELETE_TCB",
        _ => $"UNKNOWN({state})"
    };
}
