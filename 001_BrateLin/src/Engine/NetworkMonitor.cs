/*
 * Reads the system's IPv4 and IPv6 TCP tables through iphlpapi and turns each row into a Conn with
 * readable addresses, host-order ports, a state name and the owning process name, and can delete
 * one IPv4 connection by its address and port pair. GetConnections runs GetV4 then GetV6, which
 * append to one list and share a per-call PID-to-name cache. Both readers use the same pattern:
 * ask for the buffer size, allocate unmanaged memory, fill it, walk fixed-size rows after a 4-byte
 * count, then free it. ToJson serialises the result, and SeverTcp uses the reverse byte-order
 * conversions to build a row for SetTcpEntry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace BrateLin.Engine
{
    // Live TCP connection monitor/controller using iphlpapi: lists connections
    // with their owning process and can sever an IPv4 connection in-process.
    public static class NetworkMonitor
    {
        /// <summary>
        /// Address-family values passed to GetExtendedTcpTable; the table class asks for rows in
        /// every state with the owning PID, which is why both row structs end in owningPid.
        /// </summary>
        private const int AF_INET = 2, AF_INET6 = 23, TCP_TABLE_OWNER_PID_ALL = 5;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetExtendedTcpTable(IntPtr pTable, ref int size, bool order, int af, int tableClass, int reserved);
        [DllImport("iphlpapi.dll")]
        private static extern int SetTcpEntry(ref MIB_TCPROW row);

        /// <summary>
        /// Mirrors one native IPv4 row, so field order and uint width must match exactly; rows are
        /// read by a fixed stride, and any change here would misread every row after the first.
        /// Addresses and ports arrive in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID { public uint state, localAddr, localPort, remoteAddr, remotePort, owningPid; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MIB_TCP6ROW_OWNER_PID
        {
            /// <summary>
            /// The fixed 16-byte arrays keep the struct size constant, so the stride from
            /// Marshal.SizeOf matches the native rows.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] localAddr;
            public uint localScopeId, localPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] remoteAddr;
            public uint remoteScopeId, remotePort, state, owningPid;
        }

        /// <summary>
        /// Result record for one connection; ports are already in host order, and State holds a
        /// name from StateNames or the raw number.
        /// </summary>
        public sealed class Conn
        {
            public int Pid; public string Process;
            public string LocalAddr; public int LocalPort;
            public string RemoteAddr; public int RemotePort;
            public string State; public bool V6;
        }

        public static List<Conn> GetConnections(bool includeListeners = false)
        {
            var list = new List<Conn>();
            // Resolve PID -> process name once per call (Process.GetProcessById is
            // expensive — it enumerates every process on the box; caching turns
            // the worst case from O(connections × processes) into O(processes)).
            // Unknown PIDs (the process exited between the TCP table snapshot
            // and now) are cached as "?" too — without that, every dead PID
            // re-tries GetProcessById and throws on every call.
            var names = new Dictionary<int, string>();
            // GetV4 and GetV6 both use this within one call, so a PID found in both tables is
            // looked up only once; a PID of zero or below maps to "System" without a lookup.
            Func<int, string> name = pid =>
            {
                if (pid <= 0) return "System";
                string n;
                if (names.TryGetValue(pid, out n)) return n;
                n = "?";
                try { using (var p = System.Diagnostics.Process.GetProcessById(pid)) n = p.ProcessName + ".exe"; }
                catch { }
                names[pid] = n;
                return n;
            };
            // Each family has its own try, so a failure in one table still leaves the rows already
            // added; IPv4 rows always come before IPv6 rows in the list.
            try { GetV4(list, includeListeners, name); } catch { }
            try { GetV6(list, includeListeners, name); } catch { }
            return list;
        }

        private static void GetV4(List<Conn> list, bool inclListen, Func<int, string> name)
        {
            int sz = 0;
            // This first call passes a null buffer and only reports the required size into sz.
            GetExtendedTcpTable(IntPtr.Zero, ref sz, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            IntPtr ptr = Marshal.AllocHGlobal(sz);
            try
            {
                // A nonzero result leaves the list untouched, and the finally block still frees
                // the buffer.
                if (GetExtendedTcpTable(ptr, ref sz, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return;
                int num = Marshal.ReadInt32(ptr);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                // The table starts with a 4-byte entry count, so the first row follows right after
                // it.
                IntPtr row = ptr + 4;
                for (int i = 0; i < num; i++, row += rowSize)
                {
                    var r = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCPROW_OWNER_PID));
                    // State 2 is LISTEN in StateNames.
                    if (!inclListen && r.state == 2) continue; // skip listeners
                    list.Add(new Conn
                    {
                        Pid = (int)r.owningPid, Process = name((int)r.owningPid),
                        LocalAddr = Ip4(r.localAddr), LocalPort = Port(r.localPort),
                        RemoteAddr = Ip4(r.remoteAddr), RemotePort = Port(r.remotePort),
                        State = State(r.state), V6 = false
                    });
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        private static void GetV6(List<Conn> list, bool inclListen, Func<int, string> name)
        {
            int sz = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref sz, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
            if (sz == 0) return; // not present / no v6 connections
            IntPtr ptr = Marshal.AllocHGlobal(sz);
            try
            {
                if (GetExtendedTcpTable(ptr, ref sz, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return;
                int num = Marshal.ReadInt32(ptr);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCP6ROW_OWNER_PID));
                IntPtr row = ptr + 4;
                for (int i = 0; i < num; i++, row += rowSize)
                {
                    var r = (MIB_TCP6ROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCP6ROW_OWNER_PID));
                    if (!inclListen && r.state == 2) continue;
                    list.Add(new Conn
                    {
                        Pid = (int)r.owningPid, Process = name((int)r.owningPid),
                        LocalAddr = Ip6(r.localAddr), LocalPort = Port(r.localPort),
                        RemoteAddr = Ip6(r.remoteAddr), RemotePort = Port(r.remotePort),
                        State = State(r.state), V6 = true
                    });
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        public static bool SeverTcp(string localAddr, int localPort, string remoteAddr, int remotePort)
        {
            try
            {
                // Addresses and ports are converted back to network byte order, and an address
                // that fails to parse becomes 0 instead of throwing. The method returns true only
                // when SetTcpEntry returns 0, and any exception gives false.
                var row = new MIB_TCPROW
                {
                    state = 12, // MIB_TCP_STATE_DELETE_TCB
                    localAddr = Ip4ToUint(localAddr), localPort = PortToNet(localPort),
                    remoteAddr = Ip4ToUint(remoteAddr), remotePort = PortToNet(remotePort)
                };
                return SetTcpEntry(ref row) == 0;
            }
            catch { return false; }
        }

        [StructLayout(LayoutKind.Sequential)] private struct MIB_TCPROW { public uint state, localAddr, localPort, remoteAddr, remotePort; }

        /// <summary>
        /// Swaps the low two bytes. Port 80 is stored as 0x5000, so (0x00&lt;&lt;8)|0x50 gives 80;
        /// the upper bits are ignored. PortToNet applies the same swap in the other direction.
        /// </summary>
        private static int Port(uint p) { uint v = p; return (int)(((v & 0xff) << 8) | ((v >> 8) & 0xff)); }
        private static uint PortToNet(int p) => (uint)(((p & 0xff) << 8) | ((p >> 8) & 0xff));
        private static string Ip4(uint a) => $"{a & 0xff}.{(a >> 8) & 0xff}.{(a >> 16) & 0xff}.{(a >> 24) & 0xff}";
        private static uint Ip4ToUint(string ip)
        {
            try { var b = System.Net.IPAddress.Parse(ip).GetAddressBytes(); return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24)); }
            catch { return 0; }
        }
        /// <summary>
        /// Falls back to "::" when the bytes cannot form an address.
        /// </summary>
        private static string Ip6(byte[] a) { try { return new System.Net.IPAddress(a).ToString(); } catch { return "::"; } }
        private static readonly string[] StateNames = {"", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED", "FIN_WAIT1", "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB"};
        /// <summary>
        /// Index 0 is empty and excluded by the range check, so 0, or any value past 12, is shown
        /// as its number: State(5) is "ESTABLISHED" and State(99) is "99".
        /// </summary>
        private static string State(uint s) { return s >= 1 && s < StateNames.Length ? StateNames[(int)s] : s.ToString(); }

        /// <summary>JSON-serialise connections (each row tagged with its protocol family). Capped at <paramref name="max"/> rows.</summary>
        public static string ToJson(List<Conn> conns, int max = 300)
        {
            // Escapes only backslashes and double quotes; a null value becomes an empty string.
            string J(string v) => "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            var sb = new System.Text.StringBuilder(4096);
            sb.Append('[');
            // Rows past max are dropped, and a max of zero or below yields "[]".
            int n = Math.Min(conns.Count, max);
            for (int i = 0; i < n; i++)
            {
                var c = conns[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"pid\":").Append(c.Pid).Append(",\"proc\":").Append(J(c.Process))
                  .Append(",\"local\":").Append(J(c.LocalAddr + ":" + c.LocalPort.ToString()))
                  .Append(",\"remote\":").Append(J(c.RemoteAddr + ":" + c.RemotePort.ToString()))
                  .Append(",\"state\":").Append(J(c.State))
                  .Append(",\"v6\":").Append(c.V6 ? "true" : "false")
                  .Append('}');
            }
            return sb.Append(']').ToString();
        }
    }
}
