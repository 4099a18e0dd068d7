using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Live progress/state file for in-flight USB on-insert scans.
    ///
    /// The service talks to the UI through files under BrateLinSettings.DataDir,
    /// so we publish one progress file PER REMOVABLE DRIVE:
    ///
    ///   DataDir\usb-scan-state-&lt;DriveLetter&gt;.json
    ///
    /// It is rewritten by the scanning task every 250 ms or every 50th file
    /// (throttled), and immediately on state changes. Writes go to a temp
    /// file first, which is then copied over the published file.
    ///
    /// The payload is hand-built compact JSON.
    ///
    /// Concurrency: _states is a ConcurrentDictionary keyed by normalized root
    /// path; each per-drive State holds its own lock. Progress for drive B
    /// never contends with drive A's flush.
    /// </summary>
    public static class UsbScanProgress
    {
        // ---------------- in-memory state (keyed by normalized root) ----------------
        private sealed class State
        {
            /// <summary>
            /// Guards multi-field updates, the lists and serialization. The counters are bumped
            /// with Interlocked outside it.
            /// </summary>
            public readonly object Lock = new object();
            public int Scanned;
            public int Threats;
            public int UsbFindings;
            public int TotalGuess;
            public DateTime StartedUtc;
            public DateTime LastFlushUtc = DateTime.MinValue;
            public bool Active;
            public bool DriveReadOnly;
            public bool KnownClean;   // VDB cache: this exact drive already scanned clean with this VDB
            public int Skipped;       // files skipped as already-known-clean (resume)
            public string CurrentFile = "";
            public string DriveRoot = "";
            public string DriveLabel = "";
            public string StartedIso = "";
            public string Status = "idle";
            public string Mode = "quick";     // "quick" | "full"
            public string KnownLastFullIso = "";
            public readonly List<ThreatEntry> ThreatList = new List<ThreatEntry>(64);
            public readonly List<string> Actions = new List<string>(8);
        }

        private sealed class ThreatEntry
        {
            public string Path;
            public string File;     // basename only - cheaper for the UI list
            public string Malware;
            public string Action;
        }

        // Concurrent dictionary: in the service several volumes can insert in
        // quick succession; each scan task touches only its own State entry.
        private static readonly ConcurrentDictionary<string, State> _states =
            new ConcurrentDictionary<string, State>(StringComparer.OrdinalIgnoreCase);

        // ---------------- keys & paths ----------------

        /// <summary>
        /// Normalizes any drive root input ("E:\", "E:", "e:") to uppercase
        /// "X:\". Use this to key _states and to name the progress file.
        /// </summary>
        private static string Key(string driveRoot)
        {
            // Empty input becomes key "", which SafeLetter turns into "X", so all such calls share
            // the X files.
            if (string.IsNullOrEmpty(driveRoot)) return "";
            string k = driveRoot.Trim();
            // Anything after the drive letter and colon is dropped: "e:\folder" and "E:" both
            // become "E:\".
            if (k.Length >= 2 && k[1] == ':') k = k.Substring(0, 2) + "\\";
            return k.ToUpperInvariant();
        }

        private static string SafeLetter(string key)
        {
            // "E:\" -> "E". Used in the filename. Falls back to "X" on anything
            // that doesn't look like a drive root (defensive, never throws).
            if (string.IsNullOrEmpty(key) || key.Length < 2) return "X";
            char ch = key[0];
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')) return char.ToUpper(ch).ToString();
            return "X";
        }

        private static string StatePath(string driveRoot)
        {
            return Path.Combine(BrateLinSettings.DataDir, "usb-scan-state-" + SafeLetter(Key(driveRoot)) + ".json");
        }

        private static string CancelFlagPath(string driveRoot)
        {
            return Path.Combine(BrateLinSettings.DataDir, "usb-scan-cancel-" + SafeLetter(Key(driveRoot)) + ".flag");
        }

        private static State Get(string driveRoot)
        {
            // Entries are created on first use, and this class never removes them.
            return _states.GetOrAdd(Key(driveRoot), _ => new State());
        }

        // ---------------- producer API (called from the engine) ----------------

        /// <summary>
        /// Resets counters, clears stale state from any prior run, and (re)
        /// writes the file with status "scanning" + Active=true. The estimate
        /// (0 = unknown) lets the UI show "37 / ~1240". Timestamp is stamped
        /// in UTC ISO-8601.
        /// </summary>
        public static void Begin(string driveRoot, string driveLabel, int totalGuess)
        {
            State st = Get(driveRoot);
            // Flush takes this same lock again; Monitor locks are re-entrant, so this does not
            // deadlock.
            lock (st.Lock)
            {
                st.Scanned = 0;
                st.Threats = 0;
                st.UsbFindings = 0;
                st.CurrentFile = "";
                st.Active = true;
                st.DriveRoot = driveRoot ?? "";
                st.DriveLabel = driveLabel ?? "";
                st.TotalGuess = Math.Max(0, totalGuess);
                st.StartedUtc = DateTime.UtcNow;
                st.StartedIso = st.StartedUtc.ToString("o");
                st.Status = "scanning";
                st.DriveReadOnly = false;
                st.Mode = "quick";
                st.KnownClean = false;
                st.KnownLastFullIso = "";
                st.Skipped = 0;
                st.ThreatList.Clear();
                st.Actions.Clear();
                // A cancel flag left over from an earlier run would otherwise stop this scan at
                // its first poll.
                try { File.Delete(CancelFlagPath(driveRoot)); } catch { /* best effort */ }
                Flush(st, driveRoot, forced: true);
            }
        }

        /// <summary>
        /// Increments the file counter and publishes a flush no more than
        /// every 250 ms (or every 50th file). Called per-file inside the scan
        /// loop, which can see 10k+ calls on a large drive - so the counter is
        /// lock-free and only the string publish is throttled.
        /// </summary>
        public static void OnFile(string driveRoot, string path)
        {
            State st = Get(driveRoot);
            // Calls before Begin or after End are ignored, so late callbacks do not change a
            // finished scan's counts.
            if (!st.Active) return;
            // The counter is bumped outside the lock to keep per-file cost low.
            Interlocked.Increment(ref st.Scanned);
            st.CurrentFile = path ?? "";
            // No timer is involved: a flush happens only on a file call, so one slow file leaves
            // the published count unchanged until the next file arrives.
            DateTime now = DateTime.UtcNow;
            // 250 ms throttle OR every 50th file (whichever is more frequent)
            // so the UI sees progress even if files are scanned very quickly.
            if (st.Scanned % 50 == 0 || (now - st.LastFlushUtc).TotalMilliseconds >= 250)
                Flush(st, driveRoot, forced: false);
        }

        /// <summary>
        /// Records a quarantined threat and forces an immediate flush so the
        /// toast banner can pop the instant the file is moved, not up to
        /// 250 ms later.
        /// </summary>
        public static void OnThreat(string driveRoot, string path, string malwareName, string action)
        {
            State st = Get(driveRoot);
            if (!st.Active) return;
            Interlocked.Increment(ref st.Threats);
            lock (st.Lock)
            {
                // The list is never trimmed during a scan; only Begin clears it.
                st.ThreatList.Add(new ThreatEntry {
                    Path = path ?? "", File = SafeFileName(path),
                    Malware = malwareName ?? "Threat", Action = action ?? "Quarantined" });
            }
            Flush(st, driveRoot, forced: true);
        }

        /// <summary>Sets the scan depth ("quick"/"full") and publishes what was
        /// known about earlier scans of this drive, so the UI can show
        /// "already clean - full scan to confirm" / "last full scan: 12 days ago".</summary>
        public static void SetMode(string driveRoot, string mode, bool knownClean, string lastFullIso)
        {
            State st = Get(driveRoot);
            lock (st.Lock)
            {
                // Any mode other than exactly "full" is stored as "quick".
                st.Mode = (mode == "full") ? "full" : "quick";
                st.KnownClean = knownClean;
                st.KnownLastFullIso = lastFullIso ?? "";
            }
            Flush(st, driveRoot, forced: true);
        }

        /// <summary>Count a file the resume cache let us skip (known-clean).</summary>
        public static void OnSkipped(string driveRoot)
        {
            State st = Get(driveRoot);
            if (!st.Active) return;
            // No flush here; the new count appears with the next flush triggered by another call.
            Interlocked.Increment(ref st.Skipped);
        }

        /// <summary>Bumps the running count of USB-specific findings.
        /// Separate from OnThreat; the UI shows this as its own badge.</summary>
        public static void OnUsbFinding(string driveRoot)
        {
            State st = Get(driveRoot);
            if (!st.Active) return;
            // No flush here either; the badge updates on the next published flush.
            Interlocked.Increment(ref st.UsbFindings);
        }

        /// <summary>Free-form log line ("Quarantined worm.exe",
        /// "Removed decoy.lnk", etc). The UI shows them as a small list
        /// under the progress bar.</summary>
        public static void AddAction(string driveRoot, string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            State st = Get(driveRoot);
            // No Active check and no flush: lines wait for the next flush and are cleared by the
            // next Begin.
            lock (st.Lock) st.Actions.Add(line);
        }

        public static void SetReadOnly(string driveRoot, bool readOnly)
        {
            State st = Get(driveRoot);
            lock (st.Lock) st.DriveReadOnly = readOnly;
            Flush(st, driveRoot, forced: true);
        }

        /// <summary>
        /// Returns true if a cancel flag file exists for this drive. The scan
        /// task polls this between files.
        /// </summary>
        public static bool IsCancelRequested(string driveRoot)
        {
            try { return File.Exists(CancelFlagPath(driveRoot)); }
            catch { return false; }
        }

        public static bool IsActive(string driveRoot)
        {
            State st;
            // Unlike Get, this never creates a State, so polling an unknown drive leaves the
            // dictionary unchanged.
            return _states.TryGetValue(Key(driveRoot), out st) && st.Active;
        }

        /// <summary>
        /// UI calls this when the toast Stop button is clicked. The scan task
        /// observes the flag file on its next poll and ends the scan.
        /// Idempotent (the flag file is simply overwritten).
        /// </summary>
        public static void RequestCancel(string driveRoot)
        {
            try
            {
                // The file name uses only the drive letter, so "e:" and "E:\" address the same
                // flag.
                string p = CancelFlagPath(driveRoot);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        /// <summary>
        /// Marks the scan done (complete or cancelled), forces a final flush,
        /// and removes the cancel flag file.
        /// </summary>
        public static void End(string driveRoot, bool cancelled)
        {
            State st = Get(driveRoot);
            lock (st.Lock)
            {
                // Active is cleared before the final flush, so the last published state shows the
                // scan as finished.
                st.Active = false;
                st.Status = cancelled ? "cancelled" : "complete";
                Flush(st, driveRoot, forced: true);
                // Deleting the flag after the final flush keeps a Stop pressed during this run
                // from carrying into the next scan.
                try { File.Delete(CancelFlagPath(driveRoot)); } catch { }
            }
        }

        /// <summary>
        /// The most-recently-started ACTIVE drive root, or null if no scan
        /// is active. Used when the UI asks "what's the active scan?"
        /// without naming a drive.
        /// </summary>
        public static string GetLatestActiveDriveRoot()
        {
            State best = null;
            string bestRoot = null;
            // Enumerating a ConcurrentDictionary does not throw under concurrent inserts; entries
            // added mid-loop may or may not be seen.
            foreach (var kv in _states)
            {
                if (!kv.Value.Active) continue;
                // On equal start times the entry seen first is kept.
                if (best == null || kv.Value.StartedUtc > best.StartedUtc)
                {
                    best = kv.Value;
                    bestRoot = kv.Key;
                }
            }
            // Returns the root as it was passed to Begin (e.g. "e:"), not the normalized key.
            return (best != null ? best.DriveRoot : null) ?? bestRoot;
        }

        /// <summary>Snapshot a state as a single compact-JSON line, or empty
        /// string if no state exists for the drive.</summary>
        public static string GetStateJson(string driveRoot)
        {
            State st;
            // Never creates state: an unknown drive yields "".
            if (!_states.TryGetValue(Key(driveRoot), out st)) return "";
            // Re-entered from Flush while this lock is already held; Monitor re-entrancy makes
            // that legal.
            lock (st.Lock)
            {
                var sb = new StringBuilder(512);
                sb.Append('{');
                sb.Append("\"driveRoot\":").Append(J(st.DriveRoot)).Append(',');
                sb.Append("\"driveLabel\":").Append(J(st.DriveLabel)).Append(',');
                sb.Append("\"filesScanned\":").Append(st.Scanned).Append(',');
                sb.Append("\"threats\":").Append(st.Threats).Append(',');
                sb.Append("\"usbFindings\":").Append(st.UsbFindings).Append(',');
                sb.Append("\"totalGuess\":").Append(st.TotalGuess).Append(',');
                sb.Append("\"currentFile\":").Append(J(st.CurrentFile)).Append(',');
                sb.Append("\"status\":").Append(J(st.Status)).Append(',');
                sb.Append("\"driveReadOnly\":").Append(st.DriveReadOnly ? "true" : "false").Append(',');
                sb.Append("\"mode\":").Append(J(st.Mode)).Append(',');
                sb.Append("\"knownClean\":").Append(st.KnownClean ? "true" : "false").Append(',');
                sb.Append("\"knownLastFull\":").Append(J(st.KnownLastFullIso)).Append(',');
                sb.Append("\"skipped\":").Append(st.Skipped).Append(',');
                sb.Append("\"started\":").Append(J(st.StartedIso)).Append(',');
                // Lists every threat since Begin, not just those since the previous flush.
                sb.Append("\"newThreats\":[");
                for (int i = 0; i < st.ThreatList.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var t = st.ThreatList[i];
                    sb.Append('{');
                    sb.Append("\"path\":").Append(J(t.Path)).Append(',');
                    sb.Append("\"file\":").Append(J(t.File)).Append(',');
                    sb.Append("\"malware\":").Append(J(t.Malware)).Append(',');
                    sb.Append("\"action\":").Append(J(t.Action));
                    sb.Append('}');
                }
                sb.Append("],\"actions\":[");
                for (int i = 0; i < st.Actions.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(J(st.Actions[i]));
                }
                sb.Append("]}");
                return sb.ToString();
            }
        }

        // ---------------- write via temp file ----------------

        private static void Flush(State st, string driveRoot, bool forced)
        {
            try
            {
                lock (st.Lock)
                {
                    // Stamped before the write, so a failed write still resets the 250 ms throttle
                    // window.
                    st.LastFlushUtc = DateTime.UtcNow;
                    string json = GetStateJson(driveRoot);
                    string p = StatePath(driveRoot);
                    string tmp = p + ".tmp";
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    // Two-step write: write to .tmp, then copy it over the
                    // published file and remove the .tmp.
                    File.WriteAllText(tmp, json);
                    // If the copy fails the published file keeps its previous content; the .tmp is
                    // removed either way.
                    try { File.Copy(tmp, p, overwrite: true); } catch { }
                    try { File.Delete(tmp); } catch { }
                }
            }
            catch { /* progress is best-effort */ }
        }

        private static string SafeFileName(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            // Path.GetFileName throws on invalid path characters in .NET Framework, so the raw
            // path is shown instead.
            try { return Path.GetFileName(p); } catch { return p; }
        }

        /// <summary>JSON-quote a string, escaping backslash, quote, CR, LF, TAB,
        /// and the other ASCII controls as \uXXXX. Defensive against paths
        /// that legitimately contain backslashes ("C:\..." on Windows).</summary>
        private static string J(string s)
        {
            // Null becomes an empty JSON string, never JSON null, so the UI always receives a
            // string.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
