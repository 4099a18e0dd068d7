/*
 * Keeps an in-memory, case-insensitive map from a killed process's image path to its kill record.
 * The map is loaded once from a tab-separated file on first use and written back by a debounced
 * timer. Track adds or updates an entry, Forget removes one, and IsBad and Snapshot read the map.
 * Track and Forget schedule a save 500 ms later, and any change inside that window pushes the save
 * back. Save prunes entries not seen for 90 days, trims the map to the 500 most recently seen, and
 * rewrites the whole file through a temporary copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace BrateLin.Engine
{
    /// <summary>
    /// Tracks ProcessGuard-killed processes by full image path so the
    /// SelfProtector can continue to kill any child process of a known-bad
    /// parent even after the parent process has been reaped by the OS,
    /// where liveness-based parent checks alone don't catch it.
    ///
    /// The set is persisted to {DataDir}\bad-parents.txt, rewritten shortly
    /// after each change.  Capped at 500 entries (oldest evicted) and pruned
    /// after 90 days so a long-running install doesn't grow unbounded.
    /// </summary>
    public static class BadParentTracker
    {
        /// <summary>
        /// One persisted record; ImagePath doubles as the map key and is lower-cased for entries
        /// created by Track.
        /// </summary>
        public sealed class Entry
        {
            public string ImagePath;
            public string MalwareName;
            public DateTime FirstSeenUtc;
            public DateTime LastSeenUtc;
            public int KillCount;
        }

        /// <summary>
        /// The OrdinalIgnoreCase comparer lets IsBad find an entry without lower-casing its
        /// argument.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> _map = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _saveLock = new object();
        /// <summary>
        /// 0 until the first EnsureLoaded call flips it to 1 atomically; the file is read at most
        /// once per process, even if that read fails.
        /// </summary>
        private static int _loaded;
        /// <summary>
        /// Created by the first SaveLater and then reused; each Change call restarts its single 500
        /// ms countdown.
        /// </summary>
        private static Timer _saveTimer;
        private const int MaxEntries = 500;
        private const int PruneAgeDays = 90;

        private static string FilePath
        {
            get { return Path.Combine(BrateLinSettings.DataDir, "bad-parents.txt"); }
        }

        private static void EnsureLoaded()
        {
            // Only the caller that wins the 0-to-1 exchange reads the file; every later caller
            // returns at once.
            if (Interlocked.CompareExchange(ref _loaded, 1, 0) != 0) return;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split('\t');
                    // Lines with fewer than five tab-separated fields are skipped; a line whose
                    // dates or count fail to parse is dropped by the inner catch without stopping
                    // the loop.
                    if (parts.Length < 5) continue;
                    try
                    {
                        var e = new Entry
                        {
                            ImagePath    = parts[0],
                            MalwareName  = parts[1],
                            FirstSeenUtc = DateTime.Parse(parts[2], null, System.Globalization.DateTimeStyles.RoundtripKind),
                            LastSeenUtc  = DateTime.Parse(parts[3], null, System.Globalization.DateTimeStyles.RoundtripKind),
                            KillCount    = int.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture)
                        };
                        // A later line with the same path, in any case, replaces an earlier one.
                        _map[e.ImagePath] = e;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Record a kill.  Caller passes the full image path of the
        /// ProcessGuard-killed process (NOT the parent's parent).  The
        /// SelfProtector then matches any current process whose
        /// ParentProcessId resolves to a process whose path is in this
        /// set — and kills the child.
        /// </summary>
        public static void Track(string imagePath, string malwareName)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) return;
            EnsureLoaded();
            // The lower-cased path serves as both key and ImagePath, so Forget, which also
            // lower-cases, reaches the same entry.
            string key = imagePath.ToLowerInvariant();
            var now = DateTime.UtcNow;
            // A first kill creates an entry with count 1. A repeat updates LastSeenUtc and bumps
            // the count, so a third kill gives KillCount 3. MalwareName is replaced only when a
            // non-empty name is passed.
            _map.AddOrUpdate(key,
                _ => new Entry
                {
                    ImagePath   = key,
                    MalwareName = malwareName ?? "unknown",
                    FirstSeenUtc = now,
                    LastSeenUtc  = now,
                    KillCount    = 1
                },
                (_, existing) =>
                {
                    existing.LastSeenUtc = now;
                    existing.KillCount++;
                    if (!string.IsNullOrEmpty(malwareName)) existing.MalwareName = malwareName;
                    return existing;
                });
            SaveLater();
        }

        public static bool IsBad(string imagePath, out Entry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(imagePath)) return false;
            EnsureLoaded();
            return _map.TryGetValue(imagePath, out entry);
        }

        public static bool Forget(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) return false;
            EnsureLoaded();
            Entry removed;
            bool ok = _map.TryRemove(imagePath.ToLowerInvariant(), out removed);
            if (ok) SaveLater();
            return ok;
        }

        public static List<Entry> Snapshot()
        {
            EnsureLoaded();
            var list = new List<Entry>(_map.Values);
            // Sorted newest LastSeenUtc first; Save relies on this order to keep the most recently
            // seen entries when trimming.
            list.Sort((a, b) => b.LastSeenUtc.CompareTo(a.LastSeenUtc));
            return list;
        }

        private static void SaveLater()
        {
            lock (_saveLock)
            {
                if (_saveTimer == null)
                    _saveTimer = new Timer(_ => Save(), null, Timeout.Infinite, Timeout.Infinite);
                // Resets the one-shot timer to 500 ms, so a burst of changes produces a single
                // save after the last one.
                _saveTimer.Change(500, Timeout.Infinite);
            }
        }

        private static void Save()
        {
            try
            {
                // Bound the on-disk file.
                var cutoff = DateTime.UtcNow.AddDays(-PruneAgeDays);
                // ConcurrentDictionary allows removal during enumeration, so stale entries are
                // pruned in one pass.
                foreach (var kv in _map)
                    if (kv.Value.LastSeenUtc < cutoff)
                    {
                        Entry removed; _map.TryRemove(kv.Key, out removed);
                    }
                if (_map.Count > MaxEntries)
                {
                    // With 503 entries left after pruning, indexes 500 to 502 of the newest-first
                    // list, the three least recently seen, are removed.
                    var sorted = Snapshot();
                    for (int i = MaxEntries; i < sorted.Count; i++)
                    {
                        Entry removed; _map.TryRemove(sorted[i].ImagePath, out removed);
                    }
                }

                // The write runs under the lock SaveLater uses, so overlapping save callbacks
                // write the temporary file one at a time.
                lock (_saveLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var sb = new StringBuilder(_map.Count * 128);
                    foreach (var e in Snapshot())
                    {
                        // Fields are written in the order EnsureLoaded reads them. Timestamps use
                        // round-trip format, so RoundtripKind parsing restores them as UTC.
                        sb.Append(Sanitize(e.ImagePath)).Append('\t');
                        sb.Append(Sanitize(e.MalwareName ?? "")).Append('\t');
                        sb.Append(e.FirstSeenUtc.ToString("o")).Append('\t');
                        sb.Append(e.LastSeenUtc.ToString("o")).Append('\t');
                        sb.Append(e.KillCount).Append('\n');
                    }
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString());
                    try { File.Copy(tmp, FilePath, true); } catch { }
                    try { File.Delete(tmp); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns tabs and line breaks into spaces, so a path or name cannot split a record or shift
        /// its fields.
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append((c == '\t' || c == '\n' || c == '\r') ? ' ' : c);
            return sb.ToString();
        }
    }
}
