using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Vault operations run inside the service, the only process that opens the vault. The
    /// client sends vault ops as commands and reads back JSON/files.
    ///
    /// Everything in here takes a log sink — service pipe handlers have no UI.
    /// </summary>
    public static class VaultServiceOps
    {
        static string DataDir()
        {
            // If reading settings throws, the data dir falls back to an "EAgent" folder under
            // common application data.
            try { return BrateLinSettings.DataDir; } catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent"); }
        }

        /// <summary>
        /// Open the vault against whichever store is CURRENT — VHDX (mounted here if the
        /// handle dropped) or the ordinary folder.
        /// </summary>
        static void WithStore(Action<string> log, Action<VaultEngine> query)
        {
            string dataDir = DataDir();
            bool vhdx = false;
            // If settings can't load, the VHDX path is not used.
            try { vhdx = BrateLinSettings.Load().RansomVaultUseVhdx; } catch { }
            string parent = dataDir;
            // If the resolver throws, the data dir itself is used as the store parent.
            try { parent = VaultLocationResolver.CurrentStoreParent(dataDir); } catch { }
            // Any exception from Initialize or the query is logged and swallowed here. Callers
            // never see it and return whatever they had collected so far.
            try
            {
                if (vhdx)
                {
                    string vhdxPath = Path.Combine(dataDir, "vault.vhdx");
                    // Returning here skips the query entirely, and nothing is logged. Callers get
                    // their empty defaults, which looks the same as an empty vault.
                    if (!File.Exists(vhdxPath)) return; // enabled but never built
                    string mount = Path.Combine(dataDir, "vault-mnt");
                    // A failed mount returns quietly in the same way. ClearAllJson throws in this
                    // case instead.
                    if (!VaultVhdxManager.EnsureMounted(vhdxPath, mount)) return;
                    parent = mount;
                }
                var eng = new VaultEngine(log);
                // KeyDir is always the data dir, even when the store lives somewhere else.
                eng.KeyDir = dataDir;
                eng.Initialize(parent, enableVss: false);
                query(eng);
                // Touch runs only after a query that did not throw.
                VaultVhdxManager.Touch();
            }
            catch (Exception ex) { if (log != null) log("[vault-ops] error: " + ex.Message); }
        }

        /// <summary>Status from the mirror the state tick writes (no vault open needed).</summary>
        public static string StatusJson(Action<string> log)
        {
            // 21474836480 is 20 × 1024³, the 20 GiB default. It applies when neither settings nor
            // the mirror give a positive quota.
            long files = 0, versions = 0, bytes = 0, quota = 21474836480L, lastUtc = 0;
            bool encrypted = false, running = false;
            long scanned = 0;
            try
            {
                string p = Path.Combine(DataDir(), "vault-status.json");
                if (File.Exists(p))
                {
                    string t = File.ReadAllText(p);
                    files = LongField(t, "files"); versions = LongField(t, "versions"); bytes = LongField(t, "bytes");
                    long q = LongField(t, "quota"); if (q > 0) quota = q;
                    lastUtc = LongField(t, "lastUtc");
                    // Booleans are found by exact substring, so the mirror must be written with no
                    // space after the colon.
                    encrypted = t.Contains("\"encrypted\":true");
                    running = t.Contains("\"running\":true");
                    scanned = LongField(t, "scanned");
                }
            }
            catch { }
            // intervalHours comes from settings, not the mirror
            BrateLinSettings s = null;
            try { s = BrateLinSettings.Load(); } catch { }
            // A quota from settings wins over the mirror's. For example, RansomVaultQuotaGB = 50
            // gives 50 × 1024³ = 53687091200. The value is cast to long before multiplying.
            if (s != null && s.RansomVaultQuotaGB > 0) quota = (long)s.RansomVaultQuotaGB * 1024L * 1024L * 1024L;
            var sb = new StringBuilder("{\"type\":\"vault-status\"");
            sb.Append(",\"running\":").Append(running ? "true" : "false");
            sb.Append(",\"scanned\":").Append(scanned);
            sb.Append(",\"enabled\":").Append(s != null && s.RansomVaultEnabled ? "true" : "false");
            sb.Append(",\"files\":").Append(files);
            sb.Append(",\"versions\":").Append(versions);
            sb.Append(",\"bytes\":").Append(bytes);
            sb.Append(",\"quota\":").Append(quota);
            sb.Append(",\"encrypted\":").Append(encrypted ? "true" : "false");
            sb.Append(",\"lastUtc\":").Append(lastUtc);
            // The interval is 24 hours when settings can't be loaded.
            sb.Append(",\"intervalHours\":").Append(s != null ? s.RansomVaultIntervalHours : 24);
            sb.Append(",\"useVss\":").Append(s != null && s.RansomVaultUseVss ? "true" : "false");
            sb.Append(",\"useVhdx\":").Append(s != null && s.RansomVaultUseVhdx ? "true" : "false");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// This is a minimal field reader, not a JSON parser. It finds the first "key": anywhere in
        /// the text, nested objects included, then takes the run of digits and '-' right after the
        /// colon. A missing key, a space after the colon or a non-numeric value all give 0. For
        /// example, "files":42 gives 42, but "files": 42 gives 0.
        /// </summary>
        static long LongField(string json, string key)
        {
            string pat = "\"" + key + "\":";
            int i = json.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return 0;
            i += pat.Length;
            var d = new StringBuilder();
            while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-')) d.Append(json[i++]);
            long v; return long.TryParse(d.ToString(), out v) ? v : 0;
        }

        /// <summary>
        /// Recent history JSON (newest first, up to 100 lines). Reads from the mirror ONLY —
        /// never opens the vault.
        /// </summary>
        public static string BackupLogJson()
        {
            var items = new List<string>();
            try
            {
                string p = Path.Combine(DataDir(), "vault-log.jsonl");
                if (File.Exists(p))
                {
                    string[] all = File.ReadAllLines(p);
                    // The walk goes from the last line backward so the newest appended events come
                    // first. Blank lines don't count toward the 100.
                    for (int i = all.Length - 1; i >= 0 && items.Count < 100; i--)
                        if (!string.IsNullOrWhiteSpace(all[i])) items.Add(all[i].Trim());
                }
            }
            catch { }
            // Each line is spliced into the array verbatim, so every line of vault-log.jsonl must
            // be one complete JSON value.
            return "{\"type\":\"vault-log\",\"events\":[" + string.Join(",", items) + "]}";
        }

        /// <summary>File browser payload. Filename search only.</summary>
        public static string FilesJson(Action<string> log, string query)
        {
            // A null query means no filter. Matching is a lowercase substring test on the file
            // name only, never the directory.
            string q = (query ?? "").Trim().ToLowerInvariant();
            var rows = new List<string>();
            WithStore(log, eng =>
            {
                foreach (var path in eng.Index.Paths())
                {
                    // Paths that look encrypted, and paths with no versions, are never listed.
                    if (VaultCategories.LooksEncrypted(path)) continue;
                    if (q.Length > 0 && Path.GetFileName(path).ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) < 0) continue;
                    var versions = eng.Index.Versions(path);
                    if (versions.Count == 0) continue;
                    // versions[0] is the one reported as latestBytes.
                    rows.Add("{\"path\":" + Str(path) + ",\"name\":" + Str(Path.GetFileName(path)) + ",\"dir\":" + Str(Path.GetDirectoryName(path) ?? "")
                        + ",\"versions\":" + versions.Count + ",\"latestBytes\":" + versions[0].OriginalBytes + "}");
                    // The list stops at 500 matches, and the payload gives no sign that more
                    // exist.
                    if (rows.Count >= 500) break;
                }
            });
            return "{\"type\":\"vault-files\",\"files\":[" + string.Join(",", rows) + "]}";
        }

        public static string VersionsJson(Action<string> log, string path)
        {
            var rows = new List<string>();
            WithStore(log, eng =>
            {
                // An unknown path and a store that can't be opened both give an empty versions
                // array.
                foreach (var v in eng.Index.Versions(path))
                    rows.Add("{\"hash\":" + Str(v.Hash) + ",\"snapUtc\":" + v.SnapUtc + ",\"bytes\":" + v.OriginalBytes + "}");
            });
            return "{\"type\":\"vault-versions\",\"path\":" + Str(path) + ",\"versions\":[" + string.Join(",", rows) + "]}";
        }

        public static void AppendBatchFailure(string rid, int total, string dest, string error)
        {
            try
            {
                string where = string.IsNullOrEmpty(dest) ? "original location" : dest;
                // This records a batch that never started as fully failed: restored 0, failed =
                // total, elapsed 0 and no text log. A single failure entry with an empty path
                // carries the error.
                AppendRestoreHistory(rid, where, total, 0, total, 0, "", new List<string[]> { new[] { "", error ?? "" } });
            }
            catch { }
        }

        /// <summary>
        /// Restore history, progress and per-restore text logs all live under the data dir.
        /// </summary>
        static string RestoreHistoryPath() { return Path.Combine(DataDir(), "vault-restore-log.jsonl"); }
        static string RestoreProgressPath() { return Path.Combine(DataDir(), "vault-restore-progress.json"); }
        static string RestoreTextLogDir()
        {
            string dir = Path.Combine(DataDir(), "logs");
            // Creation errors are ignored, so a missing folder shows up later as a logged failure
            // to open the file.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>Seed the progress file = "0 of N" BEFORE the worker starts, so the client
        /// has a total to count toward from its very first poll.</summary>
        public static void MarkRestoreBatchStarted(string rid, int total)
        {
            // Seeds done:false with zero counts; a null rid is written as "".
            WriteRestoreProgress(rid, total, 0, 0);
        }

        /// <summary>
        /// Live progress snapshot, atomically replaced (write .tmp → move) so the client's poll
        /// never reads a half-written file.
        /// </summary>
        static void WriteRestoreProgress(string rid, int total, int restored, int failed)
        {
            try
            {
                string path = RestoreProgressPath();
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, "{\"type\":\"vault-restore-progress\",\"rid\":" + Str(rid ?? "")
                    + ",\"total\":" + total + ",\"restored\":" + restored + ",\"failed\":" + failed
                    + ",\"done\":false}");
                // File.Move throws if the destination exists, hence the delete first. A poll
                // landing between the delete and the move finds no file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { }
        }

        /// <summary>
        /// Restore a batch of files in-process, publishing progress to the progress file for the
        /// client to poll, writing a per-restore text log and appending one history record.
        /// items[i] = {source, hash}. With trust set, every target is first added to the
        /// real-time exclusions in a single settings write.
        /// </summary>
        public static void RestoreBatchToResultFile(string rid, Action<string> log, List<string[]> items, string dest, bool trust)
        {
            // A null items list is treated as an empty batch. The store is still opened, and a
            // text log and a history record with total 0 are still written.
            int total = items != null ? items.Count : 0;
            int restored = 0, failed = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string where = string.IsNullOrEmpty(dest) ? "original location" : dest;
            // Per-restore text log: every file, OK + FAILED, so the user can scan the list
            // and spot what failed. Logs older than 90 days are pruned.
            string logFile = Path.Combine(RestoreTextLogDir(),
                "restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            var failures = new List<string[]>(); // path, reason — small file so client can list what failed
            StreamWriter tw = null;
            // If the text log can't be opened, the restore still runs. Every write below is
            // guarded, and the history record then points at a file that may not exist.
            try { tw = new StreamWriter(logFile, false); }
            catch (Exception e) { if (log != null) log("[vault] restore text-log open failed: " + e.Message); }
            bool storeOpened = false;
            try
            {
                if (tw != null)
                {
                    tw.WriteLine("Ransom Vault — restore log");
                    tw.WriteLine("When      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    tw.WriteLine("Restore to: " + where);
                    tw.WriteLine("Files     : " + total);
                    tw.WriteLine(new string('-', 64));
                }
                int lastPct = -1;
                WithStore(log, eng =>
                {
                    storeOpened = true;
                    var rs = new VaultRestore(eng, log);
                    if (trust)
                    {
                        try
                        {
                            // One settings write for the whole batch, not one per file —
                            // each Mutate is a read-modify-write of settings.json, which a
                            // multi-thousand-file restore would repeat thousands of times.
                            // Also dedups, so a path appears once.
                            BrateLinSettings.Mutate(s =>
                            {
                                for (int k = 0; k < total; k++)
                                {
                                    try
                                    {
                                        string src = items[k][0];
                                        // The excluded target is the original path when dest is
                                        // empty, otherwise dest plus the bare file name. Sources
                                        // sharing a file name therefore collapse to one entry.
                                        string target = string.IsNullOrEmpty(dest) ? src
                                            : Path.Combine(dest, Path.GetFileName(src));
                                        // The IsExcluded check stops an already-covered target
                                        // from being added again. Per-item errors, such as an
                                        // empty item array, are skipped silently.
                                        if (!s.IsExcluded(target)) s.Exclusions.Add(target);
                                    }
                                    catch { }
                                }
                            });
                            // The count logged is total, not the number of exclusions actually
                            // added.
                            if (log != null) log("[vault] trust-restore (batch) — excluded " + total + " target(s) from real-time");
                        }
                        catch { }
                    }
                    // restored + failed is 0 on entry, so every item is attempted in order.
                    for (int i = restored + failed; i < total; i++)
                    {
                        string src = items[i][0];
                        // The hash is optional; an item with only a source passes "".
                        string hexpl = items[i].Length > 1 ? items[i][1] : "";
                        bool ok = false; string error = "";
                        try
                        {
                            // An empty dest is passed as null, the case this method labels
                            // "original location".
                            var r = rs.Restore(src, hexpl, string.IsNullOrEmpty(dest) ? null : dest);
                            ok = r.Ok; error = r.Error ?? "";
                        }
                        catch (Exception e) { error = e.Message; }

                        if (ok) { restored++; if (tw != null) tw.WriteLine("[OK]      " + src); }
                        else { failed++; failures.Add(new[] { src, error }); if (tw != null) tw.WriteLine("[FAILED]  " + src + (string.IsNullOrEmpty(error) ? "" : "   — " + error)); }

                        // Live progress: for large batches publish only on a 1% boundary so the
                        // small file isn't rewritten per file.
                        int pct = total > 0 ? (int)((long)(i + 1) * 100 / total) : 100;
                        // Batches of up to 500 publish after every file; larger ones publish only
                        // when the whole percentage changes.
                        if (total <= 500 || pct != lastPct) { lastPct = pct; WriteRestoreProgress(rid, total, restored, failed); }
                    }
                });
                // Guarantee exactly `total` results: WithStore aborts silently if the vault
                // cannot be opened, so every file the loop never reached is recorded as failed.
                for (int i = restored + failed; i < total; i++)
                {
                    string src = items[i][0];
                    // storeOpened is set only once WithStore reaches the query. So "restore
                    // interrupted" covers a stop after the store opened, such as VaultRestore
                    // construction throwing, which WithStore swallows.
                    string reason = storeOpened ? "restore interrupted" : "vault could not be opened";
                    failed++;
                    failures.Add(new[] { src, reason });
                    if (tw != null) tw.WriteLine("[FAILED]  " + src + "   — " + reason);
                }
                // This final write still says done:false, and only the history record appended
                // below carries done:true. It is skipped when total is 0, so an empty batch leaves
                // the seeded progress as it was.
                if (total > 0) WriteRestoreProgress(rid, total, restored, failed);
                if (tw != null)
                {
                    tw.WriteLine(new string('-', 64));
                    tw.WriteLine("Summary   : " + restored + " restored, " + failed + " failed, of " + total + ".");
                }
            }
            catch (Exception ex) { if (log != null) log("[vault] restore loop error: " + ex.Message); }
            finally { try { if (tw != null) tw.Dispose(); } catch { } }
            sw.Stop();
            // This runs after the finally, so a history record is appended even if the loop threw.
            // In that case restored + failed can be less than total.
            AppendRestoreHistory(rid, where, total, restored, failed, sw.ElapsedMilliseconds, logFile, failures);
            if (log != null) log("[vault] restore-batch done: restored=" + restored + " failed=" + failed + " total=" + total + " rid=" + rid + " log=" + logFile);
        }

        /// <summary>Append the single per-restore history record (with the text-log path so the History tab can open the log). Rolling-pruned.</summary>
        static void AppendRestoreHistory(string rid, string dest, int total, int restored, int failed, long ms, string logFile, List<string[]> failures)
        {
            // A null failures list throws here and is only logged, so no record is written.
            try
            {
                var fb = new StringBuilder();
                // At most 20 failures are embedded in the history record; the full list is only in
                // the text log.
                int n = Math.Min(failures.Count, 20);
                for (int i = 0; i < n; i++)
                {
                    if (i > 0) fb.Append(",");
                    fb.Append("{\"path\":").Append(Str(failures[i][0])).Append(",\"reason\":").Append(Str(failures[i][1] ?? "")).Append("}");
                }
                string rec = "{\"type\":\"vault-restore\",\"done\":true,\"rid\":" + Str(rid ?? "")
                    + ",\"whenUtc\":\"" + DateTime.UtcNow.ToString("o") + "\""
                    + ",\"dest\":" + Str(dest ?? "") + ",\"total\":" + total + ",\"restored\":" + restored + ",\"failed\":" + failed
                    + ",\"ms\":" + ms + ",\"logFile\":" + Str(logFile ?? "") + ",\"failures\":[" + fb + "]}";
                // FileShare.ReadWrite lets the prune below and client readers open the file while
                // this append holds it.
                using (var fs = new FileStream(RestoreHistoryPath(), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(fs)) sw.WriteLine(rec);
                // Pruning runs after every append, keeping 500 records and files no older than 90
                // days.
                PruneRestoreHistory(500, 90);
            }
            catch (Exception pe) { log_safe("[vault] restore-history append failed: " + pe.Message); }
        }

        /// <summary>
        /// Logger failures are swallowed so a broken logger can't turn a history write into an
        /// exception.
        /// </summary>
        static void log_safe(string s) { try { Logger.Info(s); } catch { } }

        /// <summary>Keep the most recent <paramref name="maxRecords"/> history entries, and delete per-restore
        /// text logs and file-list exports older than <paramref name="days"/>.</summary>
        static void PruneRestoreHistory(int maxRecords, int days)
        {
            try
            {
                // Rewrite the history file keeping only the newest maxRecords lines.
                string hp = RestoreHistoryPath();
                if (File.Exists(hp))
                {
                    var lines = new List<string>();
                    // The share flags let the read proceed while an appender holds the file open.
                    using (var fs = new FileStream(hp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs)) { string ln; while ((ln = sr.ReadLine()) != null) { if (ln.Trim().Length > 0) lines.Add(ln); } }
                    // The file is rewritten only when it is over the cap. For example, 503
                    // non-blank lines keep the last 500 via GetRange(3, 500). Blank lines are
                    // dropped only when a rewrite happens.
                    if (lines.Count > maxRecords)
                    {
                        var keep = lines.GetRange(lines.Count - maxRecords, maxRecords);
                        string tmp = hp + ".tmp";
                        File.WriteAllLines(tmp, keep);
                        if (File.Exists(hp)) File.Delete(hp);
                        File.Move(tmp, hp);
                    }
                }
                // Prune the per-restore text logs older than `days`.
                string dir = RestoreTextLogDir();
                // The cutoff compares local last-write time with local now.
                var cutoff = DateTime.Now.AddDays(-days);
                // Only files matching the two name patterns are pruned; anything else in logs is
                // left alone.
                foreach (string f in Directory.GetFiles(dir, "restore-*.txt"))
                {
                    try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
                }
                // Prune the protected-files list export the same way.
                foreach (string f in Directory.GetFiles(dir, "vault-file-list-*.txt"))
                {
                    try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>One row of the protected-files list.</summary>
        sealed class VRow { public string Path, Name, Dir, Cat, Hash; public int Versions; public long Bytes, Snap; }

        /// <summary>
        /// The whole protected-files list, written to a text file in the logs folder.
        ///
        /// Default store by default; WithExternalStore when the caller names another machine's
        /// vault.
        /// </summary>
        public static string ExportFileListJson(string parent, Action<string> log)
        {
            try
            {
                var rows = new List<VRow>();
                // Unlike FilesJson, this list has no 500-row cap and no name filter.
                var grab = new Action<VaultEngine>(eng =>
                {
                    foreach (var path in eng.Index.Paths())
                    {
                        if (VaultCategories.LooksEncrypted(path)) continue;
                        var versions = eng.Index.Versions(path);
                        if (versions.Count == 0) continue;
                        rows.Add(new VRow { Path = path, Cat = VaultCategories.CategoryFor(path), Versions = versions.Count, Bytes = versions[0].OriginalBytes, Snap = versions[0].SnapUtc });
                    }
                });
                // An empty parent means the local store; anything else is opened as an external
                // store.
                if (string.IsNullOrEmpty(parent)) WithStore(log, grab); else WithExternalStore(parent, log, grab);
                // The sort is case-insensitive ordinal on the full path, so files from one folder
                // sit together.
                rows.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

                // The name matches the "vault-file-list-*.txt" pattern that PruneRestoreHistory
                // deletes after 90 days.
                string file = Path.Combine(RestoreTextLogDir(),
                    "vault-file-list-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                using (var tw = new StreamWriter(file, false))
                {
                    tw.WriteLine("Ransom Vault — protected files");
                    tw.WriteLine("When  : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    tw.WriteLine("Total : " + rows.Count + " files");
                    tw.WriteLine(new string('-', 72));
                    foreach (var f in rows)
                    {
                        // Snap is Unix seconds shown in local time; 0 prints an empty date.
                        string when = f.Snap > 0 ? DateTimeOffset.FromUnixTimeSeconds(f.Snap).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "";
                        // Sizes are whole KB rounded down, with a floor of 1. So 0, 500 and 2047
                        // bytes all print "1 KB", while 2048 prints "2 KB".
                        tw.WriteLine(f.Path + "\t" + Math.Max(1L, f.Bytes / 1024L) + " KB\t" + f.Versions + " ver\t" + when);
                    }
                }
                return "{\"type\":\"vault-export-list\",\"ok\":true,\"path\":" + Str(file) + ",\"count\":" + rows.Count + "}";
            }
            catch (Exception e) { return "{\"type\":\"vault-export-list\",\"ok\":false,\"error\":" + Str(e.Message) + "}"; }
        }

        // A full protected-files list can be thousands of rows, so the export outcome is
        // handed back through a result FILE instead of over the pipe.
        static string ExportResultPath() { return Path.Combine(DataDir(), "vault-export-result.json"); }

        static void AtomicWrite(string path, string content)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static void MarkExportStarted()
        {
            // This is written before the export starts so a poll sees done:false instead of the
            // previous export's result.
            try { AtomicWrite(ExportResultPath(), "{\"type\":\"vault-export-result\",\"done\":false}"); } catch { }
        }

        /// <summary>Run the export and publish the outcome as a result file ONLY. Done flips
        /// true only after the export finishes, which is what the client's poll keys off.</summary>
        public static void ExportFileListToResult(string parent, Action<string> log)
        {
            string outJson;
            // ExportFileListJson catches its own errors, so this catch covers only what escapes
            // it.
            try { outJson = ExportFileListJson(parent, log); }
            catch (Exception ex) { outJson = "{\"type\":\"vault-export-list\",\"ok\":false,\"error\":" + Str(ex.Message) + "}"; }
            try
            {
                // The result file reuses the export JSON from its first comma on, which drops the
                // "type" field and puts a new one in its place. For example,
                // {"type":"vault-export-list","ok":true,...} becomes
                // {"type":"vault-export-result","done":true,"ok":true,...}. This works only while
                // "type" comes first and its value holds no comma.
                int cut = outJson.IndexOf(',');
                string rest = cut >= 0 ? outJson.Substring(cut) : ",\"ok\":false}";
                AtomicWrite(ExportResultPath(), "{\"type\":\"vault-export-result\",\"done\":true" + rest);
            }
            catch (Exception e) { log_safe("[vault] export-result write failed: " + e.Message); }
        }

        // ── backups from OTHER machines ──

        /// <summary>Open another machine's vault directly, marked external read-only.
        /// No VSS — read-mostly inspection of someone else's store.</summary>
        static void WithExternalStore(string vaultParent, Action<string> log, Action<VaultEngine> query)
        {
            try
            {
                // A parent counts as a store only if it has a "vault" subfolder; otherwise the
                // query never runs.
                if (string.IsNullOrEmpty(vaultParent) || !Directory.Exists(Path.Combine(vaultParent, "vault"))) return;
                var eng = new VaultEngine(log);
                // Keys are looked up in this machine's data dir, not the other machine's.
                eng.KeyDir = DataDir();
                // The store is flagged read-only before Initialize opens it. External stores are
                // never mounted from VHDX and never Touch-ed.
                eng.MarkExternalReadOnly();
                eng.Initialize(vaultParent, enableVss: false);
                query(eng);
            }
            catch (Exception ex) { if (log != null) log("[vault-ext] error: " + ex.Message); }
        }

        /// <summary>
        /// Scan a folder (depth-capped) for vault stores and return one entry per store that
        /// actually holds something. Capped so a wrong folder can't stall the scan.
        /// </summary>
        public static string ExternalScanJson(string root, Action<string> log)
        {
            var vaults = new List<string>();
            try
            {
                // Surrounding spaces and quotes are stripped so a pasted, quoted path still works.
                root = (root ?? "").Trim().Trim('"');
                if (root.Length == 0 || !Directory.Exists(root)) return "{\"type\":\"vault-ext-scan\",\"vaults\":[]}";

                var parents = new List<string>();
                // Only the first 30 parents that hold something are returned.
                FindVaultParents(root, 0, parents);
                int shown = 0;
                foreach (var p in parents)
                {
                    if (shown >= 30) break;
                    long files = 0, bytes = 0, lastUtc = 0;
                    bool enc = false, locked = false;
                    string machine = "";
                    try
                    {
                        // The machine name is simply the folder name of the store parent.
                        machine = Path.GetFileName(p.TrimEnd('\\'));
                    }
                    catch { }
                    // Encryption is read from the config file directly, so it is known even when
                    // the store can't be opened or unlocked.
                    try { enc = ReadConfigEncrypt(Path.Combine(p, "vault")); } catch { }
                    WithExternalStore(p, log, eng =>
                    {
                        try
                        {
                            files = eng.Index.Paths().Count;
                            bytes = eng.Index.DistinctBlobBytes();
                            locked = eng.EncryptedButLocked;
                            foreach (string pth in eng.Index.Paths())
                            {
                                var vs = eng.Index.Versions(pth);
                                // lastUtc is the newest first-version snapshot across all paths,
                                // and stays 0 when nothing is found.
                                if (vs.Count > 0 && vs[0].SnapUtc > lastUtc) lastUtc = vs[0].SnapUtc;
                            }
                        }
                        catch { }
                    });
                    // A parent with no files, no blob bytes and no encrypt flag is dropped and
                    // does not count toward the 30 shown.
                    if (files == 0 && bytes == 0 && !enc) continue; // not actually a vault
                    vaults.Add("{\"parent\":" + Str(p) + ",\"machine\":" + Str(machine) + ",\"files\":" + files
                        + ",\"bytes\":" + bytes + ",\"encrypted\":" + (enc ? "true" : "false")
                        + ",\"locked\":" + (locked ? "true" : "false") + ",\"lastUtc\":" + lastUtc + "}");
                    shown++;
                }
            }
            catch (Exception ex) { if (log != null) log("[vault-ext] scan error: " + ex.Message); }
            return "{\"type\":\"vault-ext-scan\",\"vaults\":[" + string.Join(",", vaults) + "]}";
        }

        /// <summary>Every "vault" directory under dir (depth-capped) that holds blobs or a vault
        /// config; its parent folder is collected. blobs folders are not descended into.</summary>
        static void FindVaultParents(string dir, int depth, List<string> outParents)
        {
            // Depths 0 to 4 are searched. The 40 cap is checked only on entry, so one folder's
            // children can push the list past 40.
            if (depth > 4 || outParents.Count >= 40) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { return; }
            foreach (string sub in subs)
            {
                string name;
                // TrimEnd('\\') keeps GetFileName from returning "" for a path that ends in a
                // backslash.
                try { name = Path.GetFileName(sub.TrimEnd('\\')); } catch { continue; }
                // A "vault" folder is collected but never descended into, and "blobs" folders are
                // skipped entirely. This keeps the walk out of blob trees.
                if (string.Equals(name, "vault", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Either a blobs folder or a config file qualifies, and the parent of
                        // "vault" is what gets recorded.
                        if (Directory.Exists(Path.Combine(sub, "blobs")) || File.Exists(Path.Combine(sub, "vault-config.json")))
                            outParents.Add(Path.GetDirectoryName(sub.TrimEnd('\\')));
                    }
                    catch { }
                }
                else if (!string.Equals(name, "blobs", StringComparison.OrdinalIgnoreCase))
                    FindVaultParents(sub, depth + 1, outParents);
            }
        }

        /// <summary>True if the vault's config says its backups are encrypted.</summary>
        static bool ReadConfigEncrypt(string vaultDir)
        {
            try
            {
                string cfg = Path.Combine(vaultDir, "vault-config.json");
                if (!File.Exists(cfg)) return false;
                string t = File.ReadAllText(cfg);
                // The match is case-insensitive on "encrypt" with true and zero or one space after
                // the colon. Any other spacing, or a read error, gives false.
                return t.IndexOf("\"encrypt\": true", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf("\"encrypt\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>Query another machine's vault (same JSON shape as FilesJson, plus Cat).</summary>
        public static string ExternalFilesJson(Action<string> log, string parent, string query)
        {
            string q = (query ?? "").Trim().ToLowerInvariant();
            var rows = new List<string>();
            WithExternalStore(parent, log, eng =>
            {
                foreach (var path in eng.Index.Paths())
                {
                    if (VaultCategories.LooksEncrypted(path)) continue;
                    if (q.Length > 0 && Path.GetFileName(path).ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) < 0) continue;
                    var versions = eng.Index.Versions(path);
                    if (versions.Count == 0) continue;
                    var vj = new StringBuilder("[");
                    // Unlike FilesJson, each row carries the full version list, and a null hash
                    // becomes "".
                    for (int i = 0; i < versions.Count; i++) { if (i > 0) vj.Append(","); vj.Append("{\"snapUtc\":" + versions[i].SnapUtc + ",\"bytes\":" + versions[i].OriginalBytes + ",\"hash\":" + Str(versions[i].Hash ?? "") + "}"); }
                    vj.Append("]");
                    rows.Add("{\"path\":" + Str(path) + ",\"name\":" + Str(Path.GetFileName(path)) + ",\"dir\":" + Str(Path.GetDirectoryName(path) ?? "")
                        + ",\"cat\":" + Str(VaultCategories.CategoryFor(path)) + ",\"versions\":" + versions.Count + ",\"latestBytes\":" + versions[0].OriginalBytes + ",\"vers\":" + vj + "}");
                    if (rows.Count >= 500) break;
                }
            });
            return "{\"type\":\"vault-ext-files\",\"files\":[" + string.Join(",", rows) + "]}";
        }

        public static string ExternalVersionsJson(Action<string> log, string parent, string path)
        {
            var rows = new List<string>();
            WithExternalStore(parent, log, eng =>
            {
                foreach (var v in eng.Index.Versions(path))
                    rows.Add("{\"hash\":" + Str(v.Hash) + ",\"snapUtc\":" + v.SnapUtc + ",\"bytes\":" + v.OriginalBytes + "}");
            });
            return "{\"type\":\"vault-ext-versions\",\"path\":" + Str(path) + ",\"versions\":[" + string.Join(",", rows) + "]}";
        }

        /// <summary>
        /// Restore a file from ANOTHER machine's vault. An encrypted store that can't be
        /// unlocked on this PC fails cleanly with an explanation.
        /// </summary>
        public static string ExternalRestoreJson(Action<string> log, string parent, string path, string hash, string dest)
        {
            // outJson stays "not found" when the store can't be opened or when Restore throws.
            // WithExternalStore swallows the exception before outJson is replaced.
            string outJson = "{\"type\":\"vault-ext-restore\",\"ok\":false,\"error\":\"not found\"}";
            WithExternalStore(parent, log, eng =>
            {
                // The lock is checked before any restore, so a locked store returns this
                // explanation instead of a Restore failure.
                if (eng.EncryptedButLocked) { outJson = "{\"type\":\"vault-ext-restore\",\"ok\":false,\"error\":" + Str("This backup is encrypted and can't be unlocked on this PC — activate the same Endpoint Agent license the original PC used, then try again.") + "}"; return; }
                var restore = new VaultRestore(eng, log);
                var r = restore.Restore(path, hash, string.IsNullOrEmpty(dest) ? null : dest);
                outJson = "{\"type\":\"vault-ext-restore\",\"ok\":" + (r.Ok ? "true" : "false") + ",\"target\":" + Str(r.TargetPath ?? "") + ",\"error\":" + Str(r.Error ?? "") + "}";
            });
            return outJson;
        }

        /// <summary>
        /// Server-driven page of the whole index. All filtering/sorting happens here; the client
        /// just renders the returned page. Offset/limit give virtual scrolling over 10k+ files
        /// without ever shipping the full list.
        /// </summary>
        public static string PageJson(string parent, string query, string cat, int sort, int offset, int limit, Action<string> log)
        {
            string q = (query ?? "").Trim().ToLowerInvariant();
            cat = string.IsNullOrEmpty(cat) ? "All" : cat;
            // A limit outside 1–1000 becomes 200, and a negative offset becomes 0.
            if (limit <= 0 || limit > 1000) limit = 200;
            if (offset < 0) offset = 0;

            var all = new List<VRow>();
            var grab = new Action<VaultEngine>(eng =>
            {
                foreach (var path in eng.Index.Paths())
                {
                    if (VaultCategories.LooksEncrypted(path)) continue;
                    var versions = eng.Index.Versions(path);
                    if (versions.Count == 0) continue;
                    all.Add(new VRow { Path = path, Name = Path.GetFileName(path), Dir = Path.GetDirectoryName(path) ?? "",
                        Cat = VaultCategories.CategoryFor(path), Versions = versions.Count, Bytes = versions[0].OriginalBytes,
                        Hash = versions[0].Hash ?? "", Snap = versions[0].SnapUtc });
                }
            });
            if (string.IsNullOrEmpty(parent)) WithStore(log, grab); else WithExternalStore(parent, log, grab);

            // Category counts over the unfiltered set (so the chips always show totals).
            var catCount = new Dictionary<string, int>();
            // Counts come from the full list before the category and name filters, so the chips
            // keep showing totals.
            foreach (var r in all) { int c; catCount.TryGetValue(r.Cat, out c); catCount[r.Cat] = c + 1; }

            IEnumerable<VRow> sel = all;
            // The category match is exact and case-sensitive; "All" or an empty cat turns it off.
            if (cat != "All") sel = sel.Where(r => r.Cat == cat);
            if (q.Length > 0) sel = sel.Where(r => r.Name.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0);
            var list = sel.ToList();
            // Any sort value other than 1, 2 or 3 falls through to newest first.
            switch (sort)
            {
                case 1: list.Sort((a, b) => a.Snap.CompareTo(b.Snap)); break;                                 // oldest
                case 2: list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)); break; // name
                case 3: list.Sort((a, b) => b.Bytes.CompareTo(a.Bytes)); break;                               // largest
                default: list.Sort((a, b) => b.Snap.CompareTo(a.Snap)); break;                                // newest
            }
            int total = list.Count;
            var sb = new StringBuilder("{\"type\":\"vault-page\"");
            sb.Append(",\"total\":").Append(total).Append(",\"offset\":").Append(offset).Append(",\"limit\":").Append(limit).Append(",\"files\":[");
            // An offset past the end makes end ≤ offset, so the page is empty while total still
            // reports the match count.
            int end = Math.Min(offset + limit, total);
            for (int i = offset; i < end; i++)
            {
                var r = list[i];
                if (i > offset) sb.Append(",");
                sb.Append("{\"path\":").Append(Str(r.Path)).Append(",\"name\":").Append(Str(r.Name)).Append(",\"dir\":").Append(Str(r.Dir))
                  .Append(",\"cat\":").Append(Str(r.Cat)).Append(",\"versions\":").Append(r.Versions).Append(",\"latestBytes\":").Append(r.Bytes)
                  // only the latest version is included here
                  .Append(",\"vers\":[{\"snapUtc\":").Append(r.Snap).Append(",\"bytes\":").Append(r.Bytes)
                  .Append(",\"hash\":").Append(Str(r.Hash)).Append("}]}");
            }
            // "All" is the unfiltered count, not the filtered total.
            sb.Append("],\"cats\":{\"All\":").Append(all.Count);
            foreach (var kv in catCount) sb.Append(",").Append(Str(kv.Key)).Append(":").Append(kv.Value);
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>Lightweight category summary for the chip row on a fresh client (counts only, no files).</summary>
        public static string CatsJson(Action<string> log)
        {
            var cnt = new Dictionary<string, int>();
            var byt = new Dictionary<string, long>();
            WithStore(log, eng =>
            {
                foreach (var path in eng.Index.Paths())
                {
                    if (VaultCategories.LooksEncrypted(path)) continue;
                    var versions = eng.Index.Versions(path);
                    if (versions.Count == 0) continue;
                    var cat = VaultCategories.CategoryFor(path);
                    int c; cnt.TryGetValue(cat, out c); cnt[cat] = c + 1;
                    // Bytes per category add up only each file's first version, not all of its
                    // versions.
                    long b; byt.TryGetValue(cat, out b); byt[cat] = b + versions[0].OriginalBytes;
                }
            });
            var sb = new StringBuilder("{\"type\":\"vault-cats\",\"cats\":[");
            bool first = true;
            foreach (var kv in cnt)
            {
                long b; byt.TryGetValue(kv.Key, out b);
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"cat\":").Append(Str(kv.Key)).Append(",\"count\":").Append(kv.Value).Append(",\"bytes\":").Append(b).Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>Purge encrypted versions (manager write action — vault owner process).</summary>
        public static string PurgeEncryptedJson(Action<string> log)
        {
            int removed = 0, blobs = 0;
            // This reports ok:true even when the store could not be opened; removed and blobs then
            // stay 0.
            WithStore(log, eng => { removed = eng.PurgeEncrypted(out blobs); });
            return "{\"type\":\"vault-purge\",\"ok\":true,\"removed\":" + removed + ",\"blobs\":" + blobs + "}";
        }

        /// <summary>
        /// Clear every protected file from the local vault (VaultEngine.ClearAll), sweep any
        /// files left in blobs/, and reset the client-visible mirrors.
        /// </summary>
        public static string ClearAllJson(Action<string> log)
        {
            if (log == null) log = _ => { };
            int removed = 0, blobs = 0;
            string error = null;
            try
            {
                string dataDir = DataDir();
                // Unlike in WithStore, this call is not guarded, so a resolver failure returns
                // ok:false.
                string parent = VaultLocationResolver.CurrentStoreParent(dataDir);
                bool vhdx = false;
                try { vhdx = BrateLinSettings.Load().RansomVaultUseVhdx; } catch { }
                string vhdxPath = Path.Combine(dataDir, "vault.vhdx");
                if (vhdx && File.Exists(vhdxPath))
                {
                    string mount = Path.Combine(dataDir, "vault-mnt");
                    // This throws where WithStore would return quietly, so a failed mount reaches
                    // the client as ok:false.
                    if (!VaultVhdxManager.EnsureMounted(vhdxPath, mount)) throw new IOException("vault.vhdx could not be mounted");
                    parent = mount;
                }
                var eng = new VaultEngine(log);
                eng.KeyDir = dataDir;
                eng.Initialize(parent, enableVss: false);
                removed = eng.ClearAll(out blobs);

                // Belt and braces: sweep every remaining root-level file in blobs/ too —
                // everything in blobs/ is a backup file.
                try
                {
                    // GetFiles is not recursive, so only files directly in blobs are deleted.
                    // Individual delete failures are ignored.
                    string blobDir = Path.Combine(parent, "vault", "blobs");
                    if (Directory.Exists(blobDir))
                        foreach (var f in Directory.GetFiles(blobDir))
                            try { File.Delete(f); } catch { }
                }
                catch { }

                // Mirrors are reset only after ClearAll returned; if it throws, they keep their
                // old contents.
                ResetVaultMirrors(dataDir);
                log("[vault] clear-all done: removed " + removed + " version(s), " + blobs + " blob(s)");
            }
            catch (Exception ex) { error = ex.Message; log("[vault-ops] clear error: " + ex.Message); }
            if (error != null) return "{\"type\":\"vault-clear\",\"ok\":false,\"error\":" + Str(error) + "}";
            return "{\"type\":\"vault-clear\",\"ok\":true,\"removed\":" + removed + ",\"blobs\":" + blobs + "}";
        }

        /// <summary>Reset the client-visible mirrors the same way ClearAll does, for callers
        /// that have no engine to call it.</summary>
        public static void ResetMirrorsNow()
        {
            try { ResetVaultMirrors(DataDir()); } catch { }
        }

        /// <summary>
        /// One place for the "nothing protected" zeroing, so no client keeps seeing a stale
        /// vault-status.json after the vault was emptied.
        /// </summary>
        static void ResetVaultMirrors(string dataDir)
        {
            try { File.WriteAllText(Path.Combine(dataDir, "vault-files.json"), "{\"count\":0,\"bytes\":0,\"files\":[]}"); } catch { }
            // lastUtc is set to now, not 0.
            try { long nowU = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); File.WriteAllText(Path.Combine(dataDir, "vault-status.json"),
                "{\"type\":\"vault-status\",\"running\":false,\"files\":0,\"versions\":0,\"bytes\":0,\"encrypted\":false,\"lastUtc\":" + nowU + "}"); } catch { }
            // The history and activity logs go too, so no client still shows backups that
            // no longer exist.
            try { string h = Path.Combine(dataDir, "vault-history.jsonl"); if (File.Exists(h)) File.Delete(h); } catch { }
            try { string lg = Path.Combine(dataDir, "vault-log.jsonl"); if (File.Exists(lg)) File.Delete(lg); } catch { }
            // Remove the encryption-default marker.
            try { string m = Path.Combine(dataDir, "vault-encrypt-default.done"); if (File.Exists(m)) File.Delete(m); } catch { }
        }

        /// <summary>ONE-TIME auto-clean (marker-gated): removes existing encrypted versions.
        /// Runs once per install.</summary>
        public static int PurgeEncryptedOnce(Action<string> log)
        {
            try
            {
                string dataDir = DataDir();
                string marker = System.IO.Path.Combine(dataDir, "vault-purge-encrypted.done");
                // Only the marker's existence gates the purge; its contents are never read.
                if (System.IO.File.Exists(marker)) return 0;
                int removed = 0, blobs = 0;
                WithStore(log, eng => { removed = eng.PurgeEncrypted(out blobs); });
                // The marker is written even when WithStore could not open the store. A purge
                // skipped that way is therefore not tried again on a later start.
                Stamp(marker);
                if (removed > 0 && log != null) log("[vault] auto-clean removed " + removed + " encrypted backup(s) on upgrade");
                return removed;
            }
            catch (Exception ex) { if (log != null) log("[vault] auto-clean error: " + ex.Message); return 0; }
        }

        /// <summary>
        /// Change where the Ransom Vault is stored: save the new location in settings, move the
        /// store there if it differs from the current one, then re-apply the lock.
        /// </summary>
        public static string ChangeLocationJson(string newBase, Action<string> log)
        {
            if (log == null) log = _ => { };
            string moved = "same";
            try
            {
                string dataDir = DataDir();
                // This is captured before the new location is saved, so it still names the store
                // currently in use.
                string fromParent = VaultLocationResolver.CurrentStoreParent(dataDir);

                try
                {
                    var s = BrateLinSettings.Load();
                    // The new location is saved before the move, and a save failure is ignored, so
                    // the move still runs.
                    s.RansomVaultLocation = (newBase ?? "").Trim();
                    s.Save();
                }
                catch { }
                string toParent = VaultLocationResolver.ResolveStoreParent(dataDir, (newBase ?? "").Trim(), log);
                // Paths are compared case-insensitively, and equal paths leave moved as "same".
                if (!string.Equals(fromParent, toParent, StringComparison.OrdinalIgnoreCase))
                    moved = VaultLocationResolver.MoveVault(fromParent, toParent, log);   // logs its own outcome

                // The lock is re-applied whether or not anything moved, and its failure is
                // ignored.
                try { VaultLockDriver.ApplyLock(log); } catch { }
                string vaultDir = Path.Combine(toParent, "vault");
                // ok:true is returned together with whatever MoveVault reported, which callers
                // read from "move".
                return "{\"type\":\"vault-location\",\"ok\":true,\"vaultDir\":" + Str(vaultDir) + ",\"move\":" + Str(moved) + "}";
            }
            catch (Exception ex) { log("[vault-loc] change error: " + ex.Message); return "{\"type\":\"vault-location\",\"ok\":false,\"error\":" + Str(ex.Message) + "}"; }
        }

        /// <summary>
        /// One-time, SAFE default for the encryption toggle: if encryption is on, the store is not
        /// a VHDX and the vault holds no backup data yet, turn it OFF so the next backups are
        /// plain files that restore on ANY PC with no key. Gated by a marker so it runs
        /// exactly once and never touches a choice made afterward; if backup data already exists,
        /// it's left alone so those backups stay restorable.
        /// </summary>
        public static int EncryptDefaultOffIfEmptyOnce(Action<string> log)
        {
            try
            {
                string dataDir = DataDir();
                string marker = System.IO.Path.Combine(dataDir, "vault-encrypt-default-v2.done");
                if (System.IO.File.Exists(marker)) return 0;
                // An exception anywhere in this method skips the stamp, so the check runs again on
                // a later call.
                var s = BrateLin.Engine.BrateLinSettings.Load();
                // Every early exit stamps the marker, so a later change to the setting is never
                // overridden.
                if (!s.RansomVaultEncrypt) { Stamp(marker); return 0; }     // already off
                if (s.RansomVaultUseVhdx) { Stamp(marker); return 0; }      // vault.vhdx is its own at-rest protection
                // Backup data in the store means encrypted backups may exist — leave encryption
                // on so they stay restorable.
                string parent = VaultLocationResolver.CurrentStoreParent(dataDir);
                string blobs = System.IO.Path.Combine(parent, "vault", "blobs");
                bool hasData;
                // A blobs folder that can't be enumerated counts as holding data, and encryption
                // is left on.
                try { hasData = System.IO.Directory.Exists(blobs) && System.Linq.Enumerable.Any(System.IO.Directory.EnumerateFiles(blobs)); } catch { hasData = true; }
                if (hasData) { Stamp(marker); return 0; }
                s.RansomVaultEncrypt = false;
                s.Save();
                Stamp(marker);
                if (log != null) log("[vault] encryption defaulted OFF (vault was empty) — new backups store unencrypted so they restore on any PC with no key");
                return 1;
            }
            catch (Exception ex) { if (log != null) log("[vault] encrypt-default check error: " + ex.Message); return 0; }
        }

        static void Stamp(string marker)
        {
            try { System.IO.File.WriteAllText(marker, System.DateTime.UtcNow.ToString("o")); } catch { }
        }

        // Escape for embedding in JSON strings (paths contain backslashes/quotes).
        static string Str(string s)
        {
            // Null becomes an empty JSON string, never a JSON null.
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '\\' || c == '"') { sb.Append('\\').Append(c); }
                else if (c == '\n') { sb.Append("\\n"); }
                else if (c == '\r') { sb.Append("\\r"); }
                else if (c == '\t') { sb.Append("\\t"); }
                else if (c < 0x20) { sb.Append(' '); }
                else { sb.Append(c); }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
