using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrateLin.Engine;

namespace BrateLin.Service.BackupMigrate
{
    public static class BackupPackage
    {
        /// <summary>
        /// This raises the serializer's length limit to 64 MiB of characters, so large manifests
        /// and history lines can be read and written.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer J =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>
        /// One instance is created per run and published again and again as it changes.
        /// </summary>
        public sealed class Progress
        {
            public string Op;            // backup | restore
            public bool Done;
            public string Error;
            public long Files, Bytes, Total;
            public long SkippedBig, SkippedBigBytes;   // data files left out by the per-file size cap
            public bool Running = true;
            public string Current = "";
            public string SkippedNames = "";           // sample of skipped file names (capped)
        }

        private const string EncExt = ".tqbk";   // package file extension for protected data

        // ---------------- vault backup (package = vault restore) ----------------
        public static void Write(string jobJson, Action<Progress> publish, Action<string> log)
        {
            var pr = new Progress { Op = "backup" };
            // One VSS session per volume, created lazily ONLY if a file turns out to be locked
            // (most boots have none) and disposed when the backup ends.
            var vssByVol = new Dictionary<string, VaultVssSession>(StringComparer.OrdinalIgnoreCase);
            Func<string, string> vssMap = live =>   // live path -> snapshot path (or null)
            {
                try {
                    string vol = Path.GetPathRoot(live);
                    if (string.IsNullOrEmpty(vol)) return null;
                    VaultVssSession s;
                    // A null session is cached as well, so a volume where Create fails is not
                    // asked again for every locked file on it.
                    if (!vssByVol.TryGetValue(vol, out s)) { s = VaultVssSession.Create(vol, log); vssByVol[vol] = s; }
                    if (s == null) return null;
                    string snap = s.MapPath(live);
                    // A null result sends OpenForCopy on to its last attempt on the live file.
                    return (snap != null && File.Exists(snap)) ? snap : null;
                } catch { return null; }
            };
            try
            {
                // A job of "null" deserializes to null and is treated as an empty job, which then
                // fails on the missing destination.
                var job = J.Deserialize<Dictionary<string, object>>(jobJson) ?? new Dictionary<string, object>();
                string name       = Str(job, "name", "Backup");
                string dest       = Str(job, "dest", "");
                bool encrypt      = Bool(job, "encrypt", false);
                bool copyNewOnly  = Bool(job, "copyNewOnly", true);
                bool skipSystem   = Bool(job, "skipSystem", true);
                bool skipHidden   = Bool(job, "skipHidden", true);
                bool includeApp   = Bool(job, "includeAppData", false);
                string trigger    = Str(job, "trigger", "manual"); // manual | scheduled

                // The number is parsed with the invariant culture, so "1.5" means one and a half
                // whatever the machine's locale. Text that cannot be parsed leaves maxFileMB at 0,
                // which means no cap.
                double maxFileMB   = 0; try { object m; if (job.TryGetValue("maxFileMB", out m) && m != null) double.TryParse(m.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out maxFileMB); } catch { }
                // The value is read as MiB, so 1.5 gives 1,572,864 bytes. Zero or a negative
                // number means no cap.
                long maxFileBytes  = maxFileMB > 0 ? (long)(maxFileMB * 1024.0 * 1024.0) : 0;
                var t0 = DateTime.UtcNow;
                if (string.IsNullOrWhiteSpace(dest)) throw new Exception("no destination folder");

                string pkgDir = Path.Combine(dest, SafeName(name));
                string dataRoot = Path.Combine(pkgDir, "data");
                Directory.CreateDirectory(dataRoot);
                RansomBackupExempt.SetActive(pkgDir);   // our own writes must not look like ransomware
                VaultCrypto crypto = null;
                if (encrypt) crypto = VaultCrypto.LoadOrCreate(BrateLinSettings.DataDir, pkgDir, log);

                // enumerate accounts so we can resolve Account->Folder ids
                var accounts = ProfileEnumerator.List(includeApp).ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);

                var accExport = new List<object>();
                var selected  = Arr(job, "accounts");

                // estimate total bytes for progress
                foreach (var so in selected)
                {
                    var s = so as Dictionary<string, object>; if (s == null) continue;
                    var acct = accounts.TryGetValue(Str(s, "id", ""), out ProfileEnumerator.Account a) ? a : null;
                    if (acct == null) continue;
                    foreach (var fid in StrList(s, "folders"))
                    {
                        var f = acct.Folders.FirstOrDefault(x => x.Id == fid);
                        // Personalization folders add nothing to Total, so they never move the
                        // byte progress bar.
                        if (f != null && !f.Personalization) pr.Total += SafeCountBytes(f.Path, maxFileBytes);
                    }
                }
                // Additional folders are counted without the per-file cap.
                foreach (var ap in StrList(job, "additional")) if (Directory.Exists(ap)) pr.Total += SafeCountBytes(ap);
                publish(pr);
                log?.Invoke("[bmig] backup job: name=" + name + " dest=" + dest + " enc=" + encrypt +
                            " accounts=" + selected.Count + " additional=" + StrList(job, "additional").Count + " totalBytes=" + pr.Total);

                foreach (var so in selected)
                {
                    var s = so as Dictionary<string, object>; if (s == null) continue;
                    string accId = Str(s, "id", "");
                    if (!accounts.TryGetValue(accId, out ProfileEnumerator.Account acct)) continue;

                    var foldersExp = new List<object>();
                    foreach (var fid in StrList(s, "folders"))
                    {
                        var f = acct.Folders.FirstOrDefault(x => x.Id == fid); if (f == null) continue;
                        string outDir = Path.Combine(dataRoot, acct.Id, f.Id);
                        long files = 0, bytes = 0;
                        if (f.Personalization)
                        {
                            // Theme/wallpaper archived as PLAIN (never encrypted) data, so a restore can
                            // pre-load it into the HKCU\Control Panel\Desktop hive BEFORE the user's first
                            // login.
                            files = PersonalizationBackup.Write(outDir, acct.Sid, log);
                        }
                        else
                        {
                            // Guard: if the destination sits INSIDE a backed-up folder (OneDrive /
                            // Documents), the walk reads some package files while we write others — a
                            // read/write mix on a mid-sync folder AV would scan as ransomware. The copy
                            // skips the whole package dir, but warn that the destination is inside
                            // a data root (best practice: a USB stick / another drive).
                            if (IsUnder(pkgDir, f.Path))
                                log?.Invoke("[bmig] NOTE: the backup destination is INSIDE " + f.Path +
                                            " — the package's own files are skipped, but choose a destination OUTSIDE the backed-up folders (a USB stick / another drive) to avoid confusion.");
                            // Browser "data" folders also hold caches / service-workers / GPU
                            // shaders (~multi-GB per profile), plus the browsers' own live
                            // databases (save passwords, Windows lock) — we skip those.
                            CopyTree(f.Path, outDir, crypto, copyNewOnly, skipSystem, skipHidden, pkgDir,
                                     f.Browser, maxFileBytes, vssMap, pr, publish, ref files, ref bytes);
                        }
                        log?.Invoke("[bmig] folder " + acct.Name + "/" + f.Label + " (" + f.Path + "): " + files + " files, " + bytes + " bytes");
                        foldersExp.Add(new Dictionary<string, object> {
                            {"id", f.Id}, {"label", f.Label}, {"rel", f.Rel ?? f.Label}, {"src", f.Path}, {"files", files}, {"bytes", bytes} });
                    }
                    accExport.Add(new Dictionary<string, object> {
                        {"id", acct.Id}, {"name", acct.Name}, {"profile", acct.ProfilePath}, {"folders", foldersExp} });
                }

                // standalone extra folders — archived under the reserved "_additional" account id
                var extraExp = new List<object>();
                int extraIdx = 0;
                foreach (var ap in StrList(job, "additional"))
                {
                    // The index advances even for a missing folder, so each id stays tied to the
                    // folder's position in the request. If the second of three folders is absent,
                    // the third is still stored as add_2.
                    if (!Directory.Exists(ap)) { extraIdx++; continue; }
                    string fid = "add_" + extraIdx;
                    string outDir = Path.Combine(dataRoot, "_additional", fid);
                    long files = 0, bytes = 0;
                    CopyTree(ap, outDir, crypto, copyNewOnly, skipSystem, skipHidden, pkgDir, false, maxFileBytes, vssMap, pr, publish, ref files, ref bytes);
                    extraExp.Add(new Dictionary<string, object> { {"id", fid}, {"label", ap}, {"src", ap}, {"files", files}, {"bytes", bytes} });
                    extraIdx++;
                }

                var manifest = new Dictionary<string, object> {
                    {"name", name}, {"created", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)},
                    {"encrypted", encrypt}, {"product", "Endpoint Agent Backup & Migrate"}, {"version", 1},
                    {"accounts", accExport}, {"additional", extraExp} };
                File.WriteAllText(Path.Combine(pkgDir, "BackupInfo.json"), J.Serialize(manifest));

                long pkgBytes = SafeCountBytes(pkgDir);
                var hist = new Dictionary<string, object> {
                    {"ts", t0.ToString("o", CultureInfo.InvariantCulture)}, {"name", name}, {"pkg", pkgDir},
                    {"dest", dest}, {"trigger", trigger}, {"copied", pr.Files}, {"copiedBytes", pr.Bytes},
                    {"sizeBytes", pkgBytes}, {"skippedBig", pr.SkippedBig}, {"skippedBigBytes", pr.SkippedBigBytes},
                    {"encrypted", encrypt}, {"durationMs", (long)(DateTime.UtcNow - t0).TotalMilliseconds} };
                AppendHistory(pkgDir, hist);

                pr.Running = false; pr.Done = true; pr.Current = pkgDir;
                publish(pr);
                log?.Invoke("[bmig] backup done -> " + pkgDir + " files=" + pr.Files + " bytes=" + pr.Bytes +
                            " onDisk=" + pkgBytes + " skippedBig=" + pr.SkippedBig + " enc=" + encrypt + " trigger=" + trigger);
            }
            catch (Exception ex)
            {
                pr.Running = false; pr.Done = true; pr.Error = ex.Message;
                publish(pr);
                log?.Invoke("[bmig] backup FAILED: " + ex.Message);
            }
            finally
            {
                // This runs on success and on failure. Snapshot sessions are released last, and
                // each one separately, so one failing Dispose does not keep the others alive.
                RansomBackupExempt.Clear();   // never leave ransomware detection suspended if we throw early
                foreach (var vs in vssByVol.Values) { try { vs?.Dispose(); } catch { } }
            }
        }

        private static bool IsUnder(string path, string dir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
            try
            {
                // A separator is appended so that C:\Data2\x is not treated as lying under
                // C:\Data. A dir that is a bare drive root such as "C:\" becomes "C:\" again after
                // trimming and re-adding.
                var d = dir.TrimEnd('\\', '/') + "\\";
                return path.StartsWith(d, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Backup copy that still gets through: live data (e.g. the browsers' own
        // Login Data) is held by the running app. Fallback is a VSS snapshot of the volume.
        private static void CopyTree(string srcRoot, string outRoot, VaultCrypto crypto, bool copyNewOnly,
                                     bool skipSystem, bool skipHidden, string pkgDir, bool browser, long maxBytes,
                                     Func<string, string> vssMap, Progress pr, Action<Progress> publish, ref long files, ref long bytes)
        {
            // Cache pruning applies only to browser data folders. Users' own folders are walked in
            // full.
            Func<string, bool> skipDirF = browser ? (Func<string, bool>)BrowserDataLocator.IsCacheDir : null;  // browsers only — never prune a user's own "cache" folder
            foreach (var f in SafeWalk(srcRoot, skipDirF))
            {
                // never package the package's own files
                if (IsUnder(f, pkgDir)) continue;
                // browser data: live password machinery the browser owns + Windows keeps locked
                if (browser && BrowserDataLocator.IsPasswordFile(Path.GetFileName(f))) continue;
                FileInfo fi;
                try { fi = new FileInfo(f); } catch { continue; }
                var attr = fi.Attributes;
                if (skipSystem && (attr & FileAttributes.System) != 0) continue;
                if (skipHidden && (attr & FileAttributes.Hidden) != 0) continue;
                // per-file size cap (0 = no cap). Big one-off downloads (e.g. a lone 6.7 GB .mp4) are
                // almost always not worth backing up and dominate the byte count — skip them but RECORD
                // how many/bytes so the user can see what was left out.
                if (maxBytes > 0 && fi.Length > maxBytes)
                {
                    pr.SkippedBig++; pr.SkippedBigBytes += fi.Length;
                    // Only the first 8 skipped names are kept, so the text stays short. The count
                    // and byte total still cover every skipped file.
                    if (pr.SkippedBig <= 8) pr.SkippedNames = pr.SkippedNames + (pr.SkippedNames.Length > 0 ? ", " : "") + Path.GetFileName(f);
                    continue;
                }
                // This relies on SafeWalk returning full paths that start with srcRoot. For root
                // C:\Users\A\Documents and file C:\Users\A\Documents\x\y.txt, rel is "x\y.txt".
                string rel = f.Substring(srcRoot.Length).TrimStart('\\', '/');
                // The extension is appended to the output name only when encrypting. Restore uses
                // exactly this suffix to tell encrypted files from plain ones and strips it again.
                string outPath = Path.Combine(outRoot, rel) + (crypto != null ? EncExt : "");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    // An up-to-date file still counts as copied, and its length is added to
                    // pr.Bytes here because CopyWithProgress never runs for it. Without this the
                    // byte count would fall short of the estimated Total.
                    if (copyNewOnly && UpToDate(outPath, fi))
                    { files++; bytes += fi.Length; pr.Files++; pr.Bytes += fi.Length; continue; }

                    using (var inFs = OpenForCopy(f, vssMap))
                    using (var outFs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        pr.Current = rel;
                        // The encryptor is disposed before outFs, so any final block it writes
                        // reaches the file while the stream is still open.
                        if (crypto != null) using (var enc = crypto.CreateEncryptor(outFs)) CopyWithProgress(inFs, enc, pr, publish);
                        else                                          CopyWithProgress(inFs, outFs, pr, publish);
                    }
                    // The .meta file is written only after both streams are closed and only for a
                    // completed copy. A failed copy leaves no meta, so the next run copies the
                    // file again.
                    StampMeta(outPath, fi);
                    files++; bytes += fi.Length; pr.Files++;
                    // (Files & 31) == 0 publishes once every 32 files, e.g. after files 32, 64,
                    // 96, so folders of many small files still show progress without a publish per
                    // file.
                    if ((pr.Files & 31) == 0) { pr.Current = rel; publish(pr); }
                }
                catch { /* skip a locked / transient-error file */ }
            }
        }

        // Copy with periodic progress publish (~2.5x/sec) so the size-verification UI
        // and long copies show visible, advancing progress instead of a frozen number.
        private static void CopyWithProgress(Stream inFs, Stream outFs, Progress pr, Action<Progress> publish)
        {
            var buf = new byte[1024 * 1024];
            int r; int lastMs = Environment.TickCount;
            while ((r = inFs.Read(buf, 0, buf.Length)) > 0)
            {
                outFs.Write(buf, 0, r);
                pr.Bytes += r;
                int now = Environment.TickCount;
                // Environment.TickCount wraps to a negative value after about 24.8 days of uptime;
                // the "now < lastMs" test publishes once and restarts the 400 ms window instead of
                // going silent until the counter climbs back.
                if (now - lastMs >= 400 || now < lastMs) { lastMs = now; try { publish(pr); } catch { } }
            }
        }

        // Primary open wide-open; on a sharing violation map the path into a shadow
        // snapshot (last committed state) and retry.
        private static FileStream OpenForCopy(string src, Func<string, string> vssMap)
        {
            // ReadWrite and Delete sharing let the copy open files that other programs have open
            // for writing. Only a holder that denies all sharing forces the snapshot path.
            try { return new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (IOException) { /* exclusively open — try the snapshot */ }
            catch (UnauthorizedAccessException) { /* e.g. Security log — try the snapshot */ }
            if (vssMap != null)
            {
                string snap = vssMap(src);
                if (!string.IsNullOrEmpty(snap))
                    return new FileStream(snap, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            // last resort: one more attempt on the live file
            return new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        // After restoring a wallpaper, signal the session-side wallpaper worker to re-register +
        // refresh the running session; the service has no active-desktop session to do it itself.
        // It's an idempotent signal (bumps a seq) in the service's data folder.
        private static void SignalWallpaperApply(Action<string> log)
        {
            try
            {
                string signal = Path.Combine(BrateLinSettings.DataDir, "wallpaper-apply.json");
                long seq = 0;
                // Only the "seq" number is read back from the file. A missing or unreadable file
                // starts from 0, so the first signal writes seq 1.
                try { if (File.Exists(signal)) { var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(signal), "\"seq\"\\s*:\\s*(\\d+)"); if (m.Success) long.TryParse(m.Groups[1].Value, out seq); } } catch { }
                // Each call raises seq by one, so a watcher can act on any change of the number.
                File.WriteAllText(signal, "{\"seq\":" + (seq + 1) + "}");
            }
            catch (Exception ex) { if (log != null) log("[bmig] wallpaper-apply signal failed: " + ex.Message); }
        }

        private static void StampMeta(string outPath, FileInfo src)
        {
            // The format is "length|lastWriteUtcTicks", e.g. "1048576|638000000000000000".
            // UpToDate compares both parts, so any change in either forces a fresh copy.
            try { File.WriteAllText(outPath + ".meta", src.Length + "|" + src.LastWriteTimeUtc.Ticks); } catch { }
        }

        private static string SafeName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Backup";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // Each invalid file-name character becomes '_', e.g. "Work/Home" becomes "Work_Home".
            // A name that is null or only whitespace becomes "Backup".
            return s.Trim();
        }

        // ---------- backup history (per-package + global log) ----------
        // history.jsonl next to BackupInfo.json travels with the package; a global copy
        // is kept in the data folder.
        private static string GlobalHistoryPath()
        {
            try { return Path.Combine(BrateLinSettings.DataDir, "bmig-history.jsonl"); } catch { return null; }
        }

        private static void AppendHistory(string pkgDir, Dictionary<string, object> rec)
        {
            string line = J.Serialize(rec) + "\n";
            try { File.AppendAllText(Path.Combine(pkgDir, "history.jsonl"), line); } catch { }
            string gp = GlobalHistoryPath();
            if (gp != null) try
            {
                File.AppendAllText(gp, line);
                string[] all = File.ReadAllLines(gp);
                // The global log is trimmed to its newest 300 lines after each append. The
                // per-package history.jsonl has no such limit.
                if (all.Length > 300) File.WriteAllLines(gp, all.Skip(all.Length - 300));   // cap, keep newest
            }
            catch { }
        }

        // {type, runs:[{...newest first, up to 100}]}
        public static string HistoryJson()
        {
            var runs = new List<object>();
            try
            {
                string gp = GlobalHistoryPath();
                if (gp != null && File.Exists(gp))
                    foreach (var ln in File.ReadAllLines(gp))
                    { if (string.IsNullOrWhiteSpace(ln)) continue; try { var o = J.Deserialize<object>(ln); if (o != null) runs.Add(o); } catch { } }
            }
            catch { }
            // Lines are stored oldest first, so reversing them and taking 100 gives the newest 100
            // runs, newest first. Lines that do not parse are dropped.
            runs.Reverse();
            if (runs.Count > 100) runs = runs.Take(100).ToList();
            return J.Serialize(new Dictionary<string, object> { { "type", "bmig-history" }, { "runs", runs } });
        }

        // ---------------- read package manifest (UI: show accounts in a package) ----------------
        public static string ReadManifestJson(string pkgDir)
        {
            string info = Path.Combine(pkgDir, "BackupInfo.json");
            if (!File.Exists(info)) return "{\"error\":\"not a backup package (no BackupInfo.json)\"}";
            // The manifest is parsed only to prove it is valid JSON; the original text is returned
            // unchanged.
            try { string mf = File.ReadAllText(info); J.Deserialize<object>(mf); return mf; } // validate
            catch (Exception ex) { return "{\"error\":" + J.Serialize(ex.Message) + "}"; }
        }

        // ---------------- restore ----------------
        public static void Restore(string reqJson, Action<Progress> publish, Action<string> log)
        {
            var pr = new Progress { Op = "restore" };
            // This is set before the try, and the finally always clears it, including when the
            // request cannot be parsed.
            RansomBackupExempt.SetRestoreActive(true); // a restore OVERWRITES data — never read it as an attack
            try
            {
                var req = J.Deserialize<Dictionary<string, object>>(reqJson) ?? new Dictionary<string, object>();
                string pkg = Str(req, "package", "");
                // A restore without the package on disk can do nothing — fail with a reason the UI can show.
                if (!Directory.Exists(pkg))
                    throw new Exception("This backup can't be found — it may have been moved or deleted. Run a new backup, then restore.");
                // The package's own manifest is AUTHORITATIVE for "is this backup encrypted" —
                // the caller's flag is only a fallback.
                bool encrypted;
                string infoPath = Path.Combine(pkg, "BackupInfo.json");
                if (File.Exists(infoPath))
                    encrypted = Bool(J.Deserialize<Dictionary<string, object>>(File.ReadAllText(infoPath)), "encrypted", false);
                else
                {   // never let a missing BackupInfo.json silently force the plaintext path onto an encrypted package
                    encrypted = Bool(req, "encrypted", false);
                    if (log != null) log("[bmig] restore: BackupInfo.json not in package (" + pkg + ") — using encrypted=" + encrypted + " from request");
                }
                if (log != null) log("[bmig] restore starting: pkg=" + pkg + " encrypted=" + encrypted);
                VaultCrypto crypto = null;
                if (encrypted)
                {
                    crypto = VaultCrypto.LoadExistingOnly(BrateLinSettings.DataDir, pkg, log);
                    if (crypto == null || !crypto.Enabled)
                        throw new Exception("this backup is encrypted and could not be unlocked on this PC — activate the same licence the original PC used, then try again");
                }

                foreach (var o in Arr(req, "items"))
                {
                    var it = o as Dictionary<string, object>; if (it == null) continue;
                    string accId = Str(it, "acct", "");
                    string folderId = Str(it, "folder", "");
                    string dest = Str(it, "dest", "");      // already-resolved restore location
                    if (string.IsNullOrEmpty(dest)) continue;
                    string srcDir = Path.Combine(pkg, "data", accId, folderId);
                    // A folder that was selected but never written into the package is skipped
                    // without counting or error.
                    if (!Directory.Exists(srcDir)) continue;

                    if (folderId == "personalization")
                    {
                        // Plain (unencrypted) theme/wallpaper archive — restored into the user profile root.
                        string perUserRoot = dest;   // strip trailing \personalization to recover the user profile root
                        // The item's dest ends in "\personalization"; the part before it is the
                        // profile root, e.g. C:\Users\A\personalization becomes C:\Users\A.
                        try { if (perUserRoot.EndsWith("\\personalization", StringComparison.OrdinalIgnoreCase)) perUserRoot = perUserRoot.Substring(0, perUserRoot.Length - "\\personalization".Length); } catch { }
                        bool hiveOk = PersonalizationBackup.Restore(srcDir, perUserRoot, log);
                        if (hiveOk) SignalWallpaperApply(log); // re-register with the RUNNING session (SYSTEM can't do this in-process)
                        // A personalization item counts as one file, whatever its archive holds.
                        pr.Files++; publish(pr);
                        continue;
                    }

                    foreach (var f in SafeWalk(srcDir))
                    {
                        // A .meta file beside its data file is change-detection bookkeeping for the
                        // backup side and is never restored.
                        if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) && File.Exists(f.Substring(0, f.Length - ".meta".Length))) continue;
                        bool isEnc = encrypted && (f.EndsWith(EncExt, StringComparison.OrdinalIgnoreCase) || f.EndsWith(".enc", StringComparison.OrdinalIgnoreCase));
                        string encExtUsed = f.EndsWith(EncExt, StringComparison.OrdinalIgnoreCase) ? EncExt : (f.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) ? ".enc" : null);
                        // An encrypted package restores only suffixed files and a plain package
                        // restores every file as stored, so a file is never decrypted that was not
                        // encrypted, or copied raw when it was.
                        if (encrypted && !isEnc) continue;       // only valid-encrypted files in an encrypted package
                        if (!encrypted && isEnc) continue;
                        string rel = f.Substring(srcDir.Length).TrimStart('\\', '/');
                        // This removes the suffix that was added on backup, e.g. "notes.txt.tqbk"
                        // becomes "notes.txt".
                        if (isEnc) rel = rel.Substring(0, rel.Length - encExtUsed.Length);
                        string outPath = Path.Combine(dest, rel);
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                            using (var inFs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var outFs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                if (crypto != null) using (var dec = crypto.CreateDecryptor(inFs)) dec.CopyTo(outFs);
                                else                                                  inFs.CopyTo(outFs);
                            }
                            // Bytes are measured from the restored output file. A length that
                            // cannot be read adds nothing and does not undo the file count.
                            pr.Files++; try { pr.Bytes += new FileInfo(outPath).Length; } catch { }
                            if ((pr.Files & 31) == 0) { pr.Current = rel; publish(pr); }
                        }
                        catch { /* skip a locked/unwritable target file */ }
                    }
                }
                pr.Running = false; pr.Done = true; publish(pr);
                if (log != null) log("[bmig] restore done files=" + pr.Files);
            }
            catch (Exception ex)
            {
                pr.Running = false; pr.Done = true; pr.Error = ex.Message; publish(pr);
                if (log != null) log("[bmig] restore FAILED: " + ex.Message);
            }
            finally { RansomBackupExempt.SetRestoreActive(false); }
        }

        // ---------------- helpers ----------------
        private static IEnumerable<string> SafeWalk(string root) { return SafeWalk(root, null); }

        // skipDir (optional): never descend into a folder whose name matches (used to skip the
        // browser-cache folders whose names are generic — "cache", "code cache").
        private static IEnumerable<string> SafeWalk(string root, Func<string, bool> skipDirName)
        {
            if (!Directory.Exists(root)) yield break;
            var stack = new Stack<string>(); stack.Push(root);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                string[] subs = null, files = null;
                // A directory that cannot be listed contributes nothing and is not reported.
                try { subs = Directory.GetDirectories(d); } catch { }
                try { files = Directory.GetFiles(d); } catch { }
                if (files != null) foreach (var f in files) yield return f;
                // Only the directory's own name is tested, so a skipped name is pruned at any
                // depth. If the predicate throws, the directory is still walked.
                if (subs != null) foreach (var s in subs) { if (skipDirName != null) { try { if (skipDirName(Path.GetFileName(s))) continue; } catch { } } stack.Push(s); }
            }
        }

        private static long SafeCountBytes(string root) { return SafeCountBytes(root, 0); }

        // With a per-file cap, skip over-cap files so the totals describe what the backup will actually copy.
        private static long SafeCountBytes(string root, long maxBytes)
        {
            // Files whose length cannot be read count as zero. With a cap, oversized files are
            // left out of the total just as CopyTree leaves them out.
            long n = 0; try { foreach (var f in SafeWalk(root)) { try { long len = new FileInfo(f).Length; if (maxBytes > 0 && len > maxBytes) continue; n += len; } catch { } } } catch { } return n;
        }

        private static bool UpToDate(string outPath, FileInfo src)
        {
            try
            {
                string mp = outPath + ".meta";
                if (!File.Exists(outPath) || !File.Exists(mp)) return false;
                string[] v = File.ReadAllText(mp).Split('|');
                // Both values must match exactly as text. A meta file with any other shape, or a
                // missing data file, counts as not up to date.
                return v.Length == 2 && v[0] == src.Length.ToString() && v[1] == src.LastWriteTimeUtc.Ticks.ToString();
            }
            catch { return false; }
        }

        // ---------------- dictionary-access helpers (package manifest is loosely typed) ----------------
        private static string Str(Dictionary<string, object> d, string k, string def)
        { object o; return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : def; }
        private static bool Bool(Dictionary<string, object> d, string k, bool def)
        { object o; if (d != null && d.TryGetValue(k, out o) && o != null) { bool b; return bool.TryParse(o.ToString(), out b) ? b : def; } return def; }
        private static List<object> Arr(Dictionary<string, object> d, string k)
        { object o; if (d != null && d.TryGetValue(k, out o) && o is System.Collections.IEnumerable e && !(o is string)) return e.Cast<object>().ToList(); return new List<object>(); }
        private static List<string> StrList(Dictionary<string, object> d, string k)
        { return Arr(d, k).Select(o => o == null ? null : o.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToList(); }
    }

    // ---------------- BrowserDataLocator ----------------
    // Adds the mainstream browsers' *data* folder as backup/migrate targets under an account.
    // These hold history, cookies, saved logins (Login Data), extensions, bookmarks. Paths are
    // relative to the user profile so restore maps them to whichever user account they're re-created for.
    public static class BrowserDataLocator
    {
        // (folderId, label, path relative to the user profile)
        private static readonly Tuple<string, string, string>[] Browsers = new Tuple<string, string, string>[] {
            Tuple.Create("chrome",  "Chrome data",  @"AppData\Local\Google\Chrome\User Data"),
            Tuple.Create("edge",    "Edge data",    @"AppData\Local\Microsoft\Edge\User Data"),
            Tuple.Create("brave",   "Brave data",   @"AppData\Local\BraveSoftware\Brave-Browser\User Data"),
            Tuple.Create("firefox", "Firefox data", @"AppData\Roaming\Mozilla\Firefox\Profiles"),
        };

        // Attach whichever browsers exist under this account's profile path as selectable folders.
        public static void Add(ProfileEnumerator.Account acct, string profPath)
        {
            if (acct == null || string.IsNullOrEmpty(profPath)) return;
            foreach (var b in Browsers)
            {
                try
                {
                    string p = Path.Combine(profPath, b.Item3);
                    if (Directory.Exists(p))
                        acct.Folders.Add(new ProfileEnumerator.UserFolder { Id = b.Item1, Label = b.Item2, Path = p, Rel = b.Item3, Browser = true });
                }
                catch { }
            }
        }

        // Cache-type folders inside browser profiles hold regenerable caches (page/script/GPU/shader
        // caches, service workers, crash reports, safe-browsing lists, prediction databases) — large
        // and pointless to archive since they rebuild themselves. Cookies / Local Storage live
        // elsewhere, so skipping these dirs loses nothing of value. Matched by exact directory
        // NAME (case-insensitive) while walking each source root.
        public static bool IsCacheDir(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            switch (name.ToLowerInvariant())
            {
                // These are exact names, matched case-insensitively. A name that only contains one
                // of them, such as "MyCache", is still walked.
                case "cache": case "code cache": case "thumbnails": case "gpucache": case "crashpad": case "shadercache":
                case "media cache": case "grshadercache": case "jumplistcache": case "dawncache": case "dawngraphitecache":
                case "application cache": case "service worker": case "cachestorage": case "blob_storage": case "startupcache":
                case "shader-cache": case "offlinecache": case "safebrowsing": case "component_crx_cache":
                case "extensions_crx_cache": case "network action predictor": case "cache2": case "datareductionproxy": return true;
                default: return false;
            }
        }

        // Browser credential stores, held locked by the running browser — never copied.
        // These are exact full lower-cased file names, never prefixes.
        public static bool IsPasswordFile(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            switch (name.ToLowerInvariant())
            {
                case "login data": case "login data for account": case "login data-journal":
                case "logins.json": case "key4.db": case "key3.db": case "signons.sqlite": return true;
                default: return false;
            }
        }
    }
}
