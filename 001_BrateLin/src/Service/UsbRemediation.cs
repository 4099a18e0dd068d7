using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// "Turn off Smart Scan" remediation pass. Runs after a scan on USB
    /// media finds threats and is meant to leave the stick (close to)
    /// threat-free:
    ///
    ///  1. Remove decoy shortcuts (.lnk) whose TARGET was just quarantined -
    ///     the classic USB worm: a fake folder icon that runs the payload.
    ///  2. UNHIDE and REPAIR every folder on the stick (a spreader hides
    ///     legit folders - this restores them, also covers a manual
    ///     stick-wide sweep).
    ///  3. Scan EVERY high-risk file on the stick - catches DUPLICATE
    ///     copies of a just-found worm elsewhere on the same stick - and
    ///     quarantine any that carry a threat NAME already seen this scan.
    ///  4. In-depth autorun removal: delete any pre-existing autorun.inf
    ///     and re-apply the Vaccine.
    ///  5. Remember this stick as "previously infected" so the next scan
    ///     prompts for a full scan.
    ///  6. Hand any threat file that could not be killed to the eraser,
    ///     which queues it for deletion at reboot when it is locked/in-use.
    ///
    /// Each rule is independently best-effort; any one can fail without
    /// affecting the others (Notes record the failures).
    /// </summary>
    public static class UsbRemediation
    {
        /// <summary>
        /// Outcome of one pass. Counters stay zero for rules that failed or found nothing, and
        /// Notes gets one "RuleN: message" entry for each rule whose block threw.
        /// </summary>
        public struct Result
        {
            public int DecoyLnksRemoved;
            public int FoldersRestored;
            public int DuplicateThreatsRemoved;
            public int AutorunInfsRemoved;
            public bool VaccineReapplied;
            public bool HistoryRecorded;
            public int RebootDeleteQueued;
            public List<string> Notes;
        }

        /// <summary>
        /// Runs the remediation pass against driveRoot.
        /// </summary>
        /// <param name="driveRoot">e.g. "E:\"</param>
        /// <param name="infectedPaths">Full paths of files the scan engine
        /// just quarantined this session (used by rules 1 and 6).</param>
        /// <param name="infectedThreatNames">Distinct malware names seen
        /// this session (used by rule 3).</param>
        /// <param name="engine">Scan engine for the duplicate sweep.</param>
        /// <param name="quarantine">Quarantine for isolating duplicates.</param>
        /// <param name="guard">Publisher guard (to never touch files from
        /// trusted publishers in rule 3).</param>
        /// <param name="scanCfg">The autoscan policy's scan configuration.</param>
        /// <param name="action">Quarantine policy action for rule 3.</param>
        /// <param name="log">log().</param>
        public static Result ApplyAfterInfection(
            string driveRoot,
            IEnumerable<string> infectedPaths,
            IEnumerable<string> infectedThreatNames,
            TQScanEngine engine,
            Quarantine quarantine,
            PublisherGuard guard,
            string scanCfg,
            string action,
            Action<string> log)
        {
            // A null logger becomes a no-op, so every rule and helper can call log without
            // checking.
            if (log == null) log = _ => { };
            var r = new Result { Notes = new List<string>() };
            // With no drive root no rule runs; the caller still gets a Result with a non-null,
            // empty Notes list and all counters at zero.
            if (string.IsNullOrEmpty(driveRoot)) return r;

            // Null inputs count as empty. The case-insensitive sets match how Windows treats
            // paths, so "E:\Worm.exe" and "e:\worm.exe" collapse into one entry and rules 1 and 6
            // handle the file once.
            var pathsHash = new HashSet<string>(infectedPaths ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var namesHash = new HashSet<string>(infectedThreatNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
            log($"[usb-remediate] {driveRoot}: {pathsHash.Count} original path(s) quarantined, {namesHash.Count} unique threat name(s).");

            // ---- Rule 1: remove decoy shortcuts.
            try
            {
                r.DecoyLnksRemoved = RemoveDecoyLnks(driveRoot, pathsHash, log);
            }
            catch (Exception ex) { r.Notes.Add("Rule1: " + ex.Message); }

            // ---- Rule 2: unhide + repair folders (stick-wide sweep).
            try
            {
                // Captured so the log line reports only what this rule added.
                int before = r.FoldersRestored;
                // Only "unhide" findings are counted; other kinds returned by UnhideAndRepair are
                // still enumerated but not tallied.
                foreach (UsbProtection.Finding f in UsbProtection.UnhideAndRepair(driveRoot))
                {
                    if (f.Kind == "unhide") r.FoldersRestored++;
                }
                log($"[usb-remediate] rule 2 restored {r.FoldersRestored - before} hidden folder(s).");
            }
            catch (Exception ex) { r.Notes.Add("Rule2: " + ex.Message); }

            // ---- Rule 3: duplicate-threat sweep. We re-enumerate every
            // file on the stick and re-scan ANY file whose extension is
            // high-risk, quarantining any file whose threat NAME already
            // appeared in this scan. This catches a second copy of the same
            // worm sitting in another folder or the root directory.
            try
            {
                r.DuplicateThreatsRemoved = SweepDuplicateThreats(
                    driveRoot, namesHash, engine, quarantine, guard, scanCfg, action, log);
            }
            catch (Exception ex) { r.Notes.Add("Rule3: " + ex.Message); }

            // ---- Rule 4: in-depth autorun removal.
            //  (a) DELETE any pre-existing autorun.inf FILE at the stick
            //      root (not just neutralize it).
            //  (b) Re-apply the Vaccine in case the Vaccine setting was off
            //      or the user manually removed the protection.
            try
            {
                // Only the autorun.inf at the stick root is looked at; copies in subfolders are
                // not touched by this rule.
                string autorunPath = Path.Combine(driveRoot, "autorun.inf");
                if (File.Exists(autorunPath))
                {
                    // File.Delete throws on a read-only file, so attributes are reset first. A
                    // failure here is ignored and left for the delete to report.
                    try { File.SetAttributes(autorunPath, FileAttributes.Normal); } catch { }
                    try
                    {
                        File.Delete(autorunPath);
                        // Assigned rather than incremented, because there is at most one root
                        // autorun.inf per pass.
                        r.AutorunInfsRemoved = 1;
                        log("[usb-remediate] rule 4 deleted autorun.inf FILE.");
                    }
                    catch (Exception ex)
                    {
                        r.Notes.Add("Rule4: could not delete autorun.inf: " + ex.Message);
                    }
                }

                // Runs even when the delete above failed, since that failure is caught by the
                // inner handler.
                UsbProtection.Finding? vac = UsbProtection.ApplyVaccine(driveRoot);
                // Counts only when a finding comes back with AutoAction set; a null result leaves
                // VaccineReapplied false.
                if (vac != null && vac.Value.AutoAction)
                {
                    r.VaccineReapplied = true;
                    log("[usb-remediate] rule 4 re-applied Vaccine.");
                }
            }
            catch (Exception ex) { r.Notes.Add("Rule4: " + ex.Message); }

            // ---- Rule 5: remember this stick as previously-infected.
            try
            {
                // Records the number of distinct threat names, not infected files; three copies of
                // one worm record as 1.
                r.HistoryRecorded = RecordInfectedHistory(driveRoot, namesHash.Count, log);
            }
            catch (Exception ex) { r.Notes.Add("Rule5: " + ex.Message); }

            // ---- Rule 6: schedule reboot-time deletion for any infected
            // file that could not be killed at scan time.
            try
            {
                // Runs last, so only infected paths still on disk after every other rule reach the
                // eraser.
                r.RebootDeleteQueued = ProcessLockedFiles(driveRoot, pathsHash, log);
            }
            catch (Exception ex) { r.Notes.Add("Rule6: " + ex.Message); }

            log($"[usb-remediate] {driveRoot} done: decoys={r.DecoyLnksRemoved} unhide={r.FoldersRestored} " +
                $"dup={r.DuplicateThreatsRemoved} autorun={r.AutorunInfsRemoved} vaccine={r.VaccineReapplied} " +
                $"hist={r.HistoryRecorded} reboot={r.RebootDeleteQueued}");
            return r;
        }

        // ----------------------------------------------------------------
        // Rule 1 - decoy shortcut cleanup.
        //
        // A USB worm's canonical trick: plant a decoy shortcut (.lnk)
        // whose target is the real payload. The victim sees a folder/
        // document icon named like a folder they recognise and opens it -
        // launching the payload. We delete any .lnk in the stick root or
        // its top-level folders whose content contains the full path of
        // one of the JUST-quarantined files OR the quarantined FILENAME
        // (covers decoys whose target is a worm in the same folder).
        //
        // We decode the .lnk BYTES as UTF-16 and do a substring match -
        // lightweight, no COM, no shell.
        // ----------------------------------------------------------------
        private static int RemoveDecoyLnks(string driveRoot, HashSet<string> quarantinedPaths, Action<string> log)
        {
            int removed = 0;
            // Only the root and its immediate subfolders are searched; shortcuts nested deeper are
            // left alone.
            foreach (string dir in EnumerateShallow(driveRoot))
            {
                string[] lnks;
                // A folder that cannot be listed is skipped instead of aborting the sweep.
                try { lnks = Directory.GetFiles(dir, "*.lnk", SearchOption.TopDirectoryOnly); }
                catch { continue; }
                foreach (string lnk in lnks)
                {
                    try
                    {
                        // Only text stored in the shortcut as UTF-16 can match. Lowercasing both
                        // sides before an ordinal search makes the match case-insensitive.
                        byte[] bytes = File.ReadAllBytes(lnk);
                        // Search the UTF-16 representation.
                        string asUtf16 = Encoding.Unicode.GetString(bytes).ToLowerInvariant();
                        bool hit = false;
                        foreach (string qp in quarantinedPaths)
                        {
                            if (string.IsNullOrEmpty(qp)) continue;
                            string qpLower = qp.ToLowerInvariant();
                            // The bare filename also matches shortcuts that reach the payload by a
                            // relative or different path, e.g. "worm.exe" inside "..\worm.exe".
                            string qfile = Path.GetFileName(qp).ToLowerInvariant();
                            // Both needles are checked for empty because IndexOf with an empty
                            // string returns 0 and would flag every shortcut; qfile is empty when
                            // the path ends in a separator.
                            if ((!string.IsNullOrEmpty(qpLower) && asUtf16.IndexOf(qpLower, StringComparison.Ordinal) >= 0) ||
                                (!string.IsNullOrEmpty(qfile) && asUtf16.IndexOf(qfile, StringComparison.Ordinal) >= 0))
                            {
                                hit = true;
                                break;
                            }
                        }
                        if (!hit) continue;

                        // Clears read-only and hidden/system bits so File.Delete can remove the
                        // decoy; a failure here is left for Delete to surface.
                        try { File.SetAttributes(lnk, FileAttributes.Normal); } catch { }
                        // A failed read or delete is swallowed so one locked shortcut does not
                        // stop the rest; removed counts only actual deletions.
                        File.Delete(lnk);
                        removed++;
                        log("[usb-remediate] rule 1 decoy LNK removed: " + lnk);
                    }
                    catch { }
                }
            }
            return removed;
        }

        // ----------------------------------------------------------------
        // Rule 3 - duplicate-threat sweep. We walk the stick, re-scan
        // EVERY high-risk-extension file and quarantine it if it carries a
        // threat NAME already seen this session.
        // ----------------------------------------------------------------
        private static int SweepDuplicateThreats(
            string driveRoot,
            HashSet<string> threatNames,
            TQScanEngine engine,
            Quarantine quarantine,
            PublisherGuard guard,
            string scanCfg,
            string action,
            Action<string> log)
        {
            // With no threat names nothing can qualify as a duplicate, so the whole-drive walk is
            // skipped.
            if (threatNames.Count == 0) return 0;
            int quarantined = 0;
            // Only these extensions are rescanned. Files with any other extension, or none
            // (GetExtension returns ""), never reach the engine.
            var highRisk = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".exe", ".scr", ".com", ".bat", ".cmd", ".vbs", ".js", ".ps1",
                ".msi", ".dll", ".sys",
            };
            IEnumerable<string> all;
            // Enumeration is lazy: files are discovered while the loop runs, so a listed file may
            // be gone by the time it is reached.
            try { all = WeeklyRootSweep.SafeWalk(driveRoot); }
            catch { return 0; }

            foreach (string path in all)
            {
                try
                {
                    string ext = Path.GetExtension(path);
                    if (!highRisk.Contains(ext)) continue;
                    // The file may have vanished since it was listed, for instance removed by an
                    // earlier rule.
                    if (!File.Exists(path)) continue;
                    ScanResult res = engine.ScanFile(path, scanCfg);
                    if (res.Verdict != ScanVerdict.Infected) continue;
                    string signer;
                    // The publisher check comes before the name test, so a suppressed file is
                    // logged as allowed whether or not its threat name was seen. The name test is
                    // case-insensitive through the set's comparer.
                    if (guard != null && guard.ShouldSuppress(res, out signer))
                    {
                        log("[usb-remediate] rule 3 allowed (trusted publisher " + signer + "): " + path);
                        continue;
                    }
                    // Duplicate iff the threat NAME already appeared this
                    // session. (Hash equality alone isn't reliable here
                    // because the scanner reports the MALWARE name -
                    // duplicates of e.g. "Worm.Win32.AutoRun.Gen" hash to
                    // their own content but share the name.)
                    if (!threatNames.Contains(res.MalwareName)) continue;
                    try
                    {
                        string dest;
                        // A failed quarantine is logged and not counted; the sweep continues with
                        // the next file.
                        quarantine.Apply(res, action, "usb-remediate", out dest, null, null);
                        quarantined++;
                        log("[usb-remediate] rule 3 duplicate removed: " + path + " (" + res.MalwareName + ")");
                    }
                    catch (Exception ex)
                    {
                        log("[usb-remediate] rule 3 quarantine failed for " + path + ": " + ex.Message);
                    }
                }
                catch { }
            }
            return quarantined;
        }

        // ----------------------------------------------------------------
        // Rule 5 - history record.
        // ----------------------------------------------------------------
        private static bool RecordInfectedHistory(string driveRoot, int threatCount, Action<string> log)
        {
            try
            {
                // WasPreviouslyInfected reads this same file and matches the field text written
                // here as literal substrings.
                string file = Path.Combine(BrateLinSettings.DataDir, "usb_infected_history.jsonl");
                string id = "";
                long size = 0;
                // Label and size are best-effort; an unreadable drive is recorded with an empty
                // label and size 0.
                try
                {
                    var di = new DriveInfo(driveRoot);
                    id = di.VolumeLabel ?? "";
                    size = di.TotalSize;
                }
                catch { }
                var sb = new StringBuilder("{");
                sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("o")).Append('"');
                // Only backslashes need escaping in the root, e.g. "E:\" is written as "E:\\".
                sb.Append(",\"drive\":\"").Append(driveRoot.Replace("\\", "\\\\")).Append('"');
                // Backslash and quote are escaped exactly as WasPreviouslyInfected builds its
                // label needle, so the substring match lines up.
                sb.Append(",\"label\":\"").Append((id ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                sb.Append(",\"size\":").Append(size);
                sb.Append(",\"threats\":").Append(threatCount);
                sb.Append('}').Append('\n');
                File.AppendAllText(file, sb.ToString());
                // Decimal gigabytes with integer division: 16,008,609,792 bytes logs as 16 GB, and
                // anything under 1,000,000,000 bytes logs as 0.
                log($"[usb-remediate] rule 5 recorded drive '{id}' ({size / 1000000000} GB) in infected-history.");
                return true;
            }
            catch (Exception ex)
            {
                log("[usb-remediate] rule 5 failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true if the caller's drive is in the infected-history
        /// (a previously recorded drive with the same size and label).
        /// lastTs and lastThreatCount come from the last matching record.
        /// Callers use that to force a full scan.
        /// </summary>
        public static bool WasPreviouslyInfected(string driveRoot, out DateTime lastTs, out int lastThreatCount)
        {
            lastTs = DateTime.MinValue;
            lastThreatCount = 0;
            try
            {
                string file = Path.Combine(BrateLinSettings.DataDir, "usb_infected_history.jsonl");
                if (!File.Exists(file)) return false;
                string id = "";
                long size = 0;
                // If the drive cannot be queried there is nothing to match against, so the method
                // reports not-infected.
                try
                {
                    var di = new DriveInfo(driveRoot);
                    id = di.VolumeLabel ?? "";
                    size = di.TotalSize;
                }
                catch { return false; }
                bool found = false;
                foreach (string line in File.ReadAllLines(file))
                {
                    if (string.IsNullOrEmpty(line) || line[0] != '{') continue;
                    // Size is compared as text within the line, so a record must carry the drive's
                    // byte count as written by RecordInfectedHistory.
                    if (line.IndexOf("\"size\":" + size, StringComparison.Ordinal) < 0) continue;
                    // The label is required only when the drive currently has one; an unlabeled
                    // stick matches any record of the same size.
                    if (!string.IsNullOrEmpty(id))
                    {
                        string lab = "\"label\":\"" + id.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                        if (line.IndexOf(lab, StringComparison.Ordinal) < 0) continue;
                    }
                    // pull ts
                    int ti = line.IndexOf("\"ts\":\"", StringComparison.Ordinal);
                    if (ti >= 0)
                    {
                        // 6 is the length of "ts":" so ti lands on the first character of the
                        // timestamp.
                        ti += 6;
                        int te = line.IndexOf('"', ti);
                        if (te > ti) DateTime.TryParse(line.Substring(ti, te - ti), out lastTs);
                    }
                    int n = line.IndexOf("\"threats\":", StringComparison.Ordinal);
                    if (n >= 0)
                    {
                        // 10 is the length of "threats": so n lands on the first digit of the
                        // count.
                        n += 10;
                        int ns = n;
                        while (ns < line.Length && (char.IsDigit(line[ns]) || line[ns] == '-')) ns++;
                        int.TryParse(line.Substring(n, ns - n), out lastThreatCount);
                    }
                    found = true;
                    // We overwrite lastTs as we walk - the last matching
                    // record in the file is the most recent.
                }
                return found;
            }
            catch { return false; }
        }

        // ----------------------------------------------------------------
        // Rule 6 - locked-file cleanup. For every original path on this
        // drive that still exists on disk afterwards, run the eraser; if it
        // could not delete the file and reports that a reboot is required,
        // count it as queued for deletion at reboot. Returns the count
        // queued.
        // ----------------------------------------------------------------
        private static int ProcessLockedFiles(string driveRoot, HashSet<string> infectedPaths, Action<string> log)
        {
            int queued = 0;
            foreach (string p in infectedPaths)
            {
                try
                {
                    if (!File.Exists(p)) continue;        // already gone, nothing to do
                    // Restricts the pass to this drive: with driveRoot "E:\", "e:\x\worm.exe"
                    // passes and "F:\worm.exe" does not.
                    if (!p.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    // Attempt the strong eraser.
                    bool rebootReq;
                    bool ok = FileEraser.Erase(p, out rebootReq);
                    // Only a failed erase that asks for a reboot is counted; a success or a
                    // failure without that flag adds nothing.
                    if (!ok && rebootReq)
                    {
                        queued++;
                        log("[usb-remediate] rule 6 reboot-delete queued: " + p);
                    }
                }
                catch { }
            }
            return queued;
        }

        /// <summary>
        /// Yields the root itself first, then its direct subfolders only.
        /// </summary>
        private static IEnumerable<string> EnumerateShallow(string root)
        {
            yield return root;
            // The listing sits in its own try because C# forbids yield return inside a try block
            // with a catch clause; if listing fails, only the root is produced.
            string[] subs;
            try { subs = Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly); }
            catch { yield break; }
            foreach (string s in subs) yield return s;
        }
    }
}
