/*
 * Lets a caller read and change the anti-malware settings and run USB, remediation and
 * script-scanning actions, mostly returning JSON text built by hand. Every setter loads a fresh
 * BrateLinSettings, changes one or two fields and saves at once, so no settings object is kept
 * between calls and each call sees what the previous Save wrote. The USB methods enumerate
 * DriveInfo, keep only removable drives that report ready, and pass their roots to UsbProtection
 * or to the OnOpenScanWindow handler. The manual sanitize sends one JSON request over the scan
 * named pipe and waits for a matching reply line. The event and remediation readers scan
 * JSON-lines files under DataDir from the end and return raw lines, with the text "null" or "[]"
 * when there is nothing to return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.IO.Pipes;
using Microsoft.Win32;
using BrateLin.Engine;

namespace MisaTro.AntiMalware
{
    public partial class Bridge : IDisposable
    {
        /// <summary>Cache-only prune: removes scan-cache entries whose extension the on-demand scan settings
        /// would not scan (checked via OdShouldScanExtension), keeping the version header. Writes the pruned
        /// cache back encrypted and drops the legacy plaintext cache if that was the source.
        /// Returns the count removed (0 on no-change or error).</summary>
        public int PruneScanCacheToMode()
        {
            // Any failure to read, decrypt or write lands in the outer catch and returns 0, so a
            // failed write reports nothing removed and leaves the legacy file alone.
            try
            {
                BrateLinSettings ss = BrateLinSettings.Load();
                string dir = Path.Combine(BrateLinSettings.DataDir, "engine");
                string encPath = Path.Combine(dir, "scan-cache.bin");
                string legPath = Path.Combine(dir, "scan-cache.txt");
                // haveLegacy is set only when the plaintext file was the source, so that file is
                // deleted only after its content has been rewritten encrypted.
                string src = "";
                bool haveLegacy = false;
                // The encrypted cache wins when both files exist. The plaintext file is read only
                // when no .bin exists, and a failed legacy read leaves src empty.
                if (File.Exists(encPath))            src = CacheCrypto.ReadTextFile(encPath);
                else if (File.Exists(legPath))       { try { src = File.ReadAllText(legPath); haveLegacy = true; } catch { } }
                // A missing or empty cache means there is nothing to prune: 0 is returned and no
                // file is written.
                if (string.IsNullOrEmpty(src)) return 0;
                // The source length is only a capacity hint, because the kept text is at most
                // about the source size.
                StringBuilder kept = new StringBuilder(src.Length);
                int removed = 0;
                bool headerSeen = false;
                using (StringReader rd = new StringReader(src))
                {
                    string ln;
                    while ((ln = rd.ReadLine()) != null)
                    {
                        // Blank lines are neither kept nor counted as removed, so the header is
                        // the first non-empty line.
                        if (string.IsNullOrEmpty(ln)) continue;
                        // The first non-empty line is kept as is, whatever it holds, and is never
                        // checked against the scan settings.
                        if (!headerSeen) { kept.Append(ln).Append('\n'); headerSeen = true; continue; }   // version header
                        // The key is the text before the first '|'. For "abc|x" the key is "abc".
                        // For "|x" or a line with no bar, bar is not above 0, so the whole line is
                        // the key.
                        int bar = ln.IndexOf('|');
                        string key = bar > 0 ? ln.Substring(0, bar) : ln;
                        // Entries whose key OdShouldScanExtension rejects are counted and dropped.
                        // All others are copied through with a '\n' ending.
                        if (!ss.OdShouldScanExtension(key)) removed++;   // not scannable under the current mode
                        else kept.Append(ln).Append('\n');
                    }
                }
                // The cache is rewritten only when something was removed, so an unchanged cache,
                // including one that exists only as legacy plaintext, is left in its current form.
                if (removed > 0)
                {
                    // The output always goes to the encrypted path, even when the source was the
                    // legacy file, which moves the pruned content to the .bin cache.
                    CacheCrypto.WriteTextFile(encPath, kept.ToString());
                    // The legacy file is deleted only after WriteTextFile returns. If that write
                    // throws, the outer catch returns 0 first. A failed delete is ignored.
                    if (haveLegacy) { try { File.Delete(legPath); } catch { } }   // single source of truth going forward
                }
                // This is the number of entries dropped, for example 3 when three lines' keys were
                // rejected.
                return removed;
            }
            catch { return 0; }
        }

        // ----- Process guard / Remediation / USB protection -----
        public void SetUsbProtectionEnabled(bool on)     { BrateLinSettings s = BrateLinSettings.Load(); s.UsbProtectionEnabled = on; s.Save(); }
        /// <summary>
        /// Like the other one-field setters here, this does load, assign, save with no validation
        /// of the flag and no cached state.
        /// </summary>
        public void SetUsbVaccineEnabled(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.UsbVaccineEnabled = on; s.Save(); }
        public void SetUsbUnhideEnabled(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.UsbUnhideEnabled = on; s.Save(); }
        public void SetUsbRootLauncherEnabled(bool on)   { BrateLinSettings s = BrateLinSettings.Load(); s.UsbRootLauncherEnabled = on; s.Save(); }
        public void SetUsbLnkAnalyzerEnabled(bool on)    { BrateLinSettings s = BrateLinSettings.Load(); s.UsbLnkAnalyzerEnabled = on; s.Save(); }
        /// <summary>
        /// Keeps the on/off flag and UsbInsertBehavior consistent. Turning it on changes the
        /// behavior to "quick" only when the stored value normalizes to "off", so an existing
        /// non-off choice survives. Turning it off always forces "off".
        /// </summary>
        public void SetUsbAutoScanOnInsertion(bool on)   { BrateLinSettings s = BrateLinSettings.Load(); s.UsbAutoScanOnInsertion = on; if (on) { if (BrateLinSettings.NormalizeInsertBehavior(s.UsbInsertBehavior) == "off") s.UsbInsertBehavior = "quick"; } else s.UsbInsertBehavior = "off"; s.Save(); }
        /// <summary>Sets the exact insert action. Keeps the legacy on/off mirror.</summary>
        public void SetUsbInsertBehavior(string behavior) { BrateLinSettings s = BrateLinSettings.Load(); s.UsbInsertBehavior = BrateLinSettings.NormalizeInsertBehavior(behavior); s.UsbAutoScanOnInsertion = s.UsbInsertBehavior != "off"; s.Save(); }
        /// <summary>
        /// Clamps to 0..102400 MB (100 × 1024) before saving. For example, 200000 becomes 102400
        /// and -5 becomes 0.
        /// </summary>
        public void SetUsbMaxMB(int mb)                  { BrateLinSettings s = BrateLinSettings.Load(); if (mb < 0) mb = 0; if (mb > 100 * 1024) mb = 100 * 1024; s.UsbMaxMB = mb; s.Save(); }
        /// <summary>
        /// This is the USB-specific flag. The system-wide master below is a separate field.
        /// </summary>
        public void SetUsbRemediationEnabled(bool on)    { BrateLinSettings s = BrateLinSettings.Load(); s.UsbRemediationEnabled = on; s.Save(); }

        // System-wide remediation controls. On-Access (RT) and On-Demand (OD)
        // are independent scopes, each with a master toggle and per-category toggles.
        public void SetRemediationEnabled(bool on)            { BrateLinSettings s = BrateLinSettings.Load(); s.RemediationEnabled = on; s.Save(); }
        /// <summary>Manual on-demand sanitize — asks the service to sweep remembered threats now.
        /// Returns the service's sanitize-result JSON line, or an error JSON.</summary>
        public string RunSystemSanitizeNow()
        {
            // Every failure, including a connect timeout or a broken pipe, becomes an error JSON
            // carrying the exception message escaped by JsonStr.
            try
            {
                // With system remediation off, a skipped result is returned without contacting the
                // service.
                if (!BrateLinSettings.Load().RemediationEnabled)
                    return "{\"total\":0,\"skipped\":true,\"reason\":\"System remediation is disabled.\"}";
                // "." addresses the local machine. ScanPipeName is the pipe the service listens
                // on.
                using (var pipe = new NamedPipeClientStream(".", ScanPipeName, PipeDirection.InOut))
                {
                    // Waits at most 5000 ms for the server. A TimeoutException goes to the catch.
                    pipe.Connect(5000);
                    // The writer uses UTF-8 without a BOM so the request starts directly with '{'.
                    // AutoFlush sends each WriteLine at once, so the request goes out before the
                    // read loop blocks.
                    using (var rd = new StreamReader(pipe, Encoding.UTF8))
                    using (var wr = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true })
                    {
                        // The request is a single JSON line with only the op field.
                        wr.WriteLine("{\"op\":\"sanitize\"}");
                        string line;
                        // Reads reply lines until one of the two recognised types appears. Lines
                        // of any other type are skipped.
                        while ((line = rd.ReadLine()) != null)
                        {
                            // Matching is an ordinal substring test on the raw text, not a JSON
                            // parse. The first sanitize-result line is returned unchanged to the
                            // caller.
                            if (line.IndexOf("\"type\":\"sanitize-result\"", StringComparison.Ordinal) >= 0) return line;
                            // The service's error details are not passed on; a fixed error JSON is
                            // returned instead.
                            if (line.IndexOf("\"type\":\"error\"", StringComparison.Ordinal) >= 0) return "{\"total\":0,\"error\":\"service error\"}";
                        }
                        // Reached when the service closes the pipe before sending either reply
                        // type.
                        return "{\"total\":0,\"error\":\"no response\"}";
                    }
                }
            }
            catch (Exception ex) { return "{\"total\":0,\"error\":" + JsonStr(ex.Message) + "}"; }
        }
        /// <summary>
        /// Each Rt/Od pair below writes one category flag for one scope. None of them checks
        /// RemediationEnabled, so the flags are stored even while the master toggle is off.
        /// </summary>
        public void SetRemediateKillProcRt(bool on)           { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateKillProcRt = on; s.Save(); }
        public void SetRemediateKillProcOd(bool on)           { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateKillProcOd = on; s.Save(); }
        public void SetRemediatePersistenceRt(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.RemediatePersistenceRt = on; s.Save(); }
        public void SetRemediatePersistenceOd(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.RemediatePersistenceOd = on; s.Save(); }
        public void SetRemediateHostsRt(bool on)              { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateHostsRt = on; s.Save(); }
        public void SetRemediateHostsOd(bool on)              { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateHostsOd = on; s.Save(); }
        public void SetRemediateBrowserRt(bool on)            { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateBrowserRt = on; s.Save(); }
        public void SetRemediateBrowserOd(bool on)            { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateBrowserOd = on; s.Save(); }
        public void SetRemediateBadAutostartRt(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateBadAutostartRt = on; s.Save(); }
        public void SetRemediateBadAutostartOd(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateBadAutostartOd = on; s.Save(); }
        public void SetRemediateRebootRt(bool on)             { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateRebootRt = on; s.Save(); }
        public void SetRemediateRebootOd(bool on)             { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateRebootOd = on; s.Save(); }
        public void SetRemediateExclusionsRt(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateExclusionsRt = on; s.Save(); }
        public void SetRemediateExclusionsOd(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.RemediateExclusionsOd = on; s.Save(); }

        /// <summary>Returns the last remediation log entry as JSON, or null if none.</summary>
        public string GetLastRemediation()
        {
            // Any read error yields "null" as well, so callers get the same result for "no log"
            // and "unreadable log".
            try
            {
                // The method returns the four-character text "null", not a C# null, so the result
                // is always valid JSON.
                string path = Path.Combine(BrateLinSettings.DataDir, "remediation_log.jsonl");
                if (!File.Exists(path)) return "null";
                // The whole file is read and then scanned from the end, so the cost grows with the
                // log size.
                string[] lines = File.ReadAllLines(path);
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    // The null-conditional guards the element. Trimmed blank lines and lines not
                    // starting with '{' are skipped, and the newest line that passes is returned.
                    // It is not validated as JSON beyond its first character.
                    string l = lines[i]?.Trim();
                    if (!string.IsNullOrEmpty(l) && l[0] == '{') return l;
                }
                return "null";
            }
            catch { return "null"; }
        }
        /// <summary>
        /// Builds a JSON array with one object per ready removable drive, for example
        /// [{"drive":"E:\\","label":"KEY","sizeGb":15,"vaccinated":false}].
        /// </summary>
        public string GetUsbDrivesStatus()
        {
            StringBuilder sb = new StringBuilder("[");
            // If enumeration or an unguarded call fails, the loop stops, but objects already
            // appended are kept and the array is still closed.
            try
            {
                bool first = true;
                foreach (DriveInfo drv in DriveInfo.GetDrives())
                {
                    if (drv.DriveType != DriveType.Removable) continue;
                    // IsReady can throw for some devices. That is treated as not ready, and such
                    // drives are left out.
                    bool ready; try { ready = drv.IsReady; } catch { ready = false; }
                    if (!ready) continue;
                    string label = "";
                    long size = 0;
                    // Label and size failures fall back to "" and 0, so the drive is still listed.
                    try { label = drv.VolumeLabel ?? ""; } catch { }
                    try { size = drv.TotalSize; } catch { }
                    // This call is not guarded locally. If it throws, the outer catch ends the
                    // listing at this drive.
                    bool vacc = BrateLin.Service.UsbProtection.IsVaccinated(drv.RootDirectory.FullName);
                    // A comma goes before every object except the first, which keeps the array
                    // well formed.
                    if (!first) sb.Append(',');
                    first = false;
                    // Size is in decimal gigabytes with integer division, so 15,931,539,456 bytes
                    // gives 15, and a drive under 10^9 bytes gives 0.
                    sb.Append("{\"drive\":").Append(JsonStr(drv.RootDirectory.FullName))
                      .Append(",\"label\":").Append(JsonStr(label))
                      .Append(",\"sizeGb\":").Append(size / 1000000000L)
                      .Append(",\"vaccinated\":").Append(vacc ? "true" : "false")
                      .Append('}');
                }
            }
            catch { }
            // Returns "[]" when no removable drive is ready.
            return sb.Append(']').ToString();
        }

        /// <summary>Starts an On-Demand Scan targeted at every connected removable drive (Scan All USB Keys).</summary>
        public string StartRemovableScan()
        {
            // The license check runs before any drive is touched and has its own reason code.
            if (LicenseBlocked()) return "{\"ok\":false,\"reason\":\"license\"}";
            List<string> roots = new List<string>();
            try
            {
                foreach (DriveInfo drv in DriveInfo.GetDrives())
                {
                    if (drv.DriveType != DriveType.Removable) continue;
                    bool ready; try { ready = drv.IsReady; } catch { ready = false; }
                    if (!ready) continue;
                    // A drive whose root path cannot be read is skipped without failing the rest.
                    try { roots.Add(drv.RootDirectory.FullName); } catch { }
                }
            }
            catch { }
            // No ready removable drive means no scan window is requested.
            if (roots.Count == 0) return "{\"ok\":false,\"reason\":\"no-drive\"}";
            // The roots are joined with '|' into one custom target, for example "E:\|F:\". The
            // handler runs only if one is attached, and its exceptions are swallowed, so ok:true
            // is returned either way.
            try { OnOpenScanWindow?.Invoke("custom", string.Join("|", roots), false); } catch { }
            // The count reports the roots passed on, for example 2 for E: and F:.
            return "{\"ok\":true,\"drives\":" + roots.Count + "}";
        }

        /// <summary>Starts an On-Demand Scan targeted at a single removable drive root.</summary>
        public string ScanRemovableDrive(string driveRoot)
        {
            if (LicenseBlocked()) return "{\"ok\":false,\"reason\":\"license\"}";
            // Only null, empty or whitespace is rejected. The root is not checked to be removable
            // or present.
            if (string.IsNullOrWhiteSpace(driveRoot)) return "{\"ok\":false,\"reason\":\"no-drive\"}";
            // As in the all-drives case, a missing handler or a handler exception still leads to
            // ok:true.
            try { OnOpenScanWindow?.Invoke("custom", driveRoot, false); } catch { }
            return "{\"ok\":true,\"drives\":1}";
        }

        /// <summary>Vaccinates all connected removable drives.</summary>
        public string VaccinateAllUsb()
        {
            // already counts drives skipped as vaccinated. ok and failed count ApplyVaccine
            // outcomes.
            int ok = 0, already = 0, failed = 0;
            try
            {
                foreach (DriveInfo drv in DriveInfo.GetDrives())
                {
                    if (drv.DriveType != DriveType.Removable) continue;
                    bool ready; try { ready = drv.IsReady; } catch { ready = false; }
                    if (!ready) continue;
                    string root = drv.RootDirectory.FullName;
                    // Vaccinated drives are counted and not vaccinated again.
                    if (BrateLin.Service.UsbProtection.IsVaccinated(root)) { already++; continue; }
                    // ApplyVaccine returns a nullable result. Only a value with AutoAction true
                    // counts as success; null or false counts as failed.
                    var v = BrateLin.Service.UsbProtection.ApplyVaccine(root);
                    if (v != null && v.Value.AutoAction) ok++; else failed++;
                }
            }
            catch { }
            // For example, two new drives and one already done give
            // {"ok":2,"alreadyDone":1,"failed":0}.
            return "{\"ok\":" + ok + ",\"alreadyDone\":" + already + ",\"failed\":" + failed + "}";
        }

        /// <summary>Vaccinates a single USB drive by its root path. Returns "ok"/"already"/"failed".</summary>
        public string VaccinateUsbDrive(string driveRoot)
        {
            // A null or empty root fails at once without calling UsbProtection.
            if (string.IsNullOrEmpty(driveRoot)) return "failed";
            try
            {
                // Already-vaccinated roots are reported without calling ApplyVaccine.
                if (BrateLin.Service.UsbProtection.IsVaccinated(driveRoot)) return "already";
                var v = BrateLin.Service.UsbProtection.ApplyVaccine(driveRoot);
                // Uses the same success test as VaccinateAllUsb: a value with AutoAction true.
                return (v != null && v.Value.AutoAction) ? "ok" : "failed";
            }
            catch { return "failed"; }
        }

        /// <summary>Removes vaccine from a single USB drive. Returns "ok"/"already"/"failed".</summary>
        public string UnvaccinateUsbDrive(string driveRoot)
        {
            // A null or empty root fails at once, as in VaccinateUsbDrive.
            if (string.IsNullOrEmpty(driveRoot)) return "failed";
            try
            {
                // Here "already" means the drive was not vaccinated, so nothing was removed.
                if (!BrateLin.Service.UsbProtection.IsVaccinated(driveRoot)) return "already";
                // The boolean from RemoveVaccine maps directly to "ok" or "failed".
                return BrateLin.Service.UsbProtection.RemoveVaccine(driveRoot) ? "ok" : "failed";
            }
            catch { return "failed"; }
        }

        /// <summary>
        /// Returns the newest JSON line from the USB event log, using the same tail scan and "null"
        /// results as GetLastRemediation.
        /// </summary>
        public string GetLastUsbEvent()
        {
            try
            {
                string path = Path.Combine(BrateLinSettings.DataDir, "usb_events.jsonl");
                // The text "null", not a C# null, is returned so the caller can treat it as JSON.
                if (!File.Exists(path)) return "null";
                string[] lines = File.ReadAllLines(path);
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    string l = lines[i]?.Trim();
                    // The line is trimmed, and only its first character is checked for '{'.
                    if (!string.IsNullOrEmpty(l) && l[0] == '{') return l;
                }
                return "null";
            }
            catch { return "null"; }
        }

        /// <summary>Returns up to the last 500 USB event records as a JSON array.</summary>
        public string GetUsbEvents()
        {
            try
            {
                string path = Path.Combine(BrateLinSettings.DataDir, "usb_events.jsonl");
                // A missing log gives an empty JSON array.
                if (!File.Exists(path)) return "[]";
                string[] lines = File.ReadAllLines(path);
                // The limit counts raw lines, not records, so blank or non-JSON lines among the
                // last 500 reduce the output. With 600 lines, indices 599 down to 100 are visited.
                int limit = Math.Min(500, lines.Length);
                StringBuilder sb = new StringBuilder("[");
                bool first = true;
                // Walks backwards so the array lists the newest event first.
                for (int i = lines.Length - 1; i >= lines.Length - limit; i--)
                {
                    string l = lines[i]?.Trim();
                    // Blank or non-object lines are skipped without adding a comma, which keeps
                    // the array well formed.
                    if (string.IsNullOrEmpty(l) || l[0] != '{') continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(l);
                }
                return sb.Append(']').ToString();
            }
            catch { return "[]"; }
        }

        // ----- Advanced Scan Options -----
        public void SetAdwareScan(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.AdwareScan = on; s.Save(); }
        /// <summary>
        /// These setters write the unprefixed scan options. They are separate from the Od-prefixed
        /// fields below and are the ones ResetAdvanced restores.
        /// </summary>
        public void SetEngineExe32(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.EngineExe32 = on; s.Save(); }
        public void SetEngineExe64(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.EngineExe64 = on; s.Save(); }
        public void SetEngineJs(bool on)           { BrateLinSettings s = BrateLinSettings.Load(); s.EngineJs = on; s.Save(); }
        public void SetEngineDotNet(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.EngineDotNet = on; s.Save(); }
        public void SetEnginePcode(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.EnginePcode = on; s.Save(); }
        public void SetEngineBoot(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.EngineBoot = on; s.Save(); }
        /// <summary>
        /// Negative values are clamped to 0. There is no upper bound.
        /// </summary>
        public void SetStreamTimeout(int sec)      { BrateLinSettings s = BrateLinSettings.Load(); s.StreamTimeoutSec = sec < 0 ? 0 : sec; s.Save(); }
        public void SetGlobalTimeout(int sec)      { BrateLinSettings s = BrateLinSettings.Load(); s.GlobalTimeoutSec = sec < 0 ? 0 : sec; s.Save(); }
        /// <summary>
        /// Same lower clamp to 0 for the extraction size, with no upper bound.
        /// </summary>
        public void SetExtractMB(int mb)           { BrateLinSettings s = BrateLinSettings.Load(); s.MaxExtractMB = mb < 0 ? 0 : mb; s.Save(); }
        public void SetLowMemory(bool on)          { BrateLinSettings s = BrateLinSettings.Load(); s.LowMemoryMode = on; s.Save(); }
        public void SetEngineDotNetUnpack(bool on) { BrateLinSettings s = BrateLinSettings.Load(); s.EngineDotNetUnpack = on; s.Save(); }
        public void SetPsBareExe(bool on)          { BrateLinSettings s = BrateLinSettings.Load(); s.PsBareExeSuspicious = on; s.Save(); }
        public void SetPsEncArchive(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.PsEncArchiveBad = on; s.Save(); }
        public void SetPsEncArchiveName(bool on)   { BrateLinSettings s = BrateLinSettings.Load(); s.PsEncArchiveBadName = on; s.Save(); }
        public void SetPsDamagedExe(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.PsDamagedExe = on; s.Save(); }
        public void SetPsAutoMacros(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.PsAutoOpenMacros = on; s.Save(); }
        public void SetPsEncDoc(bool on)           { BrateLinSettings s = BrateLinSettings.Load(); s.PsEncDocBad = on; s.Save(); }
        public void SetPsMailItem(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.PsMailItem = on; s.Save(); }
        /// <summary>
        /// The raw choice goes through NormalizeAction before saving, so only its normalized form
        /// is stored.
        /// </summary>
        public void SetRealtimeAction(string a)    { BrateLinSettings s = BrateLinSettings.Load(); s.RealtimeAction = BrateLinSettings.NormalizeAction(a); s.Save(); }
        public void SetOnDemandAction(string a)    { BrateLinSettings s = BrateLinSettings.Load(); s.OnDemandAction = BrateLinSettings.NormalizeAction(a); s.Save(); }
        /// <summary>
        /// A null stored action or a load failure reads back as "quarantine".
        /// </summary>
        public string GetOnDemandAction()          { try { return BrateLinSettings.Load().OnDemandAction ?? "quarantine"; } catch { return "quarantine"; } }

        // ----- On-Demand (OD) Advanced Scan Options -----
        public void SetOdAdwareScan(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.OdAdwareScan = on; s.Save(); }
        /// <summary>
        /// The Od setters mirror the unprefixed ones field for field but write the on-demand
        /// copies, which ResetAdvanced leaves unchanged.
        /// </summary>
        public void SetOdEngineExe32(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.OdEngineExe32 = on; s.Save(); }
        public void SetOdEngineExe64(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.OdEngineExe64 = on; s.Save(); }
        public void SetOdEngineJs(bool on)          { BrateLinSettings s = BrateLinSettings.Load(); s.OdEngineJs = on; s.Save(); }
        public void SetOdEngineDotNet(bool on)      { BrateLinSettings s = BrateLinSettings.Load(); s.OdEngineDotNet = on; s.Save(); }
        public void SetOdEnginePcode(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.OdEnginePcode = on; s.Save(); }
        public void SetOdEngineBoot(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.OdEngineBoot = on; s.Save(); }
        public void SetOdEngineDotNetUnpack(bool on){ BrateLinSettings s = BrateLinSettings.Load(); s.OdEngineDotNetUnpack = on; s.Save(); }
        /// <summary>
        /// The same negative-to-0 clamp applies as for the unprefixed timeouts.
        /// </summary>
        public void SetOdStreamTimeout(int sec)     { BrateLinSettings s = BrateLinSettings.Load(); s.OdStreamTimeoutSec = sec < 0 ? 0 : sec; s.Save(); }
        public void SetOdGlobalTimeout(int sec)     { BrateLinSettings s = BrateLinSettings.Load(); s.OdGlobalTimeoutSec = sec < 0 ? 0 : sec; s.Save(); }
        public void SetOdExtractMB(int mb)          { BrateLinSettings s = BrateLinSettings.Load(); s.OdMaxExtractMB = mb < 0 ? 0 : mb; s.Save(); }
        public void SetOdLowMemory(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.OdLowMemoryMode = on; s.Save(); }
        public void SetOdPsBareExe(bool on)         { BrateLinSettings s = BrateLinSettings.Load(); s.OdPsBareExeSuspicious = on; s.Save(); }
        public void SetOdPsEncArchive(bool on)      { BrateLinSettings s = BrateLinSettings.Load(); s.OdPsEncArchiveBad = on; s.Save(); }
        public void SetOdPsEncArchiveName(bool on)  { BrateLinSettings s = BrateLinSettings.Load(); s.OdPsEncArchiveBadName = on; s.Save(); }
        public void SetOdPsDamagedExe(bool on)      { BrateLinSettings s = BrateLinSettings.Load(); s.OdPsDamagedExe = on; s.Save(); }
        public void SetOdPsAutoMacros(bool on)      { BrateLinSettings s = BrateLinSettings.Load(); s.OdPsAutoOpenMacros = on; s.Save(); }
        public void SetOdPsEncDoc(bool on)          { BrateLinSettings s = BrateLinSettings.Load(); s.OdPsEncDocBad = on; s.Save(); }
        public void SetOdPsMailItem(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.OdPsMailItem = on; s.Save(); }

        // ----- Trusted Publishers (signature Good Guys) -----
        // TrustPublishers master toggle and the user's added-publishers list (matched case-insensitively).
        public void SetTrustPublishers(bool on)     { BrateLinSettings s = BrateLinSettings.Load(); s.TrustPublishers = on; s.Save(); }
        /// <summary>
        /// Null becomes "" and the name is trimmed. Empty names are ignored. A case-insensitive
        /// duplicate is not added again, and settings are saved only when a name is actually added,
        /// in its trimmed form.
        /// </summary>
        public void AddTrustedPublisher(string name){ name = (name ?? "").Trim(); if (name.Length == 0) return; BrateLinSettings s = BrateLinSettings.Load(); if (!s.AddedPublishers.Exists(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) { s.AddedPublishers.Add(name); s.Save(); } }
        /// <summary>
        /// The name is compared untrimmed, case-insensitively. Every matching entry is removed, and
        /// settings are saved even when nothing matched.
        /// </summary>
        public void RemoveTrustedPublisher(string name) { BrateLinSettings s = BrateLinSettings.Load(); s.AddedPublishers.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)); s.Save(); }

        // ----- Script Guard (AMSI) -----
        // AmsiEnabled = real-time scripted-malware scanning (Script Guard protection).
        public void SetAmsiEnabled(bool on)          { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiEnabled = on; s.Save();
                                                       // Marker line in the service log so the UI sees the new value right away.
                                                       AppendToServiceLog(on ? "Script Guard ENABLED (AMSI)" : "Script Guard DISABLED (AMSI)"); }
        /// <summary>
        /// The mode passes through NormalizeAmsiMode, so only its normalized form is stored.
        /// </summary>
        public void SetAmsiMode(string mode)         { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiMode = BrateLinSettings.NormalizeAmsiMode(mode); s.Save(); }
        public void SetAmsiHostPs(bool on)           { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiHostPowerShell = on; s.Save(); }
        public void SetAmsiHostWsh(bool on)          { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiHostWsh = on; s.Save(); }
        public void SetAmsiHostOffice(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiHostOffice = on; s.Save(); }
        public void SetAmsiHostOther(bool on)        { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiHostOther = on; s.Save(); }
        /// <summary>
        /// Zero or negative becomes 4, unlike the other size setters, which clamp to 0.
        /// </summary>
        public void SetAmsiMaxMB(int mb)             { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiMaxMB = mb > 0 ? mb : 4; s.Save(); }
        public void SetAmsiHeuristics(bool on)       { BrateLinSettings s = BrateLinSettings.Load(); s.AmsiScriptHeuristics = on; s.Save(); }

        /// <summary>Registers the AMSI provider DLLs found next to the app (TQ.AM.Amsi64.dll / Amsi32.dll)
        /// via regsvr32, started elevated (UAC). Empty string when the registrar was launched,
        /// otherwise an error message.</summary>
        public string RegisterAmsi()
        {
            // Any exception is returned as its message. This includes the one raised when the
            // elevation prompt is declined.
            try
            {
                // The provider DLLs are looked for in the application's base directory.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                string x64 = Path.Combine(dir, "TQ.AM.Amsi64.dll");
                string x86 = Path.Combine(dir, "TQ.AM.Amsi32.dll");
                // The 64-bit DLL is registered with the System32 regsvr32 and the 32-bit DLL with
                // the SysWOW64 one, each under the Windows folder.
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                StringBuilder script = new StringBuilder();
                // /s makes regsvr32 silent, and every path is quoted so spaces survive.
                if (File.Exists(x64)) script.Append("\"" + win + "\\System32\\regsvr32.exe\" /s \"" + x64 + "\"");
                if (File.Exists(x86))
                {
                    // " & " chains the two commands, so the 32-bit registration runs even if the
                    // 64-bit one fails.
                    if (script.Length > 0) script.Append(" & ");
                    script.Append("\"" + win + "\\SysWOW64\\regsvr32.exe\" /s \"" + x86 + "\"");
                }
                // With neither DLL present, nothing is launched and an error text is returned.
                if (script.Length == 0) return "AMSI DLLs not found next to the app.";
                // cmd /s /c with the whole script in outer quotes strips only those quotes and
                // keeps the inner quoted paths. The "runas" verb needs UseShellExecute true to
                // raise the elevation prompt. The process is not waited on.
                Process.Start(new ProcessStartInfo("cmd.exe", "/s /c \"" + script + "\"")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // The empty string means only that the command was launched, not that registration
                // succeeded.
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ----- Advanced reset -----
        public void ResetAdvanced()
        {
            // Only the unprefixed advanced options are reset. The Od copies and all remediation
            // flags keep their values.
            BrateLinSettings s = BrateLinSettings.Load();
            s.AdwareScan = true; s.EngineExe64 = s.EngineExe32 = s.EngineJs = s.EngineDotNet
                = s.EnginePcode = s.EngineBoot = s.EngineDotNetUnpack = true;       // all engines on (safe default)
            // A global timeout of 0 and a 2048 MB extraction limit are written as the reset
            // values.
            s.StreamTimeoutSec = 60; s.GlobalTimeoutSec = 0; s.MaxExtractMB = 2048; s.LowMemoryMode = false;
            s.PsBareExeSuspicious = false; s.PsEncArchiveBad = false; s.PsEncArchiveBadName = false;
            // Of the suspicious-file rules, only damaged executables, auto-open macros and
            // encrypted documents are left on.
            s.PsDamagedExe = true; s.PsAutoOpenMacros = true; s.PsEncDocBad = true; s.PsMailItem = false;
            // Remediation settings remain unchanged on Advanced Reset
            s.Save();
        }

        /// <summary>
        /// This is a plain one-field setter, like the USB and remediation toggles above.
        /// </summary>
        public void SetRealtime(bool on)              { BrateLinSettings s = BrateLinSettings.Load(); s.RealtimeEnabled = on; s.Save(); }
        public void SetShowNotifications(bool on)     { BrateLinSettings s = BrateLinSettings.Load(); s.ShowNotifications = on; s.Save(); }
        public void SetKillRunningMalware(bool on)    { BrateLinSettings s = BrateLinSettings.Load(); s.KillRunningMalware = on; s.Save(); }
        public void SetRemovePersistentAtReboot(bool on) { BrateLinSettings s = BrateLinSettings.Load(); s.RemovePersistentAtReboot = on; s.Save(); }
        /// <summary>
        /// Like SetAmsiEnabled, this writes a marker line to the service log after the save.
        /// </summary>
        public void SetProcessGuard(bool on)             { BrateLinSettings s = BrateLinSettings.Load(); s.ProcessGuard = on; s.Save(); AppendToServiceLog(on ? "Process Guard ENABLED" : "Process Guard DISABLED"); }

        // ----- Diagnostics helper: append a timestamped line to the service log. -----
        // Harmless if log write fails.
        private static void AppendToServiceLog(string msg)
        {
            // All errors are swallowed, so a failed log write never reaches the setter that called
            // it.
            try
            {
                // CreateDirectory does nothing if logs already exists, so the first write also
                // creates the folder.
                string logDir = Path.Combine(BrateLinSettings.DataDir, "logs");
                Directory.CreateDirectory(logDir);
                // Uses local time in 24-hour form with an [INFO] tag, for example "2000-01-01
                // 13:05:09 [INFO] Process Guard ENABLED".
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [INFO] {1}", DateTime.Now, msg);
                // Each call appends one line ending in Environment.NewLine and leaves earlier
                // content unchanged.
                File.AppendAllText(Path.Combine(logDir, "bratelin.log"), line + Environment.NewLine);
            }
            catch { /* best-effort */ }
        }
        /// <summary>
        /// Another one-field setter using the same load, assign and save pattern.
        /// </summary>
        public void SetScanProcessMemory(bool on)     { BrateLinSettings s = BrateLinSettings.Load(); s.ScanProcessMemory = on; s.Save(); }
    }
}
