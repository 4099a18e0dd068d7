/*
 * Backs the Backup & Restore and Web Protect screens with methods that each return a JSON string
 * or an error message, and never throw to the caller. Vault actions and job starts are requests
 * sent through PipeRoundTrip. Listings, job progress and logs are read straight from files in
 * BrateLinSettings.DataDir using shared-read helpers. Restore and export are two-step: a Start
 * call sends the request, then the matching Get…Result call is polled, keyed by rid for restores.
 * GetVaultPage and GetVaultCats both read the manifest through LoadMirrorRows, whose cache is
 * keyed on the manifest's last write time. Settings edits load, change and save BrateLinSettings,
 * and some then ask the service to re-apply the vault config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using BrateLin.Agent;
using BrateLin.Engine;

namespace MisaTro.AntiMalware
{
    public partial class Bridge : IDisposable
    {
        // ---- Backup & Restore actions ----
        public async Task<string> VaultBackupNow()
        {
            // Task.Run keeps the blocking round-trip off the caller's thread. A null reply becomes
            // an error object, and any exception is returned as an error object too, so the caller
            // always gets JSON.
            return await Task.Run(() =>
            {
                try { return PipeRoundTrip("{\"op\":\"vault-backup\"}", "vault-backup") ?? "{\"error\":\"no response\"}"; }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // Remove vault copies that are still encrypted (bad password / unreadable).
        public async Task<string> PurgeEncryptedBackups()
        {
            return await Task.Run(() =>
            {
                // Same pattern as VaultBackupNow. Note that the second argument passed to
                // PipeRoundTrip here is "vault-purge", not the op name.
                try { return PipeRoundTrip("{\"op\":\"vault-purge-encrypted\"}", "vault-purge") ?? "{\"error\":\"no response\"}"; }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // Wipe EVERY backup copy (irreversible).
        public async Task<string> ClearAllBackups()
        {
            return await Task.Run(() =>
            {
                // Same pattern as VaultBackupNow. Nothing on this side asks for confirmation, so
                // any confirming has to happen before this is called.
                try { return PipeRoundTrip("{\"op\":\"vault-clear\"}", "vault-clear") ?? "{\"error\":\"no response\"}"; }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }
        // ---- End of Backup & Restore actions ----

        // ---- real-files restore UI: files come from the mirror manifest ----
        // The service writes vault-files.json (path, name, dir, cat, versions,
        // latestBytes, snapUtc, hash); this returns it as-is.
        public string GetVaultFiles(string query)
        {
            // Read the JSON manifest the service writes (no WMI/PowerShell)
            try
            {
                // The same manifest that LoadMirrorRows deserializes. Here it is returned as raw
                // text, not parsed.
                string manifest = Path.Combine(BrateLinSettings.DataDir, "vault-files.json");
                if (File.Exists(manifest))
                {
                    string txt = File.ReadAllText(manifest);
                    // The check is a plain substring test for the "files" key, not a parse. Any
                    // nonblank text containing it is passed through unchanged.
                    if (!string.IsNullOrWhiteSpace(txt) && txt.Contains("\"files\"")) return txt;
                }
                // A missing file, a blank file, or text without the key all produce the same
                // empty-list shape, so the UI can treat them alike.
                return "{\"files\":[]}";
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // Lazy, PER-FILE version data for the Backup & Restore tab,
        // fetched from the service off the UI thread.
        public async Task<string> GetVaultFileVersions(string path)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // A null path is sent as an empty string, so the request is always
                    // well-formed.
                    string req = "{\"op\":\"vault-versions\",\"path\":" + JsonStr(path ?? "") + "}";
                    return PipeRoundTrip(req, "vault-versions") ?? "{\"error\":\"no response\"}";
                }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // Restore-batch job. The selection goes to the service over the
        // vault-restore-batch pipe op; the response is the immediate job ack.
        // The UI then polls GetVaultRestoreResult(rid) for progress + the final result.
        public async Task<string> StartVaultRestoreBatch(string itemsJson, string dest, string trust, string rid)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // items is spliced into the request verbatim rather than through JsonStr, so
                    // itemsJson must already be JSON array text. Blank input falls back to an
                    // empty array.
                    string items = string.IsNullOrWhiteSpace(itemsJson) ? "[]" : itemsJson;
                    // The trust field is added only when trust is exactly "1". For example, "true"
                    // or "yes" sends no trust field at all.
                    string req = "{\"op\":\"vault-restore-batch\",\"items\":" + items +
                        ",\"dest\":" + JsonStr(dest ?? "") +
                        (trust == "1" ? ",\"trust\":\"1\"" : "") +
                        ",\"rid\":" + JsonStr(rid ?? "") + "}";
                    // The fallbacks carry ok:false so that they match the shape of the job
                    // acknowledgement the UI expects.
                    return PipeRoundTrip(req, "vault-restore-batch") ?? "{\"ok\":false,\"error\":\"no response\"}";
                }
                catch (Exception ex) { return "{\"ok\":false,\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        /// <summary>
        /// Polled by the UI after StartVaultRestoreBatch. It returns the finished history record,
        /// then the live progress for this rid, then {"done":false}, checked in that order.
        /// </summary>
        public async Task<string> GetVaultRestoreResult(string rid)
        {
            return await Task.Run(() =>
            {
                try
                {
                    string dir = BrateLinSettings.DataDir;
                    // 1) matching history record (this restore finished)
                    var rec = FindRestoreHistoryRecord(Path.Combine(dir, "vault-restore-log.jsonl"), rid);
                    // The history record is checked first because a finished restore may still
                    // leave its last progress snapshot on disk.
                    if (rec != null) return rec;
                    // 2) live progress snapshot for THIS restore
                    string prog = ReadAllTextShared(Path.Combine(dir, "vault-restore-progress.json"));
                    // The progress file holds a single snapshot that may belong to another
                    // restore. It is returned only if its text contains "rid": followed by
                    // JsonStr(rid), so for rid "r7" another job's progress is never reported.
                    if (!string.IsNullOrEmpty(prog) && prog.IndexOf("\"rid\":" + JsonStr(rid ?? ""), StringComparison.Ordinal) >= 0) return prog;
                    return "{\"done\":false}";
                }
                catch (Exception ex) { return "{\"done\":false,\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // Whole-history log. vault-restore-log.jsonl is one JSON object per
        // line. Return the newest first, capped at 200, as {"events":[ ... ]}.
        public async Task<string> GetVaultRestoreHistory()
        {
            return await Task.Run(() =>
            {
                try
                {
                    // A missing or unreadable log gives an empty list, which yields {"events":[]}.
                    var lines = ReadLinesShared(Path.Combine(BrateLinSettings.DataDir, "vault-restore-log.jsonl"));
                    var sb = new StringBuilder("{\"events\":[");
                    bool first = true;
                    int n = 0;
                    // Walks from the end of the file so the newest lines come first, and stops
                    // after 200 kept lines. With 350 lines, the last 200 are returned in reverse
                    // order.
                    for (int i = lines.Count - 1; i >= 0 && n < 200; i--)
                    {
                        string l = lines[i].Trim();
                        // Blank lines are skipped and do not count toward the 200.
                        if (l.Length == 0) continue;
                        if (!first) sb.Append(",");
                        // Each line is copied verbatim as one array element and is not parsed, so
                        // a malformed line would pass straight into the output.
                        sb.Append(l);
                        first = false; n++;
                    }
                    sb.Append("]}");
                    return sb.ToString();
                }
                catch (Exception ex) { return "{\"events\":[],\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // Bulk-export job. The service writes the export result file;
        // the UI polls it.
        public async Task<string> StartVaultExport(string parent)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Only the parent folder is sent. Progress and results come later from the
                    // file read by GetVaultExportResult.
                    string req = "{\"op\":\"vault-export-list\",\"parent\":" + JsonStr(parent ?? "") + "}";
                    return PipeRoundTrip(req, "vault-export-list") ?? "{\"ok\":false,\"error\":\"no response\"}";
                }
                catch (Exception ex) { return "{\"ok\":false,\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        public async Task<string> GetVaultExportResult()
        {
            return await Task.Run(() =>
            {
                try
                {
                    // A null result (missing or unreadable file) and an empty file both become
                    // {"done":false}, which the polling UI keeps waiting on.
                    string p = ReadAllTextShared(Path.Combine(BrateLinSettings.DataDir, "vault-export-result.json"));
                    return string.IsNullOrEmpty(p) ? "{\"done\":false}" : p;
                }
                catch (Exception ex) { return "{\"done\":false,\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // Open a restore log in Notepad.
        public string OpenRestoreLog(string logFile)
        {
            try
            {
                // Checked first so that a missing log returns a readable error instead of Notepad
                // opening an empty document.
                if (string.IsNullOrEmpty(logFile) || !File.Exists(logFile))
                    return "{\"ok\":false,\"error\":\"log file not found\"}";
                // The path is wrapped in quotes so that paths with spaces reach Notepad as one
                // argument.
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + logFile + "\"") { UseShellExecute = true });
                return "{\"ok\":true}";
            }
            catch (Exception ex) { return "{\"ok\":false,\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // Helpers: shared-read the restore history/progress files so
        // reading never collides with the service writing them.
        private static string ReadAllTextShared(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // FileShare.ReadWrite | FileShare.Delete lets this open succeed while the service
                // holds the file open for writing or is replacing it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns every line read. A missing file gives an empty list, and a failure partway
        /// through keeps the lines already added, because the catch leaves the list as it is.
        /// </summary>
        private static List<string> ReadLinesShared(string path)
        {
            var list = new List<string>();
            try
            {
                if (!File.Exists(path)) return list;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs))
                {
                    string l;
                    while ((l = sr.ReadLine()) != null) list.Add(l);
                }
            }
            catch { }
            return list;
        }
        // Latest record in the JSONL history whose rid matches (substring match).
        private string FindRestoreHistoryRecord(string path, string rid)
        {
            // The needle is built exactly as in GetVaultRestoreResult's progress check, so both
            // look for the same "rid": text.
            string needle = "\"rid\":" + JsonStr(rid ?? "");
            string hit = null;
            // Scans every line and keeps overwriting hit, so if a rid appears more than once, the
            // last and newest line wins. Returns null if nothing matches.
            foreach (var l in ReadLinesShared(path))
                if (l.IndexOf(needle, StringComparison.Ordinal) >= 0) hit = l;
            return hit;
        }

        // cache keyed on manifest path + last-write-time: it re-reads only when
        // the service actually rewrote the file
        static MirFile[] LoadMirrorRows()
        {
            try
            {
                string manifest = Path.Combine(BrateLinSettings.DataDir, "vault-files.json");
                if (!File.Exists(manifest)) return new MirFile[0];
                // Joining the path and the write-time ticks means any rewrite by the service
                // changes the key and forces a fresh parse.
                string key = manifest + "|" + File.GetLastWriteTimeUtc(manifest).Ticks;
                // The lock makes the key check, the parse and the update of _mirrorRows/_mirrorKey
                // happen as one step, so parallel Task.Run callers never see a key paired with
                // another parse's rows.
                lock (_mirrorLock)
                {
                    if (key == _mirrorKey && _mirrorRows != null) return _mirrorRows;
                    MirRoot m;
                    using (var fs = File.OpenRead(manifest))
                        m = (MirRoot)new DataContractJsonSerializer(typeof(MirRoot)).ReadObject(fs);
                    // A null root or a null files list is cached as an empty array, so callers
                    // never get null.
                    _mirrorRows = m != null && m.files != null ? m.files : new MirFile[0];
                    _mirrorKey = key;
                    return _mirrorRows;
                }
            }
            catch { return new MirFile[0]; } // corrupt/mid-write: empty list
        }

        /// <summary>
        /// A non-empty parent sends the request to the service. Without a parent, the manifest is
        /// filtered, sorted and paged locally. Both paths return the same page shape, with total,
        /// offset, limit, files and cats.
        /// </summary>
        public async Task<string> GetVaultPage(string parent, string query, string cat,
                                               string sort, string offset, string limit)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // int.TryParse sets its output to 0 on failure. So an unparsable sort means 0
                    // (newest first), and an unparsable limit becomes 0, which the clamp below
                    // turns into 200.
                    int sortN = 0, offN = 0, limN = 200; // sort: 0 recent 1 oldest 2 name 3 size ; clamp like the service
                    int.TryParse(sort, out sortN);
                    int.TryParse(offset, out offN);
                    int.TryParse(limit, out limN);
                    // Out-of-range limits go back to 200, not to the nearest bound. For example,
                    // 5000 becomes 200, not 1000.
                    if (limN <= 0 || limN > 1000) limN = 200;
                    if (offN < 0) offN = 0;

                    // Changed-file popup scopes to one folder — keep it on the
                    // service-pipe delegation.
                    if (!string.IsNullOrEmpty(parent))
                    {
                        // The clamped numbers are sent as quoted strings, and a null cat is sent
                        // as "All".
                        string req = "{\"op\":\"vault-page\",\"parent\":" + JsonStr(parent) +
                            ",\"query\":" + JsonStr(query ?? "") + ",\"cat\":" + JsonStr(cat ?? "All") +
                            ",\"sort\":\"" + sortN + "\",\"offset\":\"" + offN + "\",\"limit\":\"" + limN + "\"}";
                        return PipeRoundTrip(req, "vault-page") ?? "{\"error\":\"no response\"}";
                    }

                    // Flat list = read the service's manifest straight off disk, then
                    // filter, sort and page it here.
                    var rows = LoadMirrorRows();
                    // The search is trimmed and lowercased, then matched as a substring of the
                    // lowercased file name.
                    string qLower = (query ?? "").Trim().ToLowerInvariant();
                    cat = string.IsNullOrEmpty(cat) ? "All" : cat;

                    // category chip COUNTS are computed off the full set (independent of chip + search),
                    // so every chip shows how many files it holds.
                    var cats = new Dictionary<string, int>();
                    // Counted over every row before filtering, so the chip counts ignore the
                    // selected chip and the search text.
                    foreach (var f in rows) { int c; cats.TryGetValue(f.Cat, out c); cats[f.Cat] = c + 1; }

                    var list = new List<MirFile>();
                    foreach (var f in rows)
                    {
                        // The category must match exactly and case-sensitively, except for "All",
                        // which lets every row through.
                        if (cat != "All" && f.Cat != cat) continue;
                        if (qLower.Length > 0 && (f.name ?? "").ToLowerInvariant().IndexOf(qLower, StringComparison.Ordinal) < 0) continue;
                        list.Add(f);
                    }
                    // 1 is oldest first by Snap, 2 is name A–Z ignoring case, and 3 is largest
                    // latestBytes first. 0 and any other value mean newest Snap first.
                    switch (sortN)
                    {
                        case 1: list.Sort((a, b) => a.Snap.CompareTo(b.Snap)); break;
                        case 2: list.Sort((a, b) => string.Compare(a.name ?? "", b.name ?? "", StringComparison.OrdinalIgnoreCase)); break;
                        case 3: list.Sort((a, b) => b.latestBytes.CompareTo(a.latestBytes)); break;
                        default: list.Sort((a, b) => b.Snap.CompareTo(a.Snap)); break;
                    }
                    int total = list.Count;
                    // An offset past the end gives end < offN, so the loop adds nothing while
                    // total is still reported. For example, offset 400 with limit 200 over 250
                    // matches returns no files and total 250.
                    int end = Math.Min(offN + limN, total);

                    var sb = new StringBuilder("{\"type\":\"vault-page\"");
                    sb.Append(",\"total\":").Append(total);
                    sb.Append(",\"offset\":").Append(offN).Append(",\"limit\":").Append(limN);
                    sb.Append(",\"files\":[");
                    for (int i = offN; i < end; i++)
                    {
                        var f = list[i];
                        if (i > offN) sb.Append(",");
                        // Each row carries a single "vers" entry built from the latest snapshot's
                        // Snap, latestBytes and Hash. "versions" holds only the count.
                        sb.Append("{\"path\":").Append(JsonStr(f.path ?? ""))
                          .Append(",\"name\":").Append(JsonStr(f.name ?? ""))
                          .Append(",\"dir\":").Append(JsonStr(f.dir ?? ""))
                          .Append(",\"cat\":").Append(JsonStr(f.Cat))
                          .Append(",\"versions\":").Append(f.versions)
                          .Append(",\"latestBytes\":").Append(f.latestBytes)
                          .Append(",\"vers\":[{\"snapUtc\":").Append(f.Snap)
                          .Append(",\"bytes\":").Append(f.latestBytes)
                          .Append(",\"hash\":").Append(JsonStr(f.Hash))
                          .Append("}]}");
                    }
                    // "All" is the full row count, and every row adds exactly one to cats, so
                    // "All" equals the sum of the chip values.
                    sb.Append("],\"cats\":{\"All\":").Append(rows.Length);
                    foreach (var kv in cats) sb.Append(",").Append(JsonStr(kv.Key)).Append(":").Append(kv.Value);
                    sb.Append("}}");
                    return sb.ToString();
                }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // ---- categories for the chip strip. Built from the SAME manifest the
        // GetVaultPage counts come from, so the "All" total always equals the sum
        // of the chips.
        public async Task<string> GetVaultCats()
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Always read straight from the manifest file — never the
                    // service pipe — so "All = sum of the category pills" holds:
                    // both numbers derive from the very same file read.
                    var files = LoadMirrorRows();
                    // count + byte total per category
                    var cats = new Dictionary<string, int>();
                    // Bytes are summed as long per category from latestBytes, the size of each
                    // file's newest copy only.
                    var bytes = new Dictionary<string, long>();
                    foreach (var f in files)
                    {
                        int c; cats.TryGetValue(f.Cat, out c); cats[f.Cat] = c + 1;
                        long b; bytes.TryGetValue(f.Cat, out b); bytes[f.Cat] = b + f.latestBytes;
                    }
                    var sb = new StringBuilder("{\"type\":\"vault-cats\",\"cats\":[");
                    bool first = true;
                    // Categories are listed in Dictionary enumeration order, not sorted.
                    foreach (var kv in cats)
                    {
                        long bb; bytes.TryGetValue(kv.Key, out bb);
                        if (!first) sb.Append(",");
                        first = false;
                        sb.Append("{\"cat\":").Append(JsonStr(kv.Key))
                          .Append(",\"count\":").Append(kv.Value)
                          .Append(",\"bytes\":").Append(bb).Append("}");
                    }
                    sb.Append("]}");
                    return sb.ToString();
                }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // ---- Custom protected extensions / folders ----
        // Read and edit the CSV lists kept in settings.
        public string GetVaultCustom()
        {
            try
            {
                var s = BrateLinSettings.Load();
                // Each CSV setting becomes a JSON array with blanks dropped.
                return "{\"paths\":" + CsvToJsonArr(s.RansomVaultCustomPaths)
                     + ",\"exts\":"  + CsvToJsonArr(s.RansomVaultCustomExt)
                     + ",\"excludes\":" + CsvToJsonArr(s.RansomVaultExcludePaths)
                     + ",\"maxMB\":" + (s.RansomVaultMaxFileMB > 0 ? s.RansomVaultMaxFileMB : 1024) + "}";
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }
        /// <summary>
        /// Adds are cleaned by SanitizeFolderPath, but removes are passed as given, so a remove
        /// must match the stored text, ignoring case, to take effect.
        /// </summary>
        public void AddVaultFolder(string path)           { MutCsv("paths", SanitizeFolderPath(path), true); }
        // Scrub pasted-path noise: stray quotes AND a duplicated drive
        // letter prefix (e.g. "C:\C:\Users\..." -> "C:\Users\...").
        static string SanitizeFolderPath(string p)
        {
            // Surrounding whitespace and double quotes are removed first.
            p = (p ?? "").Trim().Trim('"');
            try
            {
                // Finds the first letter-colon-backslash and drops anything before it. For
                // example, "Path: D:\Data" becomes "D:\Data". A match at index 0 leaves the text
                // as it is.
                var m = System.Text.RegularExpressions.Regex.Match(p, @"[A-Za-z]:\\");
                if (m.Success && m.Index > 0) p = p.Substring(m.Index);
            }
            catch { }
            return p.Trim();
        }
        public void RemoveVaultFolder(string path)        { MutCsv("paths", path, false); }
        /// <summary>
        /// Leading dots are stripped, so ".pdf" and "pdf" are stored and matched as the same entry.
        /// </summary>
        public void AddVaultExt(string ext)               { MutCsv("exts", (ext ?? "").TrimStart('.'), true); }
        public void RemoveVaultExt(string ext)            { MutCsv("exts", (ext ?? "").TrimStart('.'), false); }
        /// <summary>
        /// Only exclude changes and SetVaultMaxMB call ReapplyVault. Folder and extension edits
        /// only save settings.
        /// </summary>
        public void AddVaultExclude(string path)          { MutCsv("excludes", SanitizeFolderPath(path), true); ReapplyVault(); }
        public void RemoveVaultExclude(string path)       { MutCsv("excludes", path, false); ReapplyVault(); }
        public void SetVaultMaxMB(string mb)
        {
            try
            {
                int v;
                // Input that is not an integer returns without saving anything.
                if (!int.TryParse((mb ?? "").Trim(), out v)) return;
                // Clamped to the range 1 to 1048576. For example, "0" saves 1 and "2000000" saves
                // 1048576.
                if (v < 1) v = 1; if (v > 1048576) v = 1048576; // sane bounds
                var s = BrateLinSettings.Load();
                s.RansomVaultMaxFileMB = v;
                s.Save();
                ReapplyVault();
            }
            catch { }
        }
        // Tell the service to reload + apply the vault config now.
        private void ReapplyVault() { try { PipeRoundTrip("{\"op\":\"vault-apply\"}", "vault-apply"); } catch { } }
        /// <summary>
        /// which picks the settings field: "paths", "excludes", or anything else for custom
        /// extensions. Blank values are ignored, and failures are swallowed.
        /// </summary>
        void MutCsv(string which, string val, bool add)
        {
            if (string.IsNullOrWhiteSpace(val)) return;
            try
            {
                var s = BrateLinSettings.Load();
                string cur = which == "paths" ? s.RansomVaultCustomPaths : which == "excludes" ? s.RansomVaultExcludePaths : s.RansomVaultCustomExt;
                // Entries are split on commas, trimmed, and empties dropped, so "a,,b " becomes
                // [a, b]. The saved CSV is therefore normalized on every edit.
                var list = new List<string>((cur ?? "").Split(',').Select(c => c.Trim()).Where(c => c.Length > 0));
                // Presence is tested ignoring case. An add never creates a case-variant duplicate,
                // and a remove deletes every case variant.
                bool present = list.Any(c => string.Equals(c, val, StringComparison.OrdinalIgnoreCase));
                if (add && !present) list.Add(val.Trim());
                if (!add && present) list.RemoveAll(c => string.Equals(c, val, StringComparison.OrdinalIgnoreCase));
                string csv = string.Join(",", list);
                if (which == "paths") s.RansomVaultCustomPaths = csv;
                else if (which == "excludes") s.RansomVaultExcludePaths = csv;
                else s.RansomVaultCustomExt = csv;
                // Settings are saved even when nothing changed.
                s.Save();
            }
            catch { }
        }
        static string CsvToJsonArr(string csv)
        {
            // The same split, trim and drop-empty rule as MutCsv, so the UI shows exactly the
            // entries that MutCsv would keep.
            var list = (csv ?? "").Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(","); sb.Append(JsonStr(list[i])); }
            sb.Append("]"); return sb.ToString();
        }

        // Full categories + every extension, each flagged on/off, built-ins AND
        // custom. Reads the enabled-categories CSV + the custom RansomVaultCustomExt
        // CSV directly from settings, plus the detected business data folders.
        public string GetVaultCategoriesFull()
        {
            try
            {
                var s = BrateLinSettings.Load();
                // Enabled category names are matched ignoring case against VaultCategories.All
                // names.
                var enabled = new HashSet<string>((s.RansomVaultCategories ?? "").Split(',')
                                  .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()),
                                  StringComparer.OrdinalIgnoreCase);
                // custom exts from CSV entries: catName:ext, or legacy bare ext -> inferred category
                var customByCat = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
                foreach (var e0 in (s.RansomVaultCustomExt ?? "").Split(','))
                {
                    string e = (e0 ?? "").Trim();
                    if (e.Length == 0) continue;
                    string cat, ext;
                    // LastIndexOf(':') splits the token, so "Docs:pdf" gives category Docs and
                    // extension pdf. A bare "pdf" or ".pdf" gets its category from
                    // CategoryFor("x.pdf").
                    int ci = e.LastIndexOf(':');
                    if (ci >= 0) { cat = e.Substring(0, ci).Trim(); ext = e.Substring(ci + 1).Trim(); }
                    else { ext = e.TrimStart('.'); cat = BrateLin.Service.VaultCategories.CategoryFor("x." + ext); }
                    if (ext.Length == 0) continue;
                    List<string[]> lst; if (!customByCat.TryGetValue(cat, out lst)) { lst = new List<string[]>(); customByCat[cat] = lst; }
                    // The full token is kept so that RemoveVaultExtToken can remove the entry
                    // exactly as stored.
                    lst.Add(new string[] { ext, e }); // ext, full token (for remove)
                }
                var sb = new StringBuilder("{\"cats\":[");
                var all = BrateLin.Service.VaultCategories.All;
                // Only categories in VaultCategories.All are output, so custom tokens naming any
                // other category do not appear.
                for (int i = 0; i < all.Length; i++)
                {
                    var cat = all[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"name\":").Append(JsonStr(cat.Name));
                    sb.Append(",\"enabled\":").Append(enabled.Contains(cat.Name) ? "true" : "false");
                    sb.Append(",\"builtin\":[");
                    // "*" entries are skipped. A comma is added only when the last character
                    // written is not '[', so a skipped first entry leaves no leading comma.
                    for (int k = 0; k < cat.Extensions.Length; k++) { if (cat.Extensions[k] == "*") continue; if (k > 0 && sb[sb.Length - 1] != '[') sb.Append(','); sb.Append(JsonStr(cat.Extensions[k])); }
                    sb.Append("],\"custom\":[");
                    List<string[]> cl;
                    if (customByCat.TryGetValue(cat.Name, out cl))
                        for (int j = 0; j < cl.Count; j++) { if (j > 0) sb.Append(','); sb.Append("{\"ext\":").Append(JsonStr(cl[j][0])).Append(",\"token\":").Append(JsonStr(cl[j][1])).Append('}'); }
                    sb.Append("]}");
                }
                sb.Append("],\"tally\":[");
                // Folders from both locators are merged. A failing locator adds nothing, and
                // duplicates are dropped ignoring case, keeping the order first seen.
                try
                {
                    var folders = new System.Collections.Generic.List<string>();
                    try { folders.AddRange(BrateLin.Service.TallyLocator.DetectDataFolders(null)); } catch {}
                    try { folders.AddRange(BrateLin.Service.BusinessDataLocator.DetectDataFolders(null)); } catch {}
                    var seenT = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    bool firstT = true;
                    foreach (var t in folders) {
                        if (!seenT.Add(t)) continue;
                        if (!firstT) sb.Append(','); firstT = false;
                        sb.Append(JsonStr(t));
                    }
                } catch {}
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }
        public void AddVaultCatExt(string cat, string ext)
        {
            // Normalized before storing. Category " Docs " with extension ".PDF" becomes the token
            // "Docs:pdf".
            cat = (cat ?? "").Trim(); ext = (ext ?? "").Trim().TrimStart('.').ToLowerInvariant();
            if (cat.Length == 0 || ext.Length == 0) return;
            MutCsv("exts", cat + ":" + ext, true);
        }
        public void RemoveVaultExtToken(string token)
        {
            // The token must match a stored entry, ignoring case. GetVaultCategoriesFull returns
            // these tokens for this purpose.
            MutCsv("exts", (token ?? "").Trim(), false);
        }

        // ---- whole-vault chronological log (every backup pass), newest first ----
        public string GetVaultBackupLog()
        {
            try
            {
                string f = Path.Combine(BrateLinSettings.DataDir, "vault-history.jsonl");
                // Falls back to vault-log.jsonl only when vault-history.jsonl does not exist.
                if (!File.Exists(f)) f = Path.Combine(BrateLinSettings.DataDir, "vault-log.jsonl"); // legacy fallback
                if (!File.Exists(f)) return "{\"events\":[]}";
                // Only non-blank lines that start with "{" after leading whitespace are kept,
                // which drops stray non-JSON lines.
                var lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(File.ReadAllLines(f), l => !string.IsNullOrWhiteSpace(l) && l.TrimStart().StartsWith("{")));
                var sb = new StringBuilder("{\"events\":[");
                int n = 0;
                // All kept lines are returned newest first with no cap, unlike the 200 cap in
                // GetVaultRestoreHistory.
                for (int i = lines.Count - 1; i >= 0; i--) { if (n++ > 0) sb.Append(","); sb.Append(lines[i].Trim()); }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // open Backup & Restore from the main window card / sub-tab
        public void OpenVaultWindow()        { SpawnTool("vault"); }
        public void OpenVaultRestoreWindow() { SpawnTool("vault-restore"); }
        public void OpenVaultHistoryWindow() { SpawnTool("vault-history"); }
        /// <summary>
        /// Returns the chosen path, or "" on cancel or any error. Dispatcher.Invoke is synchronous,
        /// so res is set before the return.
        /// </summary>
        public string PickRestoreFolder()
        {
            string res = "";
            try
            {
                // Show the folder dialog on the WPF dispatcher thread.
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    var fb = new System.Windows.Forms.FolderBrowserDialog();
                    fb.Description = "Choose where to restore — any folder, drive, USB stick, or network location";
                    fb.ShowNewFolderButton = true;
                    using (fb) { if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK) res = fb.SelectedPath; }
                }));
            }
            catch { }
            return res;
        }
        // Web Protect toggle. Reads/writes WebProtect\enabled.flag + the
        // web_protect settings key. The flag is only written while the
        // license allows the feature.
        static string WpDir() { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "WebProtect"); }
        /// <summary>
        /// enabled is the saved setting, allowed is the license check, and live is whether the flag
        /// file exists. A failed read leaves its value false.
        /// </summary>
        public string GetWebProtectMaster()
        {
            bool on = false, allowed = false;
            try { on = BrateLin.Engine.BrateLinSettings.Load().WebProtectEnabled; } catch { }
            try { allowed = BrateLin.Engine.LicenseManager.HasFeature(BrateLin.Engine.FeatureId.WebProtection); } catch { }
            bool live = System.IO.File.Exists(System.IO.Path.Combine(WpDir(), "enabled.flag"));
            return "{\"enabled\":" + (on ? "true" : "false") + ",\"allowed\":" + (allowed ? "true" : "false") + ",\"live\":" + (live ? "true" : "false") + "}";
        }
        public string SetWebProtectMaster(string onStr)
        {
            try
            {
                // Only exactly "1" or "true" turns the feature on. Any other text, including null,
                // turns it off.
                bool on = onStr == "1" || onStr == "true";
                // The setting is saved before the license check, so it keeps the user's choice
                // even when the flag cannot be written.
                var s = BrateLin.Engine.BrateLinSettings.Load(); s.WebProtectEnabled = on; s.Save();
                bool allowed = false;
                try { allowed = BrateLin.Engine.LicenseManager.HasFeature(BrateLin.Engine.FeatureId.WebProtection); } catch { }
                var flag = System.IO.Path.Combine(WpDir(), "enabled.flag");
                try
                {
                    // The flag is created only when the feature is on and licensed, and its
                    // content is the UTC time in round-trip format. An existing flag is not
                    // rewritten. Every other case deletes the flag, so "on but unlicensed" leaves
                    // it absent.
                    if (on && allowed) { if (!System.IO.File.Exists(flag)) System.IO.File.WriteAllText(flag, DateTime.UtcNow.ToString("o")); }
                    else if (System.IO.File.Exists(flag)) System.IO.File.Delete(flag);
                }
                catch { }
                // Flag failures are swallowed, so "" can be returned even if the flag step failed.
                return ""; // empty = OK, otherwise the error string
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Web Protection's UPSTREAM DNS: the manual override (first non-comment
        // line of upstream-manual.txt) and the captured one (upstream-dns.txt).
        public string GetWebProtectUpstream()
        {
            string manual = "", captured = "";
            try {
                string mf = System.IO.Path.Combine(WpDir(), "upstream-manual.txt");
                if (System.IO.File.Exists(mf))
                    foreach (var ln in System.IO.File.ReadAllLines(mf)) { var t = ln.Trim(); if (t.Length > 0 && !t.StartsWith("#")) { manual = t; break; } }
            } catch { }
            try {
                string cf = System.IO.Path.Combine(WpDir(), "upstream-dns.txt");
                if (System.IO.File.Exists(cf)) captured = (System.IO.File.ReadAllText(cf) ?? "").Trim();
            } catch { }
            // Both values go through WpJ before being placed inside literal quotes.
            return "{\"manual\":\"" + WpJ(manual) + "\",\"captured\":\"" + WpJ(captured) + "\"}";
        }
        // Empty value clears the saved manual override. Otherwise validate
        // (IP, or hostname -> IPv4), check the resolver responds, then save it.
        // A bad value is never written. A reload is requested either way.
        public string SetWebProtectUpstream(string value)
        {
            try {
                string v = (value ?? "").Trim();
                string mf = System.IO.Path.Combine(WpDir(), "upstream-manual.txt");
                // A blank value deletes the override and still requests a reload.
                if (v.Length == 0) {
                    try { if (System.IO.File.Exists(mf)) System.IO.File.Delete(mf); } catch { }
                    RequestReload();
                    return "";
                }
                string ip = v;
                System.Net.IPAddress ipa;
                // A literal IP address is validated as given. Otherwise the name is resolved and
                // the first IPv4 address is used, so a host with only IPv6 addresses gets the
                // "couldn't find" message.
                if (!System.Net.IPAddress.TryParse(v, out ipa)) {
                    // hostname — resolve to its first IPv4 address for validation
                    ip = null;
                    try {
                        foreach (var a in System.Net.Dns.GetHostAddresses(v))
                            if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { ip = a.ToString(); break; }
                    } catch { }
                    if (ip == null) return "Couldn't find that DNS server name. Check the spelling.";
                }
                // A failed check returns the message before any write, so the existing override
                // stays in place.
                if (!WpValidateResolver(ip)) return "That DNS server didn't respond — not applied. Check the address.";
                // The text as the user typed it is saved, which may be a hostname, not the
                // resolved IP used for the check.
                System.IO.File.WriteAllText(mf, v + System.Environment.NewLine);

                RequestReload();
                return "";
            } catch (Exception ex) { return ex.Message; }
        }
    }
}
