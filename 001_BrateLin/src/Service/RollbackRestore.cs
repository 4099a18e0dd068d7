/*
 * RollbackRestore offers three entry points over a RollbackCache manifest. Plan sorts entries into
 * lists without writing anything. Restore copies back the entries chosen by last-write time or
 * hint. RestorePaths copies back an explicit set of paths regardless of timestamps. Both restore
 * methods first count the eligible entries, then copy in a second pass, and report progress
 * through WriteProgress to a JSON file beside the cache directory. Per-entry failures are
 * collected in Result and logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.Service
{
    // Restore from the rollback cache: walk the RollbackCache manifest and copy every cached
    // original back to its original path when the file on disk was modified after the event
    // time, is missing, or is one of the hint paths. Files last written before the event are
    // left alone, so unrelated user saves made before the attack are not overwritten.
    public static class RollbackRestore
    {
        /// <summary>
        /// Each entry Plan inspects lands in exactly one list. BytesToRestore sums the manifest's
        /// OriginalBytes for RestorableNow entries, not the current sizes on disk.
        /// </summary>
        public sealed class Preview
        {
            public List<string> RestorableNow = new List<string>();
            public List<string> AlreadyClean = new List<string>();
            public List<string> MissingFromCache = new List<string>();
            public long BytesToRestore;
        }

        /// <summary>
        /// The file goes in the parent of CacheDir: for CacheDir C:\q\cache it is
        /// C:\q\rollback-progress.json. Every exception is swallowed, so a progress write can never
        /// abort a restore.
        /// </summary>
        private static void WriteProgress(RollbackCache cache, int current, int total, string currentPath)
        {
            try
            {
                if (cache == null) return;
                // Progress goes into the parent folder of CacheDir. Written to .tmp first,
                // then moved into place.
                string rollbackQuarantineRoot = Path.GetDirectoryName(cache.CacheDir);
                if (string.IsNullOrEmpty(rollbackQuarantineRoot)) return;
                string progPath = Path.Combine(rollbackQuarantineRoot, "rollback-progress.json");
                // Only the file name, not the full path, is written to the JSON. The counts are
                // ints and need no escaping, and the "o" format gives a round-trip ISO timestamp.
                string json = "{\"current\":" + current + ",\"total\":" + total + ",\"name\":\"" + JsonEscape(Path.GetFileName(currentPath ?? "")) + "\",\"whenUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
                string tmp = progPath + ".tmp";
                File.WriteAllText(tmp, json);
                // The old file is deleted before the move because File.Move throws when the
                // destination exists. A reader can briefly find no progress file between the
                // delete and the move.
                if (File.Exists(progPath)) File.Delete(progPath);
                File.Move(tmp, progPath);
            }
            catch { /* progress is best-effort */ }
        }

        private static string JsonEscape(string s)
        {
            // Null becomes an empty string. Backslashes are doubled first so the backslashes added
            // before quotes are not doubled again.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Plan applies the same rule Restore uses, so it works as a dry run. Unlike Restore, it
        /// reports entries whose cached copy is missing. Example with the event at 10:00 UTC: a
        /// file written at 09:30 goes to AlreadyClean unless hinted, while one written at 10:05
        /// goes to RestorableNow.
        /// </summary>
        public static Preview Plan(RollbackCache cache, DateTime eventTimeUtc,
                                   IEnumerable<string> hintPaths = null)
        {
            Preview p = new Preview();
            if (cache == null) return p;

            // Hints match case-insensitively but are otherwise exact strings. Nothing is trimmed
            // or normalized, so C:/a.txt does not match C:\a.txt.
            HashSet<string> hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (hintPaths != null)
                foreach (string h in hintPaths) if (!string.IsNullOrEmpty(h)) hints.Add(h);

            foreach (RollbackCache.ManifestEntry m in cache.Manifest.Values)
            {
                string cachedPath = Path.Combine(cache.CacheDir, m.CachedFilename);
                if (!File.Exists(cachedPath)) { p.MissingFromCache.Add(m.OriginalPath); continue; }

                bool mtimeMatches = false;
                try
                {
                    FileInfo fi = new FileInfo(m.OriginalPath);
                    // The comparison is strict, so a file written exactly at the event time counts
                    // as clean. A missing file or a FileInfo exception such as a bad path makes
                    // the entry restorable.
                    if (fi.Exists) mtimeMatches = fi.LastWriteTimeUtc > eventTimeUtc;
                    else mtimeMatches = true;
                }
                catch { mtimeMatches = true; }

                if (mtimeMatches || hints.Contains(m.OriginalPath))
                {
                    p.RestorableNow.Add(m.OriginalPath);
                    p.BytesToRestore += m.OriginalBytes;
                }
                else
                {
                    p.AlreadyClean.Add(m.OriginalPath);
                }
            }
            return p;
        }

        public sealed class Result
        {
            public int Restored;
            public int Skipped;
            public int Failed;
            public long BytesRestored;
            public List<string> RestoredPaths = new List<string>();
            public List<string> FailedPaths = new List<string>();
        }

        /// <summary>
        /// Timestamps are ignored here. If paths is null or holds only empty strings, onlyThese
        /// stays null and every entry with a cached copy is restored. Skipped is never incremented.
        /// </summary>
        public static Result RestorePaths(RollbackCache cache, IEnumerable<string> paths,
                                          Action<string> log)
        {
            Result r = new Result();
            if (cache == null) return r;
            if (log == null) log = delegate { };

            HashSet<string> onlyThese = null;
            if (paths != null)
            {
                onlyThese = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Requested paths are trimmed, but each manifest OriginalPath is compared as it
                // stands.
                foreach (string p in paths) if (!string.IsNullOrEmpty(p)) onlyThese.Add(p.Trim());
                if (onlyThese.Count == 0) onlyThese = null;
            }

            // The first pass repeats the copy loop's filters so that progress has a denominator.
            // It matches the number of copy attempts unless cache files change between passes.
            int total = 0;
            foreach (RollbackCache.ManifestEntry m in cache.Manifest.Values)
            {
                if (m == null) continue;
                if (onlyThese != null && !onlyThese.Contains(m.OriginalPath)) continue;
                string cachedPath = Path.Combine(cache.CacheDir, m.CachedFilename);
                if (!File.Exists(cachedPath)) continue;
                total++;
            }
            // The label goes through Path.GetFileName, which returns it unchanged because it
            // contains no separator.
            WriteProgress(cache, 0, total, "starting...");

            int counted = 0;
            foreach (RollbackCache.ManifestEntry m in cache.Manifest.Values)
            {
                if (m == null) continue;
                if (onlyThese != null && !onlyThese.Contains(m.OriginalPath)) continue;

                string cachedPath = Path.Combine(cache.CacheDir, m.CachedFilename);
                if (!File.Exists(cachedPath)) continue;

                try
                {
                    string destDir = Path.GetDirectoryName(m.OriginalPath);
                    // The parent directory must exist, or opening the destination stream throws
                    // and the entry counts as failed.
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    // FileMode.Create truncates an existing file. FileShare.None makes the open
                    // fail if another process holds the file, and that becomes a Failed entry.
                    using (FileStream src = new FileStream(cachedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream dst = new FileStream(m.OriginalPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        src.CopyTo(dst);
                    }
                    // Copying sets the write time to now, so it is reset after the streams close.
                    // A restored file whose OriginalMtimeUtc precedes the event is then classed as
                    // clean by a later Plan or Restore.
                    try { File.SetLastWriteTimeUtc(m.OriginalPath, m.OriginalMtimeUtc); }
                    catch { /* mtime restore is best-effort */ }
                    r.Restored++;
                    r.BytesRestored += m.OriginalBytes;
                    r.RestoredPaths.Add(m.OriginalPath);
                }
                catch (Exception ex)
                {
                    r.Failed++;
                    r.FailedPaths.Add(m.OriginalPath);
                    log("[rollback] restore failed for " + m.OriginalPath + ": " + ex.Message);
                }
                counted++;
                // Progress is written every third entry and on the last one. For total 7, writes
                // happen at 3, 6 and 7, then again as done.
                if (counted == total || counted % 3 == 0) WriteProgress(cache, counted, total, m.OriginalPath);
            }
            WriteProgress(cache, total, total, "done");

            log("[rollback] targeted restore done · restored=" + r.Restored +
                " failed=" + r.Failed + " bytes=" + r.BytesRestored);
            return r;
        }

        /// <summary>
        /// A hint forces a restore; otherwise the file must be missing, written after eventTimeUtc,
        /// or unreadable by FileInfo. With the event at 10:00, a hinted file written at 09:00 is
        /// restored, while an unhinted one is skipped.
        /// </summary>
        public static Result Restore(RollbackCache cache, DateTime eventTimeUtc,
                                     IEnumerable<string> hintPaths, Action<string> log)
        {
            Result r = new Result();
            if (cache == null) return r;
            if (log == null) log = delegate { };

            HashSet<string> hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (hintPaths != null)
                foreach (string h in hintPaths) if (!string.IsNullOrEmpty(h)) hints.Add(h);

            // This count mirrors the shouldRestore decision below so that total equals the number
            // of copy attempts.
            int total = 0;
            foreach (RollbackCache.ManifestEntry m in cache.Manifest.Values)
            {
                if (m == null) continue;
                string cachedPath = Path.Combine(cache.CacheDir, m.CachedFilename);
                if (!File.Exists(cachedPath)) continue;
                if (hints.Contains(m.OriginalPath)) { total++; continue; }
                try
                {
                    FileInfo fi = new FileInfo(m.OriginalPath);
                    if (!fi.Exists || fi.LastWriteTimeUtc > eventTimeUtc) total++;
                }
                catch { total++; }
            }
            WriteProgress(cache, 0, total, "starting...");

            int counted = 0;
            foreach (RollbackCache.ManifestEntry m in cache.Manifest.Values)
            {
                if (m == null) continue;
                string cachedPath = Path.Combine(cache.CacheDir, m.CachedFilename);
                if (!File.Exists(cachedPath)) continue;

                bool shouldRestore = hints.Contains(m.OriginalPath);
                if (!shouldRestore)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(m.OriginalPath);
                        if (!fi.Exists)
                            shouldRestore = true;     // file gone → restore from cache
                        else if (fi.LastWriteTimeUtc > eventTimeUtc)
                            shouldRestore = true;     // file was touched after the event
                    }
                    catch { shouldRestore = true; }
                }
                // Skipped entries do not advance counted, so counted tracks only copy attempts
                // against total.
                if (!shouldRestore) { r.Skipped++; continue; }

                try
                {
                    string destDir = Path.GetDirectoryName(m.OriginalPath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    using (FileStream src = new FileStream(cachedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream dst = new FileStream(m.OriginalPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        src.CopyTo(dst);
                    }
                    try { File.SetLastWriteTimeUtc(m.OriginalPath, m.OriginalMtimeUtc); }
                    catch { /* mtime restore is best-effort */ }
                    r.Restored++;
                    r.BytesRestored += m.OriginalBytes;
                    r.RestoredPaths.Add(m.OriginalPath);
                    counted++;
                    if (counted == total || counted % 3 == 0) WriteProgress(cache, counted, total, m.OriginalPath);
                }
                catch (Exception ex)
                {
                    r.Failed++;
                    r.FailedPaths.Add(m.OriginalPath);
                    log("[rollback] restore failed for " + m.OriginalPath + ": " + ex.Message);
                    counted++;
                    // This branch writes only on multiples of three, not when counted equals
                    // total. The closing WriteProgress still records total of total.
                    if (counted % 3 == 0) WriteProgress(cache, counted, total, m.OriginalPath);
                }
            }
            WriteProgress(cache, total, total, "done");

            // Restored plus Failed equals the copy attempts. Entries without a cached copy appear
            // in no count.
            log("[rollback] restore done · restored=" + r.Restored +
                " skipped=" + r.Skipped + " failed=" + r.Failed +
                " bytes=" + r.BytesRestored);
            return r;
        }
    }
}
