using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // The cross-view process check. A common hiding technique is to unlink a process from
    // the kernel's process list while the process keeps running — so every normal API
    // (Process.GetProcesses()/EnumProcesses, Task Manager, tasklist) still believes it has
    // exited. OpenProcess, however, resolves a pid through a different structure. Probe every
    // candidate pid with OpenProcess and ask GetExitCodeProcess. STILL_ACTIVE (259) means the
    // pid has a live process object; a pid absent from the visible list with that exit code is
    // a process that hides from the process list without being killed.
    //
    // This is a cross-view integrity check, independent of signatures, YARA, or behaviour.
    //
    // Reports only; never touches the hidden process. LimitedInformation access is allowed to
    // protected processes, and a pid that cannot be opened is simply skipped, never alerted.
    public sealed class RootkitGuard : IDisposable
    {
        /// <summary>
        /// A null log becomes a no-op. The quarantine may be null; alerts then go only to the log,
        /// the events file and Detections.
        /// </summary>
        public RootkitGuard(Action<string> log, Quarantine quarantine)
        {
            _log = log ?? delegate(string _) { };
            _quarantine = quarantine;
        }

        public void Start()
        {
            // First sweep 15s in, then every 60s. A hidden process is a persistent state,
            // not a transient event, so 60s is plenty.
            _timer = new Timer(delegate(object _) { Tick(); }, null, 15000, ScanIntervalMs);
            _log("[rootkit-guard] armed — cross-view hidden-process check every " +
                 (ScanIntervalMs / 1000) + "s.");
        }

        private void Tick()
        {
            if (_stop) return;
            // Timer callbacks can overlap when a sweep outlasts the interval; the flag drops the
            // new tick instead of running two sweeps at once.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;   // never stack sweeps
            try { Sweep(); }
            catch (Exception ex) { _log("[rootkit-guard] sweep failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        private void Sweep()
        {
            HashSet<int> visible = VisiblePids();
            // An empty visible set means the process list could not be read. Without this check
            // every pid that opens would look hidden.
            if (visible.Count == 0) return;

            // Pids run in steps of 4 because the low two bits of every kernel handle are
            // reserved. A process absent from the process list that still opens is exactly
            // the divergence this guard is after.
            List<int> opened = new List<int>();
            for (int pid = 4; pid < MaxPid; pid += 4)
            {
                if (_stop) return;
                if (visible.Contains(pid)) continue;
                IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h == IntPtr.Zero) continue;
                // Only the pid is kept. The handle is closed at once, and later steps reopen it by
                // pid.
                try { opened.Add(pid); }
                finally { CloseHandle(h); }
            }

            if (opened.Count == 0)
            {
                // With no candidates, the debounce memory is cleared, so a later hider must again
                // be seen twice.
                _suspectLastScan.Clear();
                return;
            }

            // Re-read the visible set: a pid can legitimately appear between the first read
            // and now (process startup race) without being a hider.
            HashSet<int> visibleNow = VisiblePids();
            HashSet<int> stillHidden = new HashSet<int>();
            foreach (int pid in opened)
                if (!visibleNow.Contains(pid) && IsAlive(pid)) stillHidden.Add(pid);

            // Debounce across scans so a pid that is simply mid-exit is never reported —
            // it must be a hider in two consecutive sweeps.
            foreach (int pid in stillHidden)
                if (_suspectLastScan.Contains(pid))
                    { try { Report(pid); } catch { } }

            // Only this sweep's hiders are kept, so one that stops hiding needs two new
            // consecutive sweeps to be reported.
            _suspectLastScan.Clear();
            foreach (int pid in stillHidden) _suspectLastScan.Add(pid);
        }

        private void Report(int pid)
        {
            string image = ImageForPid(pid);
            // If no image path can be read, the label has no backslash, so the signature check is
            // skipped and the pid is still reported.
            if (string.IsNullOrEmpty(image)) image = "(unknown image, pid " + pid + ")";

            // Images with a full path that are trusted-signed are not reported.
            if (image.IndexOf('\\') >= 0)
            {
                bool trusted = false;
                try { trusted = BrateLin.Engine.CatalogTrust.IsTrustedSigned(image); } catch { }
                if (trusted) return;
            }
            // Deduplicated by image, case-insensitive, for the life of this instance. A second
            // hidden pid with the same image is not reported again.
            if (!_reported.Add(image)) return;

            _log("[rootkit-guard] HIDDEN PROCESS detected — pid=" + pid + " image=" + image +
                 " (answers the kernel but is absent from the process list)");
            try
            {
                string eventsPath = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir,
                    "system-guard-events.jsonl");
                string line = "{\"ts\":\"" + DateTime.UtcNow.ToString("o") +
                    "\",\"module\":\"rootkit-guard\",\"kind\":\"hidden process\",\"name\":" +
                    J(Path.GetFileName(image)) + ",\"value\":" + J(image) +
                    ",\"pid\":" + pid + ",\"severity\":\"high\",\"reason\":" +
                    J("visible to the kernel but missing from the process list") +
                    ",\"location\":\"process table\"}\n";
                // One JSON object per line, appended. Each field passes through J, so a newline in
                // a path cannot split a record.
                File.AppendAllText(eventsPath, line);
            }
            catch { }
            try { BrateLin.Engine.Detections.Log("System Guard", "Rootkit.HiddenProcess", "Rootkit", image, "Alerted (not removed)"); } catch { }
            try { _quarantine?.LogAlert("Rootkit.HiddenProcess", image, "Rootkit", "rootkit-guard"); } catch { }
        }

        // Pids the ordinary process-list-based Win32/.NET APIs report.
        private static HashSet<int> VisiblePids()
        {
            HashSet<int> pids = new HashSet<int>();
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try { pids.Add(p.Id); } catch { }
                    try { p.Dispose(); } catch { }
                }
            }
            catch { }
            return pids;
        }

        /// <summary>
        /// True only for an opened process whose exit code is STILL_ACTIVE. If the exit code cannot
        /// be read, the process counts as alive.
        /// </summary>
        private static bool IsAlive(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                int code;
                if (GetExitCodeProcess(h, out code)) return code == STILL_ACTIVE;
                return true;
            }
            finally { CloseHandle(h); }
        }

        private static string ImageForPid(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // On success, size holds the character count actually written, so the string is
                // cut to it.
                if (QueryFullProcessImageName(h, 0, sb, ref size)) return sb.ToString(0, size);
                return null;
            }
            catch { return null; }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Returns a quoted JSON string. CR and LF become spaces to keep the one-line-per-event
        /// format; null becomes an empty string.
        /// </summary>
        private static string J(string v)
        {
            if (v == null) return "\"\"";
            return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"")
                           .Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        public void Dispose()
        {
            // Set before the timer is disposed, so a tick already running stops at its next pid
            // check.
            _stop = true;
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            _suspectLastScan.Clear();
            _reported.Clear();
        }

        // ---- P/Invoke ------------------------------------------------------------------

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr h, out int exitCode);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags,
            StringBuilder exeName, ref int size);

        // -------------------------------------------------------------------------------

        private const int ScanIntervalMs = 60000;

        // Upper bound (exclusive) of the pid walk.
        private const int MaxPid = 65536;

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int STILL_ACTIVE = 259;

        private readonly Action<string> _log;
        private readonly Quarantine _quarantine;
        private Timer _timer;
        private volatile bool _stop;
        private int _busy;

        private readonly HashSet<int> _suspectLastScan = new HashSet<int>();
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
