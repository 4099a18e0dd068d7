/*
 * Reads the live Remote Desktop sessions of the local machine through the WTS API and turns each
 * one into an RdpLiveSession. Enumerate lists the sessions once. For each session it calls helpers
 * that query a single kind of information and free their own native buffer. It then classifies the
 * client as console or LAN from its IPv4 address. Native failures are swallowed and show up as
 * empty strings or a shorter list. The file also holds a path helper for the configured data
 * directory and a plain record for one logon attempt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BrateLin.Engine;

namespace BrateLin.Service
{
    public sealed class RdpLiveSession
    {
        public int SessionId { get; set; }
        public string User { get; set; } = "";
        public string Domain { get; set; } = "";
        public string ClientName { get; set; } = "";
        /// <summary>Klientens IP — tom för konsollsession. Källan är
        /// WTSClientAddress i RDPs egen uppkopplingsinformation, alltså
        /// klientens deklarerade adress, inte något som verifierats.</summary>
        public string ClientIp { get; set; } = "";
        /// <summary>active / disconnected / ...</summary>
        public string State { get; set; } = "";
        /// <summary>
        /// True for console sessions and for clients whose IPv4 address is private, loopback or
        /// link-local.
        /// </summary>
        public bool IsLan { get; set; }
        public bool IsConsole { get; set; }
        /// <summary>
        /// Null when the WTS logon time is zero or cannot be converted.
        /// </summary>
        public DateTime? LogonTimeUtc { get; set; }
        /// <summary>
        /// Stays 0 when timing info is unavailable or when last input is not earlier than the
        /// current time.
        /// </summary>
        public int IdleSeconds { get; set; }
    }

    /// <summary>
    /// Pågående RDP-sessioner direkt från Win32 (WTS-API).
    ///
    /// Varför inte Get-RemoteDesktopSession: den är en Remote Desktop Services
    /// Management-cmdlet och finns bara för RD Connection Broker-roller —
    /// på en vanlig RDP-host saknas den. WTS-API finns på varje Windows-maskin
    /// och frågar Session Manager direkt. Ingen subprocess behövs — P/Invoke
    /// är snabbare och utan parseringsproblem med kolumnformat.
    /// </summary>
    public static class RdpLiveSessions
    {
        /// <summary>
        /// A zero handle makes the WTS functions act on the local server.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private enum WTS_INFO_CLASS
        {
            UserName = 5,
            DomainName = 7,
            ClientName = 10,
            ClientAddress = 14,
            SessionInfo = 24,
        }

        /// <summary>
        /// Connection states as reported in WTS_SESSION_INFO.State; MapState names only four of
        /// them.
        /// </summary>
        private const int WTSActive = 0;
        private const int WTSConnected = 1;
        private const int WTSConnectQuery = 2;
        private const int WTSShadow = 3;
        private const int WTSDisconnected = 4;
        private const int WTSIdle = 5;
        private const int WTSListen = 6;
        private const int WTSReset = 7;
        private const int WTSDown = 8;
        private const int WTSInit = 9;

        /// <summary>
        /// The layout must match the native array element, because Enumerate steps through the
        /// buffer by Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPWStr)] public string pWinStationName;
            public int State;
        }

        /// <summary>
        /// Returns nonzero on success; the array it allocates must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW",
                   CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WTSEnumerateSessionsW(IntPtr hServer, int Reserved,
            int Version, ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW",
                   CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(IntPtr hServer,
            int sessionId, WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// The fixed-length string fields must line up with the native struct, otherwise the time
        /// counters after them are read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTSINFOW
        {
            public int State;
            public int SessionId;
            public int IncomingBytes;
            public int OutgoingBytes;
            public int IncomingFrames;
            public int OutgoingFrames;
            public int IncomingCompressedBytes;
            public int OutgoingCompressedBytes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
            /// <summary>
            /// Times are FILETIME values in 100-nanosecond units, which is why they go straight
            /// into DateTime.FromFileTimeUtc and TimeSpan.TicksPerSecond.
            /// </summary>
            public long ConnectTime;
            public long DisconnectTime;
            public long LastInputTime;
            public long LogonTime;
            public long CurrentTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_CLIENT_ADDRESS
        {
            public int AddressFamily;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] Address;
        }

        /// <summary>
        /// Keeps WTS order and skips session 0 and sessions without a user name. On any failure it
        /// returns what it has collected so far, which may be empty.
        /// </summary>
        public static List<RdpLiveSession> Enumerate()
        {
            var result = new List<RdpLiveSession>();
            IntPtr ppInfo = IntPtr.Zero;
            int count = 0;
            try
            {
                // A zero return means enumeration failed; ppInfo is then still zero, so finally
                // frees nothing.
                if (WTSEnumerateSessionsW(WTS_CURRENT_SERVER_HANDLE, 0, 1,
                                          ref ppInfo, ref count) == 0)
                    return result;

                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr cur = ppInfo;
                for (int i = 0; i < count; i++)
                {
                    var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(cur, typeof(WTS_SESSION_INFO));
                    // The cursor advances before any continue, so a skipped entry still moves it
                    // to the next element.
                    cur = IntPtr.Add(cur, size);
                    if (si.SessionID == 0) continue; // session 0 = tjänster, aldrig RDP

                    string user = QueryStr(si.SessionID, WTS_INFO_CLASS.UserName);
                    if (string.IsNullOrWhiteSpace(user)) continue; // inget inloggat

                    var s = new RdpLiveSession
                    {
                        SessionId = si.SessionID,
                        User = user,
                        Domain = QueryStr(si.SessionID, WTS_INFO_CLASS.DomainName),
                        ClientName = QueryStr(si.SessionID, WTS_INFO_CLASS.ClientName),
                        State = MapState(si.State),
                    };
                    s.ClientIp = QueryClientIp(si.SessionID);
                    // A session that reports neither a client name nor an address is treated as
                    // the physical console.
                    s.IsConsole = string.IsNullOrEmpty(s.ClientName) && string.IsNullOrEmpty(s.ClientIp);
                    s.IsLan = s.IsConsole || IsPrivateOrLocal(s.ClientIp);

                    if (QuerySessionInfo(si.SessionID, out WTSINFOW info))
                    {
                        // FromFileTimeUtc can throw on out-of-range values; the catch leaves
                        // LogonTimeUtc null instead of dropping the session.
                        if (info.LogonTime > 0)
                            try { s.LogonTimeUtc = DateTime.FromFileTimeUtc(info.LogonTime); }
                            catch { }
                        // Both counters use 100 ns ticks, so a difference of 3,000,000,000 gives
                        // 300 idle seconds. The guard keeps the result positive.
                        if (info.LastInputTime > 0 && info.CurrentTime > info.LastInputTime)
                            s.IdleSeconds = (int)((info.CurrentTime - info.LastInputTime) / TimeSpan.TicksPerSecond);
                    }
                    result.Add(s);
                }
            }
            catch { }
            finally
            {
                // The array is freed only after every entry has been copied into managed structs
                // and strings.
                if (ppInfo != IntPtr.Zero) { try { WTSFreeMemory(ppInfo); } catch { } }
            }
            return result;
        }

        /// <summary>
        /// Returns the trimmed string, or "" when the call fails or yields no buffer. The buffer is
        /// freed even if conversion throws.
        /// </summary>
        private static string QueryStr(int sid, WTS_INFO_CLASS cls)
        {
            IntPtr buf;
            int len;
            if (WTSQuerySessionInformationW(WTS_CURRENT_SERVER_HANDLE, sid, cls,
                                            out buf, out len) && buf != IntPtr.Zero)
            {
                try { return (Marshal.PtrToStringUni(buf) ?? "").Trim(); }
                finally { try { WTSFreeMemory(buf); } catch { } }
            }
            return "";
        }

        /// <summary>
        /// Returns "" for non-IPv4 families, for an all-zero address and on any failure.
        /// </summary>
        private static string QueryClientIp(int sid)
        {
            IntPtr buf;
            int len;
            if (WTSQuerySessionInformationW(WTS_CURRENT_SERVER_HANDLE, sid,
                                            WTS_INFO_CLASS.ClientAddress,
                                            out buf, out len) && buf != IntPtr.Zero)
            {
                try
                {
                    var ca = (WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(buf, typeof(WTS_CLIENT_ADDRESS));
                    // AddressFamily 2 (AF_INET) bär klientens egen IP i Address[2..5]
                    if (ca.AddressFamily == 2 && ca.Address != null && ca.Address.Length >= 6)
                    {
                        string ip = string.Format("{0}.{1}.{2}.{3}",
                            ca.Address[2], ca.Address[3], ca.Address[4], ca.Address[5]);
                        return ip == "0.0.0.0" ? "" : ip;
                    }
                }
                catch { }
                finally { try { WTSFreeMemory(buf); } catch { } }
            }
            return "";
        }

        /// <summary>
        /// When this returns false, info stays default with all counters zero, and the caller's
        /// greater-than-zero checks then ignore it.
        /// </summary>
        private static bool QuerySessionInfo(int sid, out WTSINFOW info)
        {
            info = default(WTSINFOW);
            IntPtr buf;
            int len;
            if (WTSQuerySessionInformationW(WTS_CURRENT_SERVER_HANDLE, sid,
                                            WTS_INFO_CLASS.SessionInfo,
                                            out buf, out len) && buf != IntPtr.Zero)
            {
                try { info = (WTSINFOW)Marshal.PtrToStructure(buf, typeof(WTSINFOW)); return true; }
                catch { return false; }
                finally { try { WTSFreeMemory(buf); } catch { } }
            }
            return false;
        }

        private static string MapState(int s)
        {
            switch (s)
            {
                case WTSActive: return "active";
                case WTSConnected: return "connected";
                case WTSDisconnected: return "disconnected";
                case WTSShadow: return "shadow";
                default: return "other";
            }
        }

        /// <summary>Privat/lokal = "LAN" i RDP-monitorns mening, bedömt
        /// enbart utifrån klientens IP.</summary>
        private static bool IsPrivateOrLocal(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return true; // konsoll — alltid lokal
            if (ip == "127.0.0.1" || ip == "::1") return true;
            // Prefix checks on the dotted text cover the 10/8, 192.168/16 and 169.254/16 ranges.
            if (ip.StartsWith("10.")) return true;
            if (ip.StartsWith("192.168.")) return true;
            if (ip.StartsWith("169.254.")) return true;
            if (ip.StartsWith("172."))
            {
                var parts = ip.Split('.');
                int oct;
                if (parts.Length == 4 && int.TryParse(parts[1], out oct) && oct >= 16 && oct <= 31)
                    return true;
            }
            return false;
        }
    }

    internal static class RdpPaths
    {
        /// <summary>
        /// If x is rooted, Path.Combine discards DataDir and returns x itself.
        /// </summary>
        public static string Data(string x)
        {
            return Path.Combine(BrateLinSettings.DataDir, x);
        }
    }

    /// <summary>
    /// Fields default to "", so consumers need no null checks on the strings.
    /// </summary>
    public sealed class RdpAttempt
    {
        public DateTime Time { get; set; }
        /// <summary>
        /// Uses a 24-hour clock and no zone marker, so the text does not show whether Time is local
        /// or UTC.
        /// </summary>
        public string Timestamp
        {
            get { return Time.ToString("yyyy-MM-dd HH:mm:ss"); }
        }

        public string Ip { get; set; } = "";
        public string User { get; set; } = "";
        public string LogonType { get; set; } = "";
        public string Workstation { get; set; } = "";
        public string Reason { get; set; } = "";
    }
}
