using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Text;
using Microsoft.Win32;
using BrateLin.Engine;
namespace MisaTro.AntiMalware
{
    // Bridge exposed to the embedded web UI. Every public method here
    // can be called from script.
    public partial class Bridge : IDisposable
    {
        // --- Partial line scrapers ----------------------
        // Minimal readers for flat "key":value fields in pipe replies.
        private static string JfNum(string ln, string key)
        {
            try { var m = System.Text.RegularExpressions.Regex.Match(ln, "\"" + key + "\"\\s*:\\s*(-?\\d+)"); return m.Success ? m.Groups[1].Value : "0"; } catch { return "0"; }
        }
        private static bool JfBool(string ln, string key)
        {
            try { var m = System.Text.RegularExpressions.Regex.Match(ln, "\"" + key + "\"\\s*:\\s*(true|false)"); return m.Success && m.Groups[1].Value == "true"; } catch { return false; }
        }

        // Backup history: the newest 100 runs from bmig-history.jsonl.
        public string GetBackupHistory()
        {
            try
            {
                // Read the engine's history file directly; the pipe is only
                // asked when the file is missing or cannot be read.
                string p = System.IO.Path.Combine(BrateLinSettings.DataDir, "bmig-history.jsonl");
                if (System.IO.File.Exists(p))
                {
                    var lines = System.IO.File.ReadAllLines(p);
                    var es = new System.Collections.Generic.List<string>();
                    for (int i = lines.Length - 1; i >= 0 && es.Count < 100; i--)
                        if (!string.IsNullOrWhiteSpace(lines[i])) es.Add(lines[i].Trim());
                    return "{\"type\":\"bmig-history\",\"runs\":[" + string.Join(",", es) + "]}";
                }
            }
            catch { }
            return PipeRetry("{\"op\":\"bmig-history\"}", "bmig-history");
        }

        // ============================================================
        // AUTO BACKUP
        // The UI persists settings, shows the current state, and triggers a
        // run through the engine pipe.
        // ============================================================
        public string GetAutoBackup()
        {
            try
            {
                var s = BrateLinSettings.Load();
                string fn = "edrbk";
                string custom = (s.BmigAutoDest ?? "").Trim();
                string dest = ResolveAutoDestUi(s, fn, custom);
                string pkg = Path.Combine(dest, "Auto backup");
                string lastStamp = "";
                try
                {
                    string fp = Path.Combine(BrateLinSettings.DataDir, "bmig-auto-last.txt");
                    if (File.Exists(fp)) lastStamp = File.ReadAllText(fp).Trim();
                }
                catch { }
                // Existence: the package folder on the destination is the
                // backup. Falls back to the last-run stamp when the package
                // is protected.
                bool exists = false;
                try { exists = File.Exists(Path.Combine(pkg, "BackupInfo.json")); }
                catch { }
                if (!exists && s.BmigAutoProtect && lastStamp.Length > 0) exists = true;
                // Drive list: every ready fixed drive with its free space, so
                // the path picker can offer them.
                var ds = new System.Text.StringBuilder();
                try
                {
                    foreach (var dr in DriveInfo.GetDrives())
                    {
                        try
                        {
                            if (dr.DriveType != DriveType.Fixed || !dr.IsReady) continue;
                            if (ds.Length > 0) ds.Append(",");
                            ds.Append("{\"name\":").Append(JsonStr(dr.Name)).Append(",\"freeGB\":")
                              .Append(Math.Round(dr.AvailableFreeSpace / (1024.0 * 1024 * 1024), 1)
                                      .ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("}");
                        }
                        catch { }
                    }
                }
                catch { }
                var sb = new System.Text.StringBuilder();
                sb.Append("{\"type\":\"bmig-auto\"");
                sb.Append(",\"enabled\":").Append(s.BmigAutoEnabled ? "true" : "false");
                sb.Append(",\"custom\":").Append(JsonStr(custom));
                sb.Append(",\"dest\":").Append(JsonStr(dest));
                sb.Append(",\"pkg\":").Append(JsonStr(pkg));
                sb.Append(",\"exists\":").Append(exists ? "true" : "false");
                sb.Append(",\"lastRun\":").Append(JsonStr(lastStamp));
                sb.Append(",\"interval\":").Append(s.BmigAutoIntervalHours);
                sb.Append(",\"time\":").Append(JsonStr(s.BmigAutoTime ?? "13:30"));
                sb.Append(",\"day\":").Append(s.BmigAutoDay);
                sb.Append(",\"encrypt\":").Append(s.BmigAutoEncrypt ? "true" : "false");
                sb.Append(",\"protect\":").Append(s.BmigAutoProtect ? "true" : "false");
                sb.Append(",\"appdata\":").Append(s.BmigAutoAppData ? "true" : "false");
                sb.Append(",\"drives\":[").Append(ds).Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "{\"type\":\"bmig-auto\",\"error\":" + JsonStr(ex.Message) + "}";
            }
        }
        // Custom destination if its drive is ready; otherwise the fixed,
        // non-system drive with the most free space (system drive as last resort).
        private static string ResolveAutoDestUi(BrateLinSettings s, string folderName, string custom)
        {
            try
            {
                if (custom.Length > 0)
                {
                    try
                    {
                        string root = Path.GetPathRoot(custom);
                        if (!string.IsNullOrEmpty(root) && new DriveInfo(root).IsReady) return custom;
                    }
                    catch { }
                }
                string sysRoot = null;
                try { sysRoot = Path.GetPathRoot(Environment.SystemDirectory); } catch { }
                DriveInfo best = null;
                foreach (var dr in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (dr.DriveType != DriveType.Fixed || !dr.IsReady) continue;
                        if (sysRoot != null && string.Equals(dr.Name, sysRoot, StringComparison.OrdinalIgnoreCase)) continue;
                        if (best == null || dr.AvailableFreeSpace > best.AvailableFreeSpace) best = dr;
                    }
                    catch { }
                }
                string drive = best != null ? best.Name : sysRoot ?? "C:\\";
                return Path.Combine(drive, folderName, SafeLeafUi(Environment.MachineName));
            }
            catch { return Path.Combine("C:\\", folderName, SafeLeafUi(Environment.MachineName)); }
        }
        private static string SafeLeafUi(string x)
        {
            if (string.IsNullOrEmpty(x)) return "PC";
            foreach (char c in Path.GetInvalidFileNameChars()) x = x.Replace(c, '_');
            return x.Trim().Length == 0 ? "PC" : x.Trim();
        }
        // Run a backup NOW through the engine pipe. Deliberately not cached:
        // a forced run must never reuse a stale reply.
        public async Task<string> RunAutoBackupNow()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var resp = PipeRoundTrip("{\"op\":\"bmig-auto-run\"}", "bmig-backup");
                    return string.IsNullOrEmpty(resp) ? "{\"type\":\"bmig-backup\",\"ok\":false,\"error\":\"engine unavailable\"}" : resp;
                }
                catch (Exception ex) { return "{\"type\":\"bmig-backup\",\"ok\":false,\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }
        // Settings setters load the current settings before saving, so fields
        // the caller doesn't touch stay intact.
        public void SetAutoBackupEnabled(string on) { try { var s = BrateLinSettings.Load(); s.BmigAutoEnabled = AsBoolBm(on); s.Save(); } catch { } }
        public void SetAutoBackupDest(string path) { try { var s = BrateLinSettings.Load(); s.BmigAutoDest = (path ?? "").Trim(); s.Save(); } catch { } }
        public void SetAutoBackupSchedule(string h) { int v; if (!int.TryParse(h, out v) || v < 1) v = 24; try { var s = BrateLinSettings.Load(); s.BmigAutoIntervalHours = v; s.Save(); } catch { } }
        public void SetAutoBackupTime(string hhmm)
        {
            hhmm = (hhmm ?? "").Trim();
            bool ok = false;
            try { var pr = hhmm.Split(':'); int H = int.Parse(pr[0]), M = int.Parse(pr[1]); ok = H >= 0 && H < 24 && M >= 0 && M < 60; } catch { }
            if (!ok) hhmm = "13:30";
            try { var s = BrateLinSettings.Load(); s.BmigAutoTime = hhmm; s.Save(); } catch { }
        }
        public void SetAutoBackupDay(string d) { int v; if (!int.TryParse(d, out v) || v < 0 || v > 6) v = 0; try { var s = BrateLinSettings.Load(); s.BmigAutoDay = v; s.Save(); } catch { } }
        public void SetAutoBackupEncrypt(string on) { try { var s = BrateLinSettings.Load(); s.BmigAutoEncrypt = AsBoolBm(on); s.Save(); } catch { } }
        public void SetAutoBackupAppData(string on) { try { var s = BrateLinSettings.Load(); s.BmigAutoAppData = AsBoolBm(on); s.Save(); } catch { } }
        public void SetAutoBackupProtect(string on) { bool v = AsBoolBm(on); try { var s = BrateLinSettings.Load(); s.BmigAutoProtect = v; s.Save(); } catch { } if (!v) { try { PipeRoundTrip("{\"op\":\"bmig-auto-unlock\"}", "bmig-auto-unlock"); } catch { } } }
        private static bool AsBoolBm(string v) { v = (v ?? "").Trim().ToLowerInvariant(); return v == "true" || v == "1" || v == "on"; }

        public bool IsScanActive { get { return _scanActive; } }
        // --- Scan liveness watchdog ---------------------
        // While a scan runs we keep DataDir\scan-running.flag touched
        // (refreshed once a second, mtime acts as a heartbeat) and scan-status.json
        // updated with the current mode/count/threats. StopScanFlag() removes both.
        private void StartScanFlag(string mode)
        {
            _scanMode   = mode ?? "";
            _scanCount  = 0;
            _scanThreats = 0;
            WriteScanSignals();
            // Replace any existing timer.
            try { _scanFlagTimer?.Dispose(); } catch { }
            _scanFlagTimer = new System.Threading.Timer(
                _ => WriteScanSignals(), null, 1000, 1000);
        }

        private void WriteScanSignals()
        {
            var ts       = System.DateTime.UtcNow.ToString("o");
            try
            {
                var flagPath = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-running.flag");
                // Touch flag: the mtime refresh is the heartbeat.
                System.IO.File.WriteAllText(flagPath, ts);
            }
            catch { }
            try
            {
                var statPath = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-status.json");
                var json = "{\"running\":true"
                    + ",\"mode\":"    + JsonStr(_scanMode)
                    + ",\"count\":"   + _scanCount
                    + ",\"threats\":" + _scanThreats
                    + ",\"ts\":"      + JsonStr(ts) + "}";
                System.IO.File.WriteAllText(statPath, json);
            }
            catch { }
        }

        private void StopScanFlag()
        {
            try { _scanFlagTimer?.Dispose(); } catch { }
            _scanFlagTimer = null;
            try { System.IO.File.Delete(System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-running.flag")); }  catch { }
            try { System.IO.File.Delete(System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-status.json")); }  catch { }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { AbortScan(); } catch { }
            try { StopScanFlag(); } catch { }
        }

        // Keeps the count/threat numbers of the status file in step with the
        // scan-progress lines seen by the UI.
        private void TrackScanCounts(string line)
        {
            int n = ExtractIntField(line, "\"count\":");
            if (n >= 0) _scanCount = n;
            int t = ExtractIntField(line, "\"threats\":");
            if (t >= 0) _scanThreats = t;
        }

        // Mini JSON parser for "key":NNN. Avoids a full JSON library dependency in the UI project.
        private static int ExtractIntField(string s, string key)
        {
            int i = s.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return -1;
            i += key.Length;
            int end = i;
            while (end < s.Length && char.IsDigit(s[end])) end++;
            if (end == i) return -1;
            return int.TryParse(s.Substring(i, end - i), out var v) ? v : -1;
        }

        // Returns the JSON status object while a scan is running; "" when idle.
        // Cheap: only reads two files, no pipe round-trip.
        public string GetScanStatus()
        {
            try
            {
                var flag = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-running.flag");
                if (!System.IO.File.Exists(flag)) return "";
                var age = (System.DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(flag)).TotalSeconds;
                if (age > 5) return "";
                var stat = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-status.json");
                return System.IO.File.Exists(stat) ? System.IO.File.ReadAllText(stat) : "{\"running\":true}";
            } catch { return ""; }
        }

        // Called by the UI's Stop button: drops the cancel flag for the engine.
        public void StopRunningScan()
        {
            try
            {
                var flagPath = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-cancel.flag");
                System.IO.File.WriteAllText(flagPath, System.DateTime.UtcNow.ToString("o"));
            } catch { }
            // Also clear the pause flag if set, so the engine isn't left paused after Stop.
            try { System.IO.File.Delete(System.IO.Path.Combine(BrateLinSettings.DataDir, "scan-paused.flag")); } catch { }
        }

        // Test build: marked by ProgramData\EAgent\test-build.marker.
        public bool IsTestBuild()
        {
            try
            {
                var marker = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "EAgent", "test-build.marker");
                return System.IO.File.Exists(marker);
            }
            catch { return false; }
        }

        private static bool LicenseBlocked()
        {
            try { return BrateLin.Engine.LicenseManager.IsExpired(BrateLin.Engine.LicenseManager.Load()); }
            catch { return false; }
        }

        public void OpenScanWindow(string mode, string path)
        {
            if (LicenseBlocked()) return; // expired license: main window overlay handles it
            try { OnOpenScanWindow?.Invoke(mode ?? "quick", path ?? "", false); } catch { }
        }

        // Same as OpenScanWindow, but forces a fresh window.
        public void OpenScanWindowForce(string mode, string path)
        {
            if (LicenseBlocked()) return;
            try { OnOpenScanWindow?.Invoke(mode ?? "full", path ?? "", true); } catch { }
        }

        // Open the scan window read-only to replay a past run; no new scan is started.
        public void OpenScanWindowReadonly(string runId)
        {
            try { OnOpenScanWindowReadonly?.Invoke(runId ?? ""); } catch { }
        }

        // Open the logs tool window.
        public void OpenLogsWindow()
        {
            SpawnTool("logs");
        }
        // One-click support bundle: exports the engine log (scrubbed of the user
        // profile) to Desktop\MisaTro-support-<ts>.log and reveals it.
        public string ExportSupportBundle()
        {
            try
            {
                var src = Path.Combine(BrateLinSettings.DataDir, "logs", "bratelin.log");
                if (!File.Exists(src)) return "ERROR: log not found";
                string txt;
                try
                {
                    txt = string.Join(Environment.NewLine, ReadTailLines(src, 2 * 1024 * 1024, 5000));
                }
                catch
                {
                    txt = File.ReadAllText(src);
                }
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home)) txt = txt.Replace(home, "C:\\Users\\<USER>");
                var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var dest = Path.Combine(string.IsNullOrEmpty(desk) ? BrateLinSettings.DataDir : desk,
                    "MisaTro-support-" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                File.WriteAllText(dest, txt);
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dest + "\""); } catch { }
                return dest;
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        // Open the quarantine tool window.
        public void OpenQuarantineWindow()
        {
            SpawnTool("quarantine");
        }

        // Open the whitelist tool window so the user can manage allow-list entries.
        public void OpenWhitelistWindow()
        {
            SpawnTool("whitelist");
        }

        // Open the restore tool window.
        public void OpenRestoreWindow()
        {
            SpawnTool("restore");
        }

        // Open the Web Protect settings tool window.
        public void OpenWebProtectSettingsWindow()
        {
            SpawnTool("webprotect");
        }

        // Open the USB DLP tool window (per-device exceptions).
        public void OpenUsbDlpWindow()
        {
            SpawnTool("usb-dlp");
        }

        // Open the hardening wizard in a new instance of the app.
        public void OpenHardenWizard()
        {
            SpawnArgs("--harden");
        }

        private static void SpawnTool(string tool)
        {
            try
            {
                // Raise an existing tool window or open it in-process first.
                if (ToolWindows.TryOpen(tool)) return;
            }
            catch { }
            // Fallback: start the app as a tool window (--tool=).
            SpawnArgs("--tool=" + tool);
        }

        private static void SpawnArgs(string arguments)
        {
            try
            {
                var exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrEmpty(exe)) return;
                var psi = new ProcessStartInfo
                {
                    FileName         = exe,
                    Arguments        = arguments,
                    UseShellExecute  = false,
                    CreateNoWindow   = false,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
                };
                var p = Process.Start(psi);
                // Let the child bring its window to the foreground.
                try { if (p != null) AllowSetForegroundWindow(p.Id); } catch { }
            }
            catch { }
        }

        // ============================================================
        // scan-history helpers
        // ============================================================
        // scan_history.jsonl holds one JSON object per completed scan.
        // GetScanHistory() returns up to 500 most-recent entries, newest first.
        public string GetScanHistory()
        {
            try
            {
                var path = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan_history.jsonl");
                if (!System.IO.File.Exists(path)) return "[]";
                var raw = System.IO.File.ReadAllLines(path);
                // Newest first, capped 500. Each line is already valid JSON so
                // we just join.
                int take = Math.Min(500, raw.Length);
                var joined = new string[take];
                Array.Copy(raw, raw.Length - take, joined, 0, take);
                Array.Reverse(joined);
                var sb = new System.Text.StringBuilder("[");
                bool first = true;
                foreach (var line in joined)
                {
                    var s = line?.Trim();
                    if (string.IsNullOrEmpty(s) || s[0] != '{' || s[s.Length-1] != '}') continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(s);
                }
                return sb.Append(']').ToString();
            }
            catch { return "[]"; }
        }

        // Given an ISO timestamp + tolerance (seconds), find the scan whose
        // 'ts' field is closest. Returns JSON of the matched entry or "null".
        public string GetScanRunNearTime(string isoTs, int toleranceSeconds)
        {
            try
            {
                if (string.IsNullOrEmpty(isoTs)) return "null";
                DateTime want;
                if (!DateTime.TryParse(isoTs, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out want)) return "null";
                var wantUtc = want.ToUniversalTime();
                var path = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan_history.jsonl");
                if (!System.IO.File.Exists(path)) return "null";
                var lines = System.IO.File.ReadAllLines(path);
                string best = null;
                double bestDiff = double.MaxValue;
                foreach (var line in lines)
                {
                    var s = line?.Trim();
                    if (string.IsNullOrEmpty(s) || s[0] != '{') continue;
                    int k = s.IndexOf("\"ts\":\"", StringComparison.Ordinal);
                    if (k < 0) continue;
                    k += 6;
                    int end = s.IndexOf('"', k);
                    DateTime ts;
                    if (end < 0 || !DateTime.TryParse(s.Substring(k, end - k), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out ts)) continue;
                    double diff = Math.Abs((ts.ToUniversalTime() - wantUtc).TotalSeconds);
                    if (diff < bestDiff) { bestDiff = diff; best = s; }
                }
                return best != null && bestDiff <= toleranceSeconds ? best : "null";
            }
            catch { return "null"; }
        }

        // Newest scan-history entry with the given id; an empty id returns the latest entry.
        public string GetScanRun(string id)
        {
            try
            {
                var path = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan_history.jsonl");
                if (!System.IO.File.Exists(path)) return "null";
                var lines = System.IO.File.ReadAllLines(path);
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    var s = lines[i]?.Trim();
                    if (string.IsNullOrEmpty(s) || s[0] != '{') continue;
                    if (string.IsNullOrEmpty(id)) return s;
                    var needle = "\"id\":\"" + id + "\"";
                    if (s.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return s;
                }
                return "null";
            }
            catch { return "null"; }
        }

        // Open a file's containing folder in Explorer with the file highlighted;
        // if the file is gone, open its folder when that still exists.
        public void OpenFileLocation(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                if (System.IO.File.Exists(path))
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                }
                else
                {
                    var dir = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
                }
            }
            catch { }
        }

        // Records a scan-start event in the quarantine log.
        public void NotifyScanStart(string mode)
        {
            Dbg("NotifyScanStart mode=" + (mode ?? "?"));
            _scanActive = true; StartScanFlag(mode);
            try
            {
                var logPath = System.IO.Path.Combine(BrateLinSettings.DataDir, "quarantine", "quarantine_log.jsonl");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath));
                var sb = new System.Text.StringBuilder("{\"type\":\"scan-start\"");
                sb.Append(",\"mode\":").Append(J(mode ?? ""));
                sb.Append(",\"ts\":\"").Append(System.DateTime.UtcNow.ToString("o")).Append("\"}");
                sb.Append('\n');
                System.IO.File.AppendAllText(logPath, sb.ToString());
            }
            catch (Exception ex)
            {
                Dbg("NotifyScanStart FAIL: " + ex.Message);
            }
        }

        // Theme sync: the user's choice is persisted so it sticks across windows.
        public void SetTheme(string theme)
        {
            try
            {
                var s = BrateLinSettings.Load();
                var next = theme == "carbon" ? "carbon" : "light";
                if (s.Theme == next) return;
                s.Theme = next;
                s.Save();
                // Notify every open window of the change.
                try { BrateLin.Engine.WindowChromeHelper.RaiseThemeChanged(next == "carbon"); } catch { }
            }
            catch { }
        }
        public string GetTheme()
        {
            try { return BrateLinSettings.Load().Theme == "carbon" ? "carbon" : "light"; }
            catch { return "light"; }
        }

        // Log a finished scan run so it shows in Scan History.
        public void LogScanRun(string mode, string target, int scanned, int threats,
                               int neutralized, string elapsed, string threatsJson)
        {
            LogScanRunEx(mode, target, scanned, threats, neutralized, elapsed, threatsJson, "");
        }

        // User-initiated signature reload: drops a flag the engine polls.
        public void ReloadSignaturesNow()
        {
            try
            {
                var dir = System.IO.Path.Combine(BrateLinSettings.DataDir, "engine");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "vdb-reload-now.flag"), System.DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        public void CheckForUpdates()
        {
            // Preferred path: ask the updater over its pipe.
            try { UpgradePipe("vdb-check", "vdb-check"); } catch { }
            // Fallback channel: flag file the updater watches.
            try
            {
                var dataDir = BrateLinSettings.DataDir;
                System.IO.Directory.CreateDirectory(dataDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dataDir, "vdb-check-now.flag"), System.DateTime.UtcNow.ToString("o"));
            } catch { }
        }

        // Signature database summary for the dashboard. Reads the vdb-info.json
        // sidecar (DataDir root first, then the engine folder) and falls back to
        // vdb-version.txt, the installed md5 prefix and finally the tiq.db timestamp.
        public string GetVdbInfo()
        {
            try
            {
                var engine = Path.Combine(BrateLinSettings.DataDir, "engine");
                var db = Path.Combine(engine, "tiq.db");
                DateTime utc;
                long size;
                try
                {
                    var fi = new FileInfo(db);
                    utc = fi.LastWriteTimeUtc;
                    size = fi.Length;
                }
                catch
                {
                    utc = DateTime.UtcNow;
                    size = 0;
                }

                string version = "";
                string dateCreate = "";
                uint numSigs = 0;
                var infoPath = Path.Combine(BrateLinSettings.DataDir, "vdb-info.json");
                if (!File.Exists(infoPath)) infoPath = Path.Combine(engine, "vdb-info.json");
                if (File.Exists(infoPath))
                {
                    try
                    {
                        var txt = File.ReadAllText(infoPath);
                        var mBuild = System.Text.RegularExpressions.Regex.Match(txt, "\"build\"\\s*:\\s*(\\d+)");
                        var mSigs  = System.Text.RegularExpressions.Regex.Match(txt, "\"numSigs\"\\s*:\\s*(\\d+)");
                        var mCrcs  = System.Text.RegularExpressions.Regex.Match(txt, "\"numCrcs\"\\s*:\\s*(\\d+)");
                        var mDate  = System.Text.RegularExpressions.Regex.Match(txt, "\"dateCreate\"\\s*:\\s*\"([^\"]+)\"");
                        if (mBuild.Success) version = mBuild.Groups[1].Value;
                        uint sigs = 0, crcs = 0;
                        if (mSigs.Success) uint.TryParse(mSigs.Groups[1].Value, out sigs);
                        if (mCrcs.Success) uint.TryParse(mCrcs.Groups[1].Value, out crcs);
                        numSigs = Math.Max(sigs, crcs);
                        if (mDate.Success) dateCreate = mDate.Groups[1].Value;
                    }
                    catch { }
                }

                if (string.IsNullOrEmpty(version))
                {
                    var verPath = Path.Combine(engine, "vdb-version.txt");
                    if (File.Exists(verPath))
                    {
                        try { version = File.ReadAllText(verPath).Trim(); }
                        catch { }
                    }
                }
                // Next: md5 prefix of the installed database.
                if (string.IsNullOrEmpty(version))
                {
                    var md5Path = Path.Combine(engine, "vdb-installed.md5");
                    if (File.Exists(md5Path))
                    {
                        try { var v = File.ReadAllText(md5Path).Trim(); if (v.Length >= 8) version = v.Substring(0, 8); }
                        catch { }
                    }
                }
                // Final fallback: the .db file timestamp.
                if (string.IsNullOrEmpty(version)) version = utc.ToString("yyyyMMdd");
                if (string.IsNullOrEmpty(dateCreate)) dateCreate = utc.ToString("yyyy-MM-dd");

                var sb = new System.Text.StringBuilder("{");
                sb.Append("\"version\":\"").Append(version).Append("\",");
                sb.Append("\"dateCreate\":\"").Append(dateCreate).Append("\",");
                sb.Append("\"numSigs\":").Append(numSigs).Append(',');
                sb.Append("\"lastModifiedIso\":\"").Append(utc.ToString("o")).Append("\",");
                sb.Append("\"sizeBytes\":").Append(size);
                sb.Append('}');
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + J(ex.Message) + "}"; }
        }

        // Update status read from the engine folder:
        //   vdb-installed.md5   installed database md5
        //   vdb-pending.md5     awaiting apply
        //   vdb-status.json     download progress / phase
        //   vdb-update.log      last check verdict
        public string GetUpdateStatus()
        {
            try
            {
                var engine = Path.Combine(BrateLinSettings.DataDir, "engine");
                var installedMd5 = SafeRead(Path.Combine(engine, "vdb-installed.md5"));
                var pendingMd5   = SafeRead(Path.Combine(engine, "vdb-pending.md5"));
                var statusJson   = SafeRead(Path.Combine(engine, "vdb-status.json"));

                // The log is append-only; the last non-empty line is the most
                // recent entry, and the last [check] line gives the verdict.
                string lastLogLine = "", lastResult = "unknown", lastCheckIso = "";
                var vlog = Path.Combine(engine, "vdb-update.log");
                if (File.Exists(vlog))
                {
                    try
                    {
                        var lines = File.ReadAllLines(vlog);
                        for (var i = lines.Length - 1; i >= 0; i--) { if (!string.IsNullOrEmpty(lines[i])) { lastLogLine = lines[i]; break; } }
                        for (var i = lines.Length - 1; i >= 0; i--)
                        {
                            var l = lines[i] ?? "";
                            if (l.IndexOf("[check]", StringComparison.Ordinal) >= 0)
                            {
                                lastCheckIso = ParseLeadingIso(l);
                                if (l.IndexOf("up-to-date", StringComparison.OrdinalIgnoreCase) >= 0) { lastResult = "up-to-date"; break; }
                                if (l.IndexOf("installed", StringComparison.OrdinalIgnoreCase) >= 0) { lastResult = "installed"; break; }
                                if (l.IndexOf("EXCEPTION", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0) { lastResult = "failed"; break; }
                                break;
                            }
                        }
                    } catch { }
                }

                var sb = new System.Text.StringBuilder("{");
                sb.Append("\"installedMd5\":");    sb.Append(J(installedMd5));
                sb.Append(",\"pendingMd5\":");      sb.Append(J(pendingMd5));
                sb.Append(",\"pending\":");         sb.Append(string.IsNullOrEmpty(pendingMd5) ? "false" : "true");
                sb.Append(",\"lastCheckIso\":");   sb.Append(J(lastCheckIso));
                sb.Append(",\"lastResult\":");      sb.Append(J(lastResult));
                sb.Append(",\"lastLogLine\":");   sb.Append(J(lastLogLine));
                sb.Append(",\"status\":");          sb.Append(string.IsNullOrEmpty(statusJson) ? "{\"phase\":\"idle\",\"pct\":0,\"bytesDownloaded\":0,\"bytesExpected\":0}" : statusJson);
                sb.Append('}');
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + J(ex.Message) + "}"; }
        }

        private static string SafeRead(string p) { try { return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; } catch { return ""; } }

        // First space- or tab-delimited token of the line (the leading timestamp);
        // "" when there is none.
        private static string ParseLeadingIso(string logLine)
        {
            if (string.IsNullOrEmpty(logLine)) return "";
            var i = logLine.IndexOfAny(new[] { ' ', '\t' });
            return i <= 0 ? "" : logLine.Substring(0, i);
        }

        // Variant of LogScanRun that persists the per-file threat list plus an optional
        // status. The legacy LogScanRun forwards to this method with an empty status.
        public void LogScanRunEx(string mode, string target, int scanned, int threats,
                                 int neutralized, string elapsed, string threatsJson, string status)
        {
            _scanActive = false; StopScanFlag();
            try
            {
                var path = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan_history.jsonl");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // Unique id so the UI can link to this run.
                var id = System.DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");

                var sb = new System.Text.StringBuilder("{");
                sb.Append("\"id\":").Append(J(id));
                sb.Append(",\"ts\":\"").Append(System.DateTime.UtcNow.ToString("o")).Append('"');
                sb.Append(",\"mode\":").Append(J(mode ?? ""));
                sb.Append(",\"target\":").Append(J(target ?? ""));
                sb.Append(",\"scanned\":").Append(scanned);
                sb.Append(",\"threats\":").Append(threats);
                sb.Append(",\"neutralized\":").Append(neutralized);
                sb.Append(",\"elapsed\":").Append(J(elapsed ?? ""));
                sb.Append(",\"status\":").Append(J(status ?? ""));
                sb.Append(",\"threatList\":").Append(SafeJsonArray(threatsJson)); // JSON array (not string).
                sb.Append('}').Append('\n');
                lock (_scanHistLock)
                {
                    System.IO.File.AppendAllText(path, sb.ToString());
                }
            }
            catch { }
        }
    }
}
