using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// USB Guard: notices removable drives as they are inserted and scans each one by the
    /// insert behaviour in settings ("off", "quick", "full", "ask"). A drive scan vaccinates
    /// and unhides (UsbProtection), analyses shortcuts, scans files with the engine, runs the
    /// remediation pass after an infection (UsbRemediation), publishes live progress for the
    /// tray (UsbScanProgress) and records the drive in the scan history (UsbScanHistory) and
    /// in usb_events.jsonl for the main window. Inserted drives are also handed to the live
    /// LNK watcher.
    /// </summary>
    public sealed class UsbGuard : IDisposable
    {
        private readonly TQScanEngine _engine;
        private readonly Quarantine _quarantine;
        private readonly PublisherGuard _guard;
        private readonly LnkLiveWatcher _lnkWatcher;
        private readonly Action<string> _log;
        private readonly HashSet<string> _present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Timer _poll;
        private int _polling;
        private volatile bool _stop;

        private const int PollMs = 3000;

        public UsbGuard(TQScanEngine engine, Quarantine quarantine, PublisherGuard guard, LnkLiveWatcher lnkWatcher, Action<string> log)
        {
            _engine = engine;
            _quarantine = quarantine;
            _guard = guard;
            _lnkWatcher = lnkWatcher;
            _log = log ?? delegate { };
        }

        /// <summary>
        /// Drives already present at start are watched for shortcuts but not scanned; every
        /// drive that appears later counts as inserted.
        /// </summary>
        public void Start()
        {
            foreach (string root in RemovableRoots())
            {
                _present.Add(root);
                if (_lnkWatcher != null) _lnkWatcher.AddDrive(root);
            }
            _poll = new Timer(_ => Poll(), null, PollMs, PollMs);
            _log("[usb] guard armed — " + _present.Count + " removable drive(s) present.");
        }

        private void Poll()
        {
            if (_stop || Interlocked.Exchange(ref _polling, 1) == 1) return;
            try
            {
                var now = new HashSet<string>(RemovableRoots(), StringComparer.OrdinalIgnoreCase);
                foreach (string root in now)
                    if (_present.Add(root)) OnInserted(root);
                foreach (string root in new List<string>(_present))
                    if (!now.Contains(root))
                    {
                        _present.Remove(root);
                        if (_lnkWatcher != null) _lnkWatcher.RemoveDrive(root);
                        _log("[usb] drive removed: " + root);
                    }
            }
            catch (Exception ex) { _log("[usb] poll failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref _polling, 0); }
        }

        private static IEnumerable<string> RemovableRoots()
        {
            var roots = new List<string>();
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                        string root = d.RootDirectory.FullName;
                        if (UsbProtection.IsUefiHelperPartition(root)) continue;
                        roots.Add(root);
                    }
                    catch { }
                }
            }
            catch { }
            return roots;
        }

        private void OnInserted(string root)
        {
            BrateLinSettings s;
            try { s = BrateLinSettings.Load(); } catch { s = new BrateLinSettings(); }
            if (!s.UsbProtectionEnabled) return;
            if (s.UsbLnkAnalyzerEnabled && _lnkWatcher != null) _lnkWatcher.AddDrive(root);
            string label = Label(root);
            string behavior = BrateLinSettings.NormalizeInsertBehavior(s.UsbInsertBehavior);
            _log("[usb] drive inserted: " + root + " '" + label + "' (insert behaviour " + behavior + ")");
            if (behavior == "off") return;
            if (behavior == "ask")
            {
                TrayEvent("usb-ask", root, label);
                return;
            }
            var t = new Thread(() =>
            {
                try { ScanDrive(root, behavior); }
                catch (Exception ex) { _log("[usb] scan of " + root + " failed: " + ex.Message); }
            }) { IsBackground = true, Name = "BrateLin-UsbScan" };
            t.Start();
        }

        /// <summary>
        /// Scans one drive root ("quick": the root and one level of folders; "full": every
        /// folder). A drive once recorded as infected is always scanned in full. Returns the
        /// number of threats removed.
        /// </summary>
        public int ScanDrive(string root, string mode)
        {
            BrateLinSettings s;
            try { s = BrateLinSettings.Load(); } catch { s = new BrateLinSettings(); }
            string label = Label(root);
            uint serial = VolumeSerial(root);
            long size = TotalSize(root);
            string vdbTag = VdbTag();
            string cfg = s.BuildScanConfig(false);
            string action = BrateLinSettings.NormalizeAction(s.OnDemandAction);
            long maxBytes = s.UsbMaxMB > 0 ? s.UsbMaxMB * 1024L * 1024L : long.MaxValue;

            DateTime lastInfected; int lastThreats;
            if (UsbRemediation.WasPreviouslyInfected(root, out lastInfected, out lastThreats))
            {
                _log("[usb] " + root + " was infected before (" + lastThreats + " threat(s), " + lastInfected.ToString("o") + ") — full scan.");
                mode = "full";
            }
            mode = mode == "full" ? "full" : "quick";
            UsbScanHistory.Entry prior = UsbScanHistory.Lookup(serial, size);

            TrayEvent("usb-scan-open", root, label);
            UsbScanProgress.Begin(root, label, 0);
            UsbScanProgress.SetMode(root, mode, prior.Found && prior.KnownClean && prior.VdbTag == vdbTag,
                                    prior.Found ? prior.LastFull.ToString("o") : "");
            bool readOnly = UsbProtection.IsWriteProtected(root);
            UsbScanProgress.SetReadOnly(root, readOnly);
            _log("[usb] scanning " + root + " (" + mode + (readOnly ? ", write-protected" : "") + ")");

            var findings = new List<UsbProtection.Finding>();
            if (!readOnly)
            {
                if (s.UsbVaccineEnabled)
                {
                    UsbProtection.Finding? v = UsbProtection.ApplyVaccine(root);
                    if (v != null) findings.Add(v.Value);
                }
                if (s.UsbUnhideEnabled) findings.AddRange(UsbProtection.UnhideAndRepair(root));
            }
            foreach (var f in findings) Finding(root, f);

            var infectedPaths = new List<string>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int threats = 0, files = 0;
            bool cancelled = false;
            foreach (string path in Files(root, mode == "full"))
            {
                if (_stop || UsbScanProgress.IsCancelRequested(root)) { cancelled = true; break; }
                files++;
                UsbScanProgress.OnFile(root, path);
                try
                {
                    if (s.UsbLnkAnalyzerEnabled && path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        UsbProtection.Finding? lf = UsbProtection.AnalyzeLnk(path);
                        if (lf != null)
                        {
                            var f = lf.Value;
                            if (f.AutoAction && !readOnly)
                            {
                                // The detail opens with the scorer's family: "<family> (score n): ...".
                                int cut = f.Detail.IndexOf(" (score", StringComparison.Ordinal);
                                string family = cut > 0 ? f.Detail.Substring(0, cut) : "Worm.LNK";
                                if (Remove(root, new ScanResult(path, ScanVerdict.Infected, family, null, "Worm"), "quarantine"))
                                { threats++; infectedPaths.Add(path); names.Add(family); }
                                UsbScanProgress.OnUsbFinding(root);
                                findings.Add(f);
                            }
                            else Finding(root, new UsbProtection.Finding { Kind = f.Kind, Path = f.Path, Detail = f.Detail, AutoAction = false });
                            continue;
                        }
                    }
                    if (s.UsbRootLauncherEnabled && UsbProtection.IsSuspiciousRootLauncher(path, root))
                        Finding(root, new UsbProtection.Finding { Kind = "launcher", Path = path, Detail = "Program at the drive root: " + Path.GetFileName(path), AutoAction = false });

                    var fi = new FileInfo(path);
                    if (!fi.Exists || fi.Length > maxBytes || _engine == null) continue;
                    ScanResult r = _engine.ScanFile(path, cfg);
                    if (r == null || r.Verdict != ScanVerdict.Infected) continue;
                    string signer;
                    if (_guard != null && _guard.ShouldSuppress(r, out signer))
                    {
                        _log("[usb] allowed (trusted publisher " + signer + "): " + path);
                        continue;
                    }
                    if (readOnly) { UsbScanProgress.OnThreat(root, path, r.MalwareName, "Found (drive is write-protected)"); threats++; continue; }
                    if (Remove(root, r, action)) { threats++; infectedPaths.Add(path); names.Add(r.MalwareName); }
                }
                catch (Exception ex) { _log("[usb] " + path + ": " + ex.Message); }
            }

            if (threats > 0 && !readOnly && s.UsbRemediationEnabled)
            {
                UsbRemediation.Result rem = UsbRemediation.ApplyAfterInfection(root, infectedPaths, names, _engine, _quarantine, _guard, cfg, action, _log);
                if (rem.DecoyLnksRemoved > 0) UsbScanProgress.AddAction(root, "Removed " + rem.DecoyLnksRemoved + " decoy shortcut(s)");
                if (rem.DuplicateThreatsRemoved > 0) UsbScanProgress.AddAction(root, "Removed " + rem.DuplicateThreatsRemoved + " copy(ies) of the threat");
                if (rem.AutorunInfsRemoved > 0) UsbScanProgress.AddAction(root, "Deleted autorun.inf");
                if (rem.RebootDeleteQueued > 0) UsbScanProgress.AddAction(root, rem.RebootDeleteQueued + " file(s) removed at next restart");
                threats += rem.DuplicateThreatsRemoved;
            }

            UsbScanHistory.Record(serial, size, vdbTag, mode, !cancelled && threats == 0, threats, label, _log);
            UsbEvent(root, label, mode, files, threats, findings.Count, cancelled);
            UsbScanProgress.End(root, cancelled);
            _log("[usb] " + root + (cancelled ? " scan cancelled" : " scan complete") + ": " + files + " file(s), " + threats + " threat(s), " + findings.Count + " USB finding(s).");
            return threats;
        }

        private bool Remove(string root, ScanResult r, string action)
        {
            string state;
            try
            {
                _quarantine.Apply(r, action, "usb", out state, null, null);
                _log("[usb] THREAT " + r.MalwareName + " at " + r.FilePath + " -> " + state);
                UsbScanProgress.OnThreat(root, r.FilePath, r.MalwareName, File.Exists(r.FilePath) ? "Found" : "Quarantined");
                UsbScanProgress.AddAction(root, (File.Exists(r.FilePath) ? "Found " : "Quarantined ") + Path.GetFileName(r.FilePath));
                return !File.Exists(r.FilePath);
            }
            catch (Exception ex) { _log("[usb] quarantine failed for " + r.FilePath + ": " + ex.Message); return false; }
        }

        private void Finding(string root, UsbProtection.Finding f)
        {
            UsbScanProgress.OnUsbFinding(root);
            UsbScanProgress.AddAction(root, f.Detail);
            _log("[usb] " + f.Kind + (f.AutoAction ? " (done)" : " (review)") + ": " + f.Detail + " — " + f.Path);
        }

        // Quick: the root and one level of folders. Full: every folder. Folders that cannot be
        // listed are skipped; the vaccine folder is never entered.
        private static IEnumerable<string> Files(string root, bool full)
        {
            var stack = new Stack<KeyValuePair<string, int>>();
            stack.Push(new KeyValuePair<string, int>(root, 0));
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                string[] files = null, dirs = null;
                try { files = Directory.GetFiles(cur.Key); } catch { }
                if (files != null) foreach (string f in files) yield return f;
                if (!full && cur.Value >= 1) continue;
                try { dirs = Directory.GetDirectories(cur.Key); } catch { }
                if (dirs == null) continue;
                foreach (string d in dirs)
                {
                    if (string.Equals(Path.GetFileName(d), "autorun.inf", StringComparison.OrdinalIgnoreCase)) continue;
                    stack.Push(new KeyValuePair<string, int>(d, cur.Value + 1));
                }
            }
        }

        // ---------------- drive identity ----------------

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string root, StringBuilder volName, int volNameSize, out uint serial,
            out uint maxComponent, out uint fsFlags, StringBuilder fsName, int fsNameSize);

        // The volume serial; a folder standing in for a drive (no volume call on this host) is
        // keyed by its full path so it still has a history.
        private static uint VolumeSerial(string root)
        {
            try
            {
                uint serial, maxc, flags;
                if (GetVolumeInformation(root, new StringBuilder(261), 261, out serial, out maxc, out flags, new StringBuilder(261), 261) && serial != 0)
                    return serial;
            }
            catch { }
            uint h = 2166136261;
            string p;
            try { p = Path.GetFullPath(root).TrimEnd('\\', '/').ToUpperInvariant(); } catch { p = root ?? ""; }
            foreach (char c in p) { h ^= c; h *= 16777619; }
            return h == 0 ? 1u : h;
        }

        private static string Label(string root)
        {
            try { if (UsbProtection.DriveRoot(root) != null) return new DriveInfo(root).VolumeLabel ?? ""; } catch { }
            try { return Path.GetFileName(Path.GetFullPath(root).TrimEnd('\\', '/')); } catch { return ""; }
        }

        private static long TotalSize(string root)
        {
            try { if (UsbProtection.DriveRoot(root) != null) return new DriveInfo(root).TotalSize; } catch { }
            return 0;
        }

        // "md5@version" of the live signature database, so a drive scanned clean with it is
        // known clean until the next update.
        private static string VdbTag()
        {
            string dir = Path.Combine(BrateLinSettings.DataDir, "engine");
            string md5 = "", ver = "";
            try { string p = Path.Combine(dir, "vdb-installed.md5"); if (File.Exists(p)) md5 = File.ReadAllText(p).Trim(); } catch { }
            try { string p = Path.Combine(dir, "vdb-version.txt"); if (File.Exists(p)) ver = File.ReadAllText(p).Trim(); } catch { }
            return md5 + "@" + ver;
        }

        // ---------------- files the tray and the main window read ----------------

        // A line in the quarantine log that the tray's detection watcher turns into the USB
        // scan window ("usb-scan-open") or the ask toast ("usb-ask").
        private void TrayEvent(string type, string root, string label)
        {
            try
            {
                string line = "{\"type\":\"" + type + "\",\"root\":" + J(root) + ",\"label\":" + J(label) + ",\"ts\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
                Directory.CreateDirectory(Path.GetDirectoryName(_quarantine.LogPath));
                File.AppendAllText(_quarantine.LogPath, line + Environment.NewLine);
            }
            catch { }
        }

        private void UsbEvent(string root, string label, string mode, int files, int threats, int findings, bool cancelled)
        {
            try
            {
                string line = "{\"ts\":\"" + DateTime.UtcNow.ToString("o") + "\",\"event\":\"scan\",\"drive\":" + J(root) + ",\"label\":" + J(label)
                            + ",\"mode\":" + J(mode) + ",\"files\":" + files + ",\"threats\":" + threats + ",\"findings\":" + findings
                            + ",\"cancelled\":" + (cancelled ? "true" : "false") + "}";
                Directory.CreateDirectory(BrateLinSettings.DataDir);
                File.AppendAllText(Path.Combine(BrateLinSettings.DataDir, "usb_events.jsonl"), line + "\n");
            }
            catch { }
        }

        private static string J(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        public void Dispose()
        {
            _stop = true;
            try { _poll?.Dispose(); } catch { }
            _poll = null;
        }
    }
}
