using System;
using System.Collections.Concurrent;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// v3.7.1 — real-time trust-scorer LNK detector.
    ///
    /// Watches drive roots for .lnk file create/rename/changed events.
    /// Every fired event runs LnkScorer against the file; an
    /// auto-quarantine verdict triggers immediate quarantine, a lower
    /// suspect score is logged as an alert.
    ///
    /// .NET FileSystemWatcher is a user-mode wrapper around
    /// ReadDirectoryChangesW, so operations that happen between polling
    /// scans are still seen.
    ///
    /// Each event has a 750ms cooldown per file path so a single .lnk
    /// doesn't spam-fire (Explorer touches metadata after creation which
    /// triggers Changed events shortly after Created).
    /// </summary>
    public sealed class LnkLiveWatcher : IDisposable
    {
        private readonly BrateLin.Engine.Quarantine _quarantine;
        private readonly Action<string> _log;
        private const int DebounceMs = 750;
        /// <summary>
        /// One watcher per drive root, keyed case-insensitively so "e:\" and "E:\" count as the
        /// same drive.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileSystemWatcher> _watchers = new ConcurrentDictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the last Environment.TickCount at which each path was handled, for the debounce.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _recentFiredTick = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public LnkLiveWatcher(Quarantine quarantine, Action<string> log)
        {
            _quarantine = quarantine;
            // A null log becomes a no-op, so later calls never need a null check.
            _log = log ?? delegate { };
        }

        /// <summary>Add a drive root like "E:\\" to the watch pool.</summary>
        public void AddDrive(string driveRoot)
        {
            if (string.IsNullOrEmpty(driveRoot)) return;
            // A drive already in the pool is skipped, which keeps it to one watcher and one set of
            // handlers.
            if (_watchers.ContainsKey(driveRoot)) return;
            try
            {
                // A missing or unmounted root returns silently, with no log line.
                if (!Directory.Exists(driveRoot)) return;
                var w = new FileSystemWatcher(driveRoot, "*.lnk")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                w.Created += (s, e) => OnLnkTouched(e.FullPath);
                w.Renamed += (s, e) => OnLnkTouched(e.FullPath);
                // Created, Renamed and Changed all go to one handler, so the per-path debounce
                // collapses their bursts.
                w.Changed += (s, e) => OnLnkTouched(e.FullPath);
                // Events start firing only here, after all handlers are attached.
                w.EnableRaisingEvents = true;
                // If two callers add the same root at once, both can pass the ContainsKey check,
                // and the later assignment replaces the earlier watcher in the map.
                _watchers[driveRoot] = w;
                _log("[lnk-live] watching " + driveRoot);
            }
            catch (Exception ex)
            {
                _log("[lnk-live] add " + driveRoot + " failed: " + ex.Message);
            }
        }

        public void RemoveDrive(string driveRoot)
        {
            FileSystemWatcher w;
            if (_watchers.TryRemove(driveRoot, out w))
            {
                // Dispose errors are swallowed so a vanished drive can still be removed.
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                _log("[lnk-live] stopped watching " + driveRoot);
            }
        }

        private void OnLnkTouched(string path)
        {
            // Cheap upfront gate BEFORE any disk I/O: debounce first via a
            // tick map, so a burst of events for one LNK triggers exactly
            // one parse + score.
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                int now = Environment.TickCount;
                int last;
                // The unchecked subtraction stays correct when TickCount wraps. For example, last
                // = int.MaxValue - 100 and now = int.MinValue + 200 gives a difference of 301.
                if (_recentFiredTick.TryGetValue(path, out last) && unchecked(now - last) < DebounceMs) return;
                // The tick is recorded before any I/O, so a file that turns out unreadable is
                // still debounced for 750 ms.
                _recentFiredTick[path] = now;
                // Pruning starts only past 500 entries and drops paths idle for more than 60
                // seconds.
                if (_recentFiredTick.Count > 500)
                {
                    foreach (var kv in _recentFiredTick)
                        if (unchecked(now - kv.Value) > 60000)
                        { int drop; _recentFiredTick.TryRemove(kv.Key, out drop); }
                }

                // Brief wait so the write completes.
                System.Threading.Thread.Sleep(120);
                // The file may have been deleted or renamed during the 120 ms sleep.
                if (!File.Exists(path)) return;
                byte[] data;
                try { data = File.ReadAllBytes(path); }
                catch { return; /* file mid-write / locked */ }
                // A shell link header is 76 (0x4C) bytes, and its size field starts with 0x4C,
                // which is 'L'. Anything shorter or differently prefixed is not parsed.
                if (data.Length < 76 || data[0] != (byte)'L') return;
                var info = LnkParser.Parse(data);
                if (!info.ParseOk) return;
                var fi = new FileInfo(path);
                // The scorer gets the bare file name, the hidden-sibling flag and the on-disk
                // length.
                var r = LnkScorer.Score(info, Path.GetFileName(path), SiblingFolderIsHidden(path), fi.Length);
                if (r.Score < 25) return; // benign-floor — skip silently to keep log clean
                // Auto-quarantine verdicts are quarantined. Anything else scoring 25 or more is
                // only alerted.
                if (r.IsAutoQuarantine)
                {
                    _log("[lnk-live] HOSTILE (score " + r.Score + " → " + r.Family + "): " + path);
                    try
                    {
                        // The verdict is built as Infected, so Apply treats the file like a
                        // scanner detection.
                        var verdict = new BrateLin.Engine.ScanResult(path, BrateLin.Engine.ScanVerdict.Infected, r.Family, null, "Worm");
                        string backupId;
                        _quarantine.Apply(verdict, 
                            /*forceAction*/ "quarantine", 
                            /*caller*/      "lnk-live", 
                            out backupId,
                            null, null);
                    }
                    catch (Exception ex) { _log("[lnk-live] quarantine failed for " + path + ": " + ex.Message); }
                }
                else
                {
                    _log("[lnk-live] SUSPECT (score " + r.Score + " → " + r.Family + "): " + path);
                    // Alert failures are swallowed, so one bad alert never ends handling for this
                    // event.
                    try { _quarantine.LogAlert(r.Family, path, "LNK trust-scorer suspect", "lnk-live"); } catch { }
                }
            }
            catch (Exception ex) { _log("[lnk-live] event handler error: " + ex.Message); }
        }

        /// <summary>
        /// For "E:\Docs.lnk" this checks whether "E:\Docs" exists as a folder with the Hidden or
        /// System attribute. Any error counts as not hidden.
        /// </summary>
        private static bool SiblingFolderIsHidden(string lnkPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(lnkPath);
                if (string.IsNullOrEmpty(dir)) return false;
                string lnkName = Path.GetFileNameWithoutExtension(lnkPath);
                if (string.IsNullOrEmpty(lnkName)) return false;
                string folderPath = Path.Combine(dir, lnkName);
                if (!Directory.Exists(folderPath)) return false;
                var attrs = File.GetAttributes(folderPath);
                return (attrs & FileAttributes.Hidden) != 0 || (attrs & FileAttributes.System) != 0;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            // Each watcher is stopped before disposal so no further events arrive during shutdown.
            foreach (var kv in _watchers)
            {
                try { kv.Value.EnableRaisingEvents = false; kv.Value.Dispose(); } catch { }
            }
            _watchers.Clear();
            _recentFiredTick.Clear();
        }
    }
}
