/*
 * Lists every TCP and UDP endpoint for IPv4 and IPv6 together with its owning process. For each of
 * the four tables, Fetch copies the native table into a managed byte array. Snapshot then reads a
 * leading row count and fixed-size rows at byte offsets, and formats addresses with V4/V6 and
 * Port. Process names are resolved once per PID within a call, and the combined rows are sorted by
 * process name and then protocol.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace ValroRio.Core;

/// <summary>One row from the IP Helper connection snapshot.</summary>
public sealed record ConnRow(string Proto, string Process, int Pid, string Local, string Remote, string State);

/// <summary>IP Helper connection snapshot: with PID, without elevation, atomic per call.</summary>
public static class Connections
{
    private const int AF_INET = 2, AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_ALL = 5, UDP_TABLE_OWNER_PID = 1;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;
    /// <summary>
    /// Indexed by the native state value; index 0 is only a placeholder, and StateName prints the
    /// raw number for any value outside the array.
    /// </summary>
    private static readonly string[] TcpStates =
        ["?", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED", "FIN_WAIT1", "FIN_WAIT2",
         "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB"];

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    public static List<ConnRow> Snapshot()
    {
        // Caches names for one call so that a PID owning many sockets triggers only one process
        // lookup; PIDs 0 and 4 get fixed names without a lookup.
        var names = new Dictionary<int, string>();   // pid → process name
        string Name(int pid)
        {
            if (names.TryGetValue(pid, out var n)) return n;
            n = pid == 0 ? "System Idle" : pid == 4 ? "System" : TryName(pid);
            names[pid] = n;
            return n;
        }
        var rows = new List<ConnRow>();

        // TCP IPv4 — MIB_TCPROW_OWNER_PID: 24B {state, localAddr, localPort, remoteAddr, remotePort, pid}
        var t4 = Fetch(true, AF_INET);
        if (t4 is not null)
        {
            // The buffer starts with a DWORD row count, and the 24-byte rows follow at offset 4.
            var n = BitConverter.ToInt32(t4, 0);
            for (var i = 0; i < n; i++)
            {
                var p = 4 + i * 24;
                var st = BitConverter.ToInt32(t4, p);
                var local = V4(t4, p + 4, p + 8);
                var remote = V4(t4, p + 12, p + 16);
                var pid = BitConverter.ToInt32(t4, p + 20);
                // State 2 is LISTEN, which has no peer, so its remote column shows a dash.
                rows.Add(new ConnRow("TCP", Name(pid), pid, local, st == 2 ? "—" : remote, StateName(st)));
            }
        }
        // TCP IPv6 — local ip[16] + localScope 4 + localPort 4 + remote ip[16] + remoteScope 4 + remotePort 4 + state 4 + pid 4
        var t6 = Fetch(true, AF_INET6);
        if (t6 is not null)
        {
            var n = BitConverter.ToInt32(t6, 0);
            for (var i = 0; i < n; i++)
            {
                var p = 4 + i * 56;
                var local = V6(t6, p, p + 20);
                var remote = V6(t6, p + 24, p + 44);
                var st = BitConverter.ToInt32(t6, p + 48);
                var pid = BitConverter.ToInt32(t6, p + 52);
                rows.Add(new ConnRow("TCPv6", Name(pid), pid, local, st == 2 ? "—" : remote, StateName(st)));
            }
        }
        // UDP IPv4 — localAddr + localPort + pid
        var u4 = Fetch(false, AF_INET);
        if (u4 is not null)
        {
            var n = BitConverter.ToInt32(u4, 0);
            for (var i = 0; i < n; i++)
            {
                var p = 4 + i * 12;
                var pid = BitConverter.ToInt32(u4, p + 8);
                rows.Add(new ConnRow("UDP", Name(pid), pid, V4(u4, p, p + 4), "—", "—"));
            }
        }
        // UDP IPv6 — ip[16] + scope 4 + port 4 + pid
        var u6 = Fetch(false, AF_INET6);
        if (u6 is not null)
        {
            var n = BitConverter.ToInt32(u6, 0);
            for (var i = 0; i < n; i++)
            {
                var p = 4 + i * 28;
                var pid = BitConverter.ToInt32(u6, p + 24);
                rows.Add(new ConnRow("UDPv6", Name(pid), pid, V6(u6, p, p + 20), "—", "—"));
            }
        }
        // Protocol names are compared as plain strings, so within one process TCP sorts before
        // TCPv6, which sorts before UDP and UDPv6.
        return rows.OrderBy(r => r.Process, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Proto).ToList();
    }

    private static string StateName(int s) => s >= 0 && s < TcpStates.Length ? TcpStates[s] : s.ToString();
    private static string TryName(int pid)
    {
        // A process that has exited or cannot be opened falls back to "(pid N)" rather than
        // failing the snapshot.
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return $"(pid {pid})"; }
    }
    /// <summary>
    /// The port occupies the first two bytes in network order, so they are swapped: bytes 00 50
    /// read as 0x5000, and the swap gives 80.
    /// </summary>
    private static int Port(byte[] b, int offset) => ((BitConverter.ToInt32(b, offset) & 0xff) << 8) | ((BitConverter.ToInt32(b, offset) >> 8) & 0xff);
    private static string V4(byte[] b, int addrOffset, int portOffset)
        => $"{new IPAddress(BitConverter.ToUInt32(b, addrOffset))}:{Port(b, portOffset)}";
    private static string V6(byte[] b, int addrOffset, int portOffset)
        => $"[{new IPAddress(b.AsSpan(addrOffset, 16))}]:{Port(b, portOffset)}";

    private static byte[]? Fetch(bool tcp, int af)
    {
        var size = 0;
        // The first call passes a null buffer and size 0 to learn the required size. Each retry
        // frees the old buffer, and after five attempts, or on any other error, the result is
        // null.
        for (var tries = 0; tries < 5; tries++)
        {
            var p = size > 0 ? Marshal.AllocHGlobal(size) : IntPtr.Zero;
            try
            {
                var rc = tcp ? GetExtendedTcpTable(p, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0)
                             : GetExtendedUdpTable(p, ref size, false, af, UDP_TABLE_OWNER_PID, 0);
                // Rows are copied into a managed array before the finally block frees the native
                // buffer, so callers never touch freed memory.
                if (rc == 0 && p != IntPtr.Zero) { var buf = new byte[size]; Marshal.Copy(p, buf, 0, size); return buf; }
                // When the buffer is too small, the API writes the required size. The extra 4096
                // bytes give room for rows added before the next call.
                if (rc == ERROR_INSUFFICIENT_BUFFER || rc == 0) { size += 4096; continue; }
                return null;
            }
            finally { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
        }
        return null;
    }
}
