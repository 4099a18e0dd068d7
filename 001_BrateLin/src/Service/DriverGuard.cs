/*
 * Watches the registry's Services key for newly added service entries and scores each new kernel
 * or file-system driver for signs of a vulnerable-driver deployment. Start opens the key, builds a
 * baseline of known service names kept in a text file, creates a stop event and an auto-reset
 * change event, arms a one-shot registry notification and starts a background thread. Each
 * notification wakes Loop, which diffs the current subkeys against the baseline, inspects each new
 * name, adds it to the baseline, saves the file and re-arms. Findings go to the log, a JSON-lines
 * event file, Detections and the quarantine alert log. Dispose signals the stop event before it
 * closes any handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BrateLin.Engine;
using Microsoft.Win32;

namespace BrateLin.Service
{
    public sealed class DriverGuard : IDisposable
    {
        private readonly Action<string> _log;
        private readonly Quarantine _quarantine;
        /// <summary>
        /// _stop is volatile because Dispose sets it on another thread while Loop reads it between
        /// waits.
        /// </summary>
        private Thread _thread; private volatile bool _stop = false;
        private RegistryKey _services; private string _baselinePath;

        /// <summary>
        /// These are compared against the service entry's Type and Start registry values in
        /// Inspect.
        /// </summary>
        private const int SERVICE_KERNEL_DRIVER = 0x00000001;
        private const int SERVICE_FILE_SYSTEM_DRIVER = 0x00000002;
        private const int SERVICE_DEMAND_START = 0x00000003;
        /// <summary>
        /// This notify filter fires when subkeys are added or deleted, which is how a new service
        /// registration shows up under Services.
        /// </summary>
        private const int REG_NOTIFY_CHANGE_NAME = 0x00000001;
        private const uint INFINITE = 0xFFFFFFFF;

        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateEvent(IntPtr attrs, bool manualReset, bool initialState, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetEvent(IntPtr hEvent);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForMultipleObjects(uint count, IntPtr[] handles, bool waitAll, uint ms);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// _stopEvent is manual-reset, so it stays signalled once set. _changeEvent is auto-reset,
        /// so each wait consumes one registry notification. Both stay zero if Start fails before
        /// creating them, which Dispose checks for.
        /// </summary>
        private IntPtr _stopEvent = IntPtr.Zero, _changeEvent = IntPtr.Zero;
        /// <summary>
        /// This is the case-insensitive set of service names already accepted. It grows as new
        /// services are inspected and is mirrored to the baseline file.
        /// </summary>
        private HashSet<string> _baseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Known-vulnerable drivers abused for BYOVD.
        private static readonly HashSet<string> KnownAbusedDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "rtcore64.sys","gdrv.sys","dbutil_2_3.sys","aswarpot.sys","iqvw64e.sys",
            "procexp152.sys","mhyprot2.sys","truesight.sys","kprocesshacker.sys",
            "viragt64.sys","winring0x64.sys","speedfan.sys","atillk64.sys" };

        /// <summary>
        /// A null log becomes a no-op. Quarantine may be null; it is only used through a
        /// null-conditional call.
        /// </summary>
        public DriverGuard(Action<string> log, Quarantine quarantine) { _log = log ?? delegate(string _) { }; _quarantine = quarantine; }

        public void Start()
        {
            try
            {
                _baselinePath = Path.Combine(BrateLinSettings.DataDir, "driver-baseline.txt");
                // The 64-bit registry view is opened so that a 32-bit process still sees the real
                // Services key. Read-only access is enough because the key is only enumerated and
                // watched.
                _services = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                       .OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false);
                if (_services == null) { _log("[driver-guard] cannot open Services key — not armed."); return; }
                LoadOrCreateBaseline();

                _stopEvent = CreateEvent(IntPtr.Zero, true, false, null);
                _changeEvent = CreateEvent(IntPtr.Zero, false, false, null);
                // Arming before the thread starts means a registration that lands before the first
                // wait still leaves the auto-reset change event signalled, and the first wait
                // picks it up.
                Arm();

                _thread = new Thread(Loop) { IsBackground = true, Name = "DriverGuard" };
                _thread.Start();
                _log("[driver-guard] armed — watching for new kernel drivers (baseline " + _baseline.Count + " services).");
            }
            catch (Exception ex) { _log("[driver-guard] start failed: " + ex.Message); }
        }

        /// <summary>
        /// If the file exists, its non-blank trimmed lines are loaded and merged with the live
        /// subkeys, and the file is saved only when the merge added names. If the file is absent or
        /// reading throws, the live set replaces the baseline and is written out. Either way,
        /// services present at startup are never inspected.
        /// </summary>
        private void LoadOrCreateBaseline()
        {
            HashSet<string> live = SubKeySet(_services);
            try
            {
                if (File.Exists(_baselinePath))
                {
                    foreach (string l in File.ReadAllLines(_baselinePath))
                    { string k = (l ?? "").Trim(); if (k.Length > 0) _baseline.Add(k); }
                    // Always treat the CURRENT set as legitimate on startup (first install /
                    // benign upgrades): adding missing ones means guard protects future drivers.
                    bool grew = false;
                    foreach (string k in live) if (_baseline.Add(k)) grew = true;
                    if (grew) SaveBaseline();
                    return;
                }
            }
            catch (Exception ex) { _log("[driver-guard] baseline read failed: " + ex.Message); }
            _baseline = live; SaveBaseline();
        }

        /// <summary>
        /// The new list is written to a .tmp sibling first, then the old file is deleted and the
        /// temp file moved into place, so a failed write leaves the previous baseline on disk. All
        /// errors are swallowed.
        /// </summary>
        private void SaveBaseline()
        {
            try { string tmp = _baselinePath + ".tmp"; File.WriteAllLines(tmp, new List<string>(_baseline)); if (File.Exists(_baselinePath)) File.Delete(_baselinePath); File.Move(tmp, _baselinePath); } catch { }
        }

        /// <summary>
        /// RegNotifyChangeKeyValue reports only one change per registration, so it is called again
        /// after every wakeup. asynchronous=true makes it return at once and signal _changeEvent
        /// later; watchSubtree=false limits it to direct children of Services.
        /// </summary>
        private void Arm() { try { RegNotifyChangeKeyValue(_services.Handle.DangerousGetHandle(), false, REG_NOTIFY_CHANGE_NAME, _changeEvent, true); } catch { } }

        private void Loop()
        {
            IntPtr[] handles = new IntPtr[] { _stopEvent, _changeEvent };
            while (!_stop)
            {
                // This returns 0 when the stop event is signalled and 1 for the change event. When
                // both are set the lowest index is reported, so a stop request wins.
                uint sig = WaitForMultipleObjects(2, handles, false, INFINITE);
                if (_stop || sig == 0) break;
                // An exception in the diff is logged and the loop still re-arms, so one bad pass
                // does not end monitoring.
                try { DiffAndReport(); } catch (Exception ex) { _log("[driver-guard] diff failed: " + ex.Message); }
                Arm();
            }
        }

        /// <summary>
        /// The diff runs one way only: names absent from the baseline are inspected, and services
        /// that were removed are ignored.
        /// </summary>
        private void DiffAndReport()
        {
            HashSet<string> now = SubKeySet(_services);
            List<string> added = new List<string>();
            foreach (string k in now) if (!_baseline.Contains(k)) added.Add(k);
            if (added.Count == 0) return;
            foreach (string svc in added)
            {
                // Inspect failures are swallowed so that one unreadable entry does not keep the
                // rest from being accepted into the baseline.
                try { Inspect(svc); } catch { }
                _baseline.Add(svc); // accept after assessment (prevents re-flagging the same service)
            }
            SaveBaseline();
        }

        /// <summary>
        /// Points are known-abused file name 70, user or temp location 40, unsigned existing file
        /// 35, file already gone 25 and demand start 10. Totals below 45 are dropped and 80 or more
        /// is high. For example, a known name that is unsigned scores 105 (high), a temp-folder
        /// driver with demand start scores 50 (medium), and an unsigned driver in System32\drivers
        /// with another start type scores 35 and is not reported.
        /// </summary>
        private void Inspect(string svcName)
        {
            int type = 0, start = -1;
            string imagePath = "";
            using (RegistryKey k = _services.OpenSubKey(svcName, false))
            {
                if (k == null) return;
                type = ToInt(k.GetValue("Type"), 0);
                start = ToInt(k.GetValue("Start"), -1);
                // A missing ImagePath yields an empty string, which ResolveDriverPath turns into
                // null. No file checks then run, and only the demand-start points can apply.
                imagePath = Convert.ToString(k.GetValue("ImagePath") ?? "");
            }
            // Only care about kernel/file-system drivers.
            if (type != SERVICE_KERNEL_DRIVER && type != SERVICE_FILE_SYSTEM_DRIVER) return;

            string file = ResolveDriverPath(imagePath);
            string nameOnly = "";
            try { nameOnly = Path.GetFileName(file ?? ""); } catch { }

            int score = 0; List<string> why = new List<string>();
            bool known = nameOnly.Length > 0 && KnownAbusedDrivers.Contains(nameOnly);
            if (known) { score += 70; why.Add("known-abused driver (" + nameOnly + ")"); }
            if (!string.IsNullOrEmpty(file) && IsSuspiciousLocation(file)) { score += 40; why.Add("driver loaded from a user/temp folder, not System32\\drivers"); }
            bool signed = false;
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                try { signed = CatalogTrust.IsTrustedSigned(file); } catch { }
                if (!signed) { score += 35; why.Add("driver is not validly signed"); }
            }
            else if (!string.IsNullOrEmpty(file)) { score += 25; why.Add("driver file already removed after registration"); }
            // On-demand manual drivers (Start=3) are a classic BYOVD deploy path
            if (start == SERVICE_DEMAND_START) { score += 10; why.Add("on-demand start"); }
            if (score < 45) return;

            string sev = score >= 80 ? "high" : "medium";
            string detail = string.Join(" · ", why);
            // file ?? imagePath falls back to the raw registry text when the path could not be
            // resolved.
            _log("[driver-guard] SUSPICIOUS driver registration (" + sev + ", score=" + score + "): '" + svcName + "' -> " + (file ?? imagePath) + "  [" + detail + "]");
            WriteEvent(svcName, file ?? imagePath, sev, score, detail, signed, known);
            // Alert only — we report, we never delete or disable a driver.
            try { Detections.Log("System Guard", "Driver.Suspicious.Registration", "Vulnerable driver", file ?? imagePath, "Alerted (not removed)"); } catch { }
            try { _quarantine?.LogAlert("Driver.Suspicious.Registration", file ?? imagePath, "Vulnerable driver", "driver-guard"); } catch { }
        }

        /// <summary>
        /// Appends one JSON object per line to system-guard-events.jsonl, building the text by hand
        /// with J escaping each string. The location field is a fixed string, and any I/O error is
        /// dropped.
        /// </summary>
        private void WriteEvent(string name, string path, string sev, int score, string reason, bool signed, bool known)
        {
            try
            {
                string f = Path.Combine(BrateLinSettings.DataDir, "system-guard-events.jsonl");
                string j = "{\"ts\":\"" + DateTime.UtcNow.ToString("o") + "\",\"module\":\"driver-guard\",\"kind\":\"driver\",\"name\":" + J(name) + ",\"value\":" + J(path) + ",\"severity\":" + J(sev) + ",\"score\":" + score + ",\"signed\":" + (signed ? "true" : "false") + ",\"knownAbused\":" + (known ? "true" : "false") + ",\"reason\":" + J(reason) + ",\"location\":\"HKLM\\\\...\\\\Services\"}\n";
                File.AppendAllText(f, j);
            }
            catch { }
        }

        /// <summary>
        /// Normalises the ImagePath forms seen in service entries. For example, \??\C:\x\a.sys
        /// becomes C:\x\a.sys; \SystemRoot\System32\drivers\a.sys and System32\drivers\a.sys both
        /// land under the Windows folder; a single leading backslash is also taken relative to the
        /// Windows folder. Environment variables are then expanded, the result is made absolute,
        /// and any exception yields null.
        /// </summary>
        private static string ResolveDriverPath(string imagePath)
        {
            try
            {
                string p = (imagePath ?? "").Trim().Trim('"');
                if (p.Length == 0) return null;
                if (p.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase)) p = p.Substring(4);
                else if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), p.Substring(12));
                else if (p.StartsWith(@"\", StringComparison.Ordinal) && !p.StartsWith(@"\\", StringComparison.Ordinal)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), p.TrimStart('\\'));
                else if (!Path.IsPathRooted(p)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), p);
                p = Environment.ExpandEnvironmentVariables(p);
                return Path.GetFullPath(p);
            }
            catch { return null; }
        }

        /// <summary>
        /// The check is made case-insensitive by lowercasing both sides. Paths under
        /// System32\drivers or System32\DriverStore are never flagged. Otherwise any listed segment
        /// anywhere in the path flags it, so C:\Users\x\AppData\y.sys and C:\ProgramData\z.sys
        /// return true while C:\Program Files\v\w.sys returns false.
        /// </summary>
        private static bool IsSuspiciousLocation(string file)
        {
            try
            {
                string lower = file.ToLowerInvariant();
                string winDir = (Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "").ToLowerInvariant();
                // Normal homes for drivers
                if (lower.StartsWith(winDir + @"\system32\drivers\", StringComparison.Ordinal)) return false;
                if (lower.StartsWith(winDir + @"\system32\driverstore\", StringComparison.Ordinal)) return false;
                // Classic deploy spots
                return lower.Contains(@"\temp\") || lower.Contains(@"\tmp\") || lower.Contains(@"\appdata\")
                    || lower.Contains(@"\downloads\") || lower.Contains(@"\users\") || lower.Contains(@"\programdata\")
                    || lower.Contains(@"\$recycle.bin\") || lower.Contains(@"\public\");
            }
            catch { return false; }
        }

        /// <summary>
        /// Convert.ToInt32 handles the boxed DWORD read from Type and Start. Null or an
        /// unconvertible value gives the caller's default.
        /// </summary>
        private static int ToInt(object v, int dflt) { try { return v == null ? dflt : Convert.ToInt32(v); } catch { return dflt; } }
        /// <summary>
        /// Any enumeration error yields an empty set, so a diff then sees nothing new instead of
        /// throwing.
        /// </summary>
        private static HashSet<string> SubKeySet(RegistryKey k) { var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase); try { foreach (string n in k.GetSubKeyNames()) s.Add(n); } catch { } return s; }
        /// <summary>
        /// Produces a quoted JSON string: backslashes and quotes are escaped, CR and LF become
        /// spaces, and null becomes an empty string.
        /// </summary>
        private static string J(string v) { if (v == null) return "\"\""; return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\""; }

        /// <summary>
        /// The stop flag and event are set first, so the thread leaves its wait before the key and
        /// event handles it waits on are closed. The join gives up after 1.5 s.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            try { if (_stopEvent != IntPtr.Zero) SetEvent(_stopEvent); } catch { }
            try { _thread?.Join(1500); } catch { }
            try { _services?.Dispose(); } catch { }
            try { if (_changeEvent != IntPtr.Zero) CloseHandle(_changeEvent); } catch { }
            try { if (_stopEvent != IntPtr.Zero) CloseHandle(_stopEvent); } catch { }
        }
    }
}
