using System;
using System.Runtime.InteropServices;

namespace BrateLin.Service
{
    /// <summary>
    /// Native ransom warning fallback for when no TQ Tray app is running.
    /// WTSSendMessage pops a real Windows MessageBox in the session that the
    /// interactive user is sitting at — no PowerShell and no UI thread in the agent.
    /// </summary>
    /// <remarks>
    /// Throttled: a machine mid-encryption would otherwise get a popup storm, so at
    /// most one warning is sent per cooldown window.
    /// </remarks>
    internal static class UserSessionAlert
    {
        /// <summary>
        /// Cooldown shared by every caller in the process; a warning arriving within 30 seconds of
        /// the last one is dropped, not queued.
        /// </summary>
        private const int MinGapSeconds = 30;
        private static readonly object _gate = new object();
        private static DateTime _lastSentUtc = DateTime.MinValue;

        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version,
            out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WTSSendMessage(IntPtr hServer, int SessionId, string pTitle, int TitleLength,
            string pMessage, int MessageLength, int Style, int Timeout, out int pResponse, bool bWait);

        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            public IntPtr pWinStationName;
            public int State;
        }

        /// <summary>Skip the native popup when a TQ Tray app is running.</summary>
        public static void WarnRansomIfNoTray(string title, string message, Action<string> log)
        {
            try
            {
                // Matches by process name only, in any session; if the lookup throws, no popup is
                // shown.
                if (System.Diagnostics.Process.GetProcessesByName("TQMon").Length == 0)
                    Warn(title, message, log);
            }
            catch { }
        }

        public static void Warn(string title, string message, Action<string> log)
        {
            // A null log is replaced with a no-op so the logging calls below need no null checks.
            if (log == null) log = _ => { };
            try
            {
                lock (_gate)
                {
                    // The timestamp is set before the send, so a failed send or a missing session
                    // still uses up the window.
                    if ((DateTime.UtcNow - _lastSentUtc).TotalSeconds < MinGapSeconds)
                        return;
                    _lastSentUtc = DateTime.UtcNow;
                }

                uint session = ResolveActiveSession();
                if (session == uint.MaxValue) { log("[session-alert] no active session to warn"); return; }

                // Lengths are in bytes, two per UTF-16 char for the Unicode entry point. Timeout 0
                // and bWait false return at once without waiting for the user, so response carries
                // no answer.
                int response;
                // Style 0x40000 MB_TOPMOST | 0x10000 MB_SETFOREGROUND | 0x30 MB_ICONWARNING
                // — topmost and brought to the foreground in its own session.
                bool ok = WTSSendMessage(WTS_CURRENT_SERVER_HANDLE, (int)session,
                    title, title.Length * 2, message, message.Length * 2,
                    0x40000 | 0x10000 | 0x30, 0, out response, false);
                if (ok)
                    log($"[session-alert] native ransom warning shown in session {session}");
                else
                    log($"[session-alert] WTSSendMessage failed: err {Marshal.GetLastWin32Error()}");
            }
            catch (Exception ex) { log($"[session-alert] warn threw: {ex.Message}"); }
        }

        /// <summary>Prefer the physical console session; if absent (RDP-only box),
        /// take the first active session instead.</summary>
        private static uint ResolveActiveSession()
        {
            uint console = WTSGetActiveConsoleSessionId();
            // uint.MaxValue means no console session is attached; session 0 is the services
            // session where no user sees a popup, so both fall through to enumeration.
            if (console != uint.MaxValue && console != 0)
                return console;

            IntPtr buf = IntPtr.Zero;
            int count = 0;
            try
            {
                // Version must be 1 for this call; the buffer is freed in finally even if the loop
                // returns early.
                if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out buf, out count))
                    return uint.MaxValue;
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    // Entries sit contiguously at SizeOf(WTS_SESSION_INFO) stride, for example 24
                    // bytes on x64 with padding, so entry i is at buf + i * size.
                    var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(buf + i * size, typeof(WTS_SESSION_INFO));
                    // WTSActive == 0 and a real session id.
                    if (si.State == 0 && si.SessionID != 0)
                        return (uint)si.SessionID;
                }
            }
            catch { }
            finally { if (buf != IntPtr.Zero) WTSFreeMemory(buf); }
            // uint.MaxValue is the no-session signal that Warn checks for.
            return uint.MaxValue;
        }
    }
}
