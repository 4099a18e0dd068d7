using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BrateLin.Engine;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BrateLin.Service
{
    // Orchestrator: owns canary & behavior watchers, wires them to the engine Quarantine,
    // and enforces the respond-once guard so a freshly-killed process is not handled again and
    // our own binaries are exempt from self-kill.
    public sealed class RansomGuard : IDisposable
    {
        private readonly Quarantine _quarantine;
        private readonly Action<string> _log;
        private readonly Func<int, string> _pidToImage;

        private CanaryGuard _canary;
        private RansomBehavior _behavior;
        private ExtensionFlipWatcher _extFlip;

        // Size at which the respond-once caches get pruned.
        private const int RespondedPruneAt = 4096;

        // Diagnostic log + the last block, written where the agent / portal can read them.
        private string _logPath;
        private string _eventPath;
        private string _dataDir;
        private bool _started;

        // Perf instrumentation: when the ransom-perf.flag file is present in the data dir,
        // every ~2 seconds the accumulated ms spent in the user-mode rules is logged. This
        // distinguishes whether a slow extract/delete is user-mode-bound or kernel-bound.
        private static volatile bool _perf;
        /// <summary>
        /// Static and shared by all instances; updated only through Interlocked.
        /// </summary>
        private static long _evTicks, _evCount;     // ticks+count spent in OnFolderEvent rules
        private static long _delTicks, _delCount;   // ticks+count spent in RecordDelete rules
        private static long _lastPerfLogTicks;
        // Logger for the static perf counters — the instance _log isn't reachable
        // from a static context, so Start wires this once.
        private static Action<string> _perfLog;

        private Timer _wallpaperTimer;    // periodic snapshot of the original wallpaper

        private const int SlowWindowMs = 300_000;   // the slow-burn rule's 5 min window
        private const int DeleteWindowMs = 60_000;   // the mass-delete rule's 60s window
        // Per-image relaunch sentinel. Once we respond to an image, any new process spawn for
        // that same image path is killed while the image stays registered (90s, renewed on kill).
        private Timer _relaunchSentinel;
        private const int SentinelIntervalMs = 250;
        private const int SentinelKeepSeconds = 90;
        // Canary trip streak. On repeated canary trips the writer lookup is widened.
        // Reset when no canary trip arrives for 20s.
        private int _canaryStreak = 0;
        private DateTime _lastCanaryUtc = DateTime.MinValue;
        public RansomGuard(Quarantine quarantine, Action<string> log, Func<int, string> pidToImage)
        {
            _quarantine = quarantine;
            // Defaults to a no-op so _log can be called without null checks everywhere.
            _log = log ?? (_ => { });
            _pidToImage = pidToImage;
        }

        public bool IsRunning { get { return _started; } }

        // Folder watchers of the unified pipe (one per watched folder).
        private readonly List<FileSystemWatcher> _feedWatchers = new List<FileSystemWatcher>();

        private DateTime _recentPruneUtc = DateTime.MinValue;           // throttled prune of the create cache

        // ---------- mass-write rule ----------
        // High-entropy writes across many distinct folders in a short (5s) window.
        private readonly object _massLock = new object();
        private readonly List<KeyValuePair<string, DateTime>> _massEvents = new List<KeyValuePair<string, DateTime>>();
        // MassWrite configuration fields — set by StartUnifiedWatchers based on sensitivity (low/normal/high).
        private int _massWriteThreshold = 36;
        private int _massDirThreshold = 5;

        // Respond-once gate, per image and per pid.
        private readonly ConcurrentDictionary<string, DateTime> _respondedImages = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<int, DateTime> _respondedPids = new ConcurrentDictionary<int, DateTime>();

        // ---------- creation tracker ----------
        // Files seen Created by the unified watcher, so a write right after the create
        // can be told apart from an overwrite of an existing file.
        private readonly ConcurrentDictionary<string, DateTime> _recentCreates = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan RecentCreateTtl = TimeSpan.FromSeconds(30);

        // ---------- slow-burn rule ----------
        // Catch slow encryption that paces itself under every rate threshold:
        // enough distinct files inside the 5 min window, spread over >=4 folders,
        // with most sampled files high-entropy.
        private readonly List<KeyValuePair<string, DateTime>> _slowEvents = new List<KeyValuePair<string, DateTime>>();
        private readonly object _slowLock = new object();
        private DateTime _lastSlowCheck = DateTime.MinValue;
        // slow-burn configuration — set by StartUnifiedWatchers based on sensitivity.
        private int _slowFileThreshold = 45;

        // ---------- mass-delete rule ----------
        // Many deletes of rollback-eligible files across many folders within 60s.
        private readonly List<KeyValuePair<string, DateTime>> _delEvents = new List<KeyValuePair<string, DateTime>>();
        private readonly object _delLock = new object();
        private DateTime _lastDelCheck = DateTime.MinValue;

        // Images already responded to, watched by the relaunch sentinel (see SentinelTick).
        private readonly ConcurrentDictionary<string, DateTime> _ransomImages = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private long _alertSeq = -1;
        private DateTime _lastRichEventUtc = DateTime.MinValue;

        /// <summary>
        /// Pruning starts only once a dictionary holds more than 4096 entries and then drops
        /// entries older than 60s. That is past both the 30s and 15s gates, so pruning never
        /// changes a respond-once decision. Removing during enumeration is allowed on
        /// ConcurrentDictionary.
        /// </summary>
        private void PruneResponded(DateTime now)
        {
            if (_respondedImages.Count > RespondedPruneAt)
            {
                foreach (var kv in _respondedImages)
                    if ((now - kv.Value).TotalSeconds > 60) _respondedImages.TryRemove(kv.Key, out _);
            }
            if (_respondedPids.Count > RespondedPruneAt)
            {
                foreach (var kv in _respondedPids)
                    if ((now - kv.Value).TotalSeconds > 60) _respondedPids.TryRemove(kv.Key, out _);
            }
        }

        private static void PerfTick(ref long ticks, ref long count, long t0)
        {
            Interlocked.Add(ref ticks, Stopwatch.GetTimestamp() - t0);
            Interlocked.Increment(ref count);
            long nowTs = Stopwatch.GetTimestamp();
            long last = Interlocked.Read(ref _lastPerfLogTicks);
            // Only the thread whose CompareExchange succeeds logs, so concurrent callers produce
            // at most one line per 2 seconds (Frequency * 2 is two seconds in Stopwatch ticks).
            if (nowTs - last > Stopwatch.Frequency * 2 && Interlocked.CompareExchange(ref _lastPerfLogTicks, nowTs, last) == last)
            {
                // Ticks to ms: ticks * 1000 / Frequency. Example: 25,000,000 ticks at a Frequency
                // of 10,000,000 is 2500 ms. The counters are static and never reset, so the
                // figures are cumulative.
                double evMs = Interlocked.Read(ref _evTicks) * 1000.0 / Stopwatch.Frequency;
                double delMs = Interlocked.Read(ref _delTicks) * 1000.0 / Stopwatch.Frequency;
                try
                {
                    _perfLog?.Invoke("[ransom-perf] user-mode cost so far: writeEvents=" + Interlocked.Read(ref _evCount) +
                        " totalMs=" + evMs.ToString("F0") + " | deletes=" + Interlocked.Read(ref _delCount) +
                        " totalMs=" + delMs.ToString("F0") +
                        "  (LOW ms during a slow extract/delete => overhead is in the KERNEL driver, not user-mode)");
                }
                catch { }
            }
        }

        // Starts the whole ransomware-protection stack. level = sensitivity (low/normal/high).
        public void Start(string dataDir, RansomBehavior.Sensitivity level)
        {
            // A second Start is ignored; Stop clears _started, so Start may run again afterwards.
            if (_started) return;
            _dataDir = dataDir;
            try {
                // If this fails, _logPath or _eventPath stays null and AppendLog or WriteEventJson
                // become no-ops.
                var logDir = System.IO.Path.Combine(dataDir, "logs");
                if (!System.IO.Directory.Exists(logDir)) System.IO.Directory.CreateDirectory(logDir);
                _logPath = System.IO.Path.Combine(logDir, "ransom-guard.log");
                _eventPath = System.IO.Path.Combine(dataDir, "ransom-event.json");
            } catch { _logPath = null; }

            // Writer attribution lookup shared by the canary and ext-flip watchers.
            Func<string, EtwFileWriteWatcher.WriterInfo> attrib = (string path) => {
                try { return AntivirusCore.AttributionWatcher?.LookupWriter(path); }
                catch { return null; }
            };

            try {
                var profiles = UserProfiles.Roots();
                _log(string.Format("[ransom-guard] protecting {0} user profile(s): {1}", profiles.Count,
                    string.Join(" | ", profiles)));
            } catch { }
            _canary = new CanaryGuard(_log, attrib);
            _canary.Tripped += OnCanary;
            _canary.Start();
            _behavior = new RansomBehavior(_log, _pidToImage, level);
            _behavior.Fired += OnBehavior;
            _behavior.Start();
            _extFlip = new ExtensionFlipWatcher(_log, attrib);
            _extFlip.Flipped += OnExtFlip;
            _extFlip.Start();

            // One user-folder watcher set feeding every signal.
            StartUnifiedWatchers(level);

            try { WallpaperGuard.Snapshot(_log); } catch { }            // capture the original wallpaper
            // First re-snapshot is due 30 min after start, not immediately.
            try { _wallpaperTimer = new Timer(_ => { try { WallpaperGuard.Snapshot(_log); } catch { } }, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30)); } catch { }  // re-snapshot every 30 min while the guard runs
            _started = true;

            // Perf instrumentation: enabled when ransom-perf.flag is present in the data dir.
            try { _perfLog = _log; _perf = File.Exists(Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "ransom-perf.flag")); if (_perf) _log("[ransom-perf] ENABLED (ransom-perf.flag present) — timing user-mode ransom file-event cost."); } catch { _perf = false; }
            _log(string.Format("[ransom-guard] armed · sensitivity={0}", level.ToString().ToLowerInvariant()));
        }

        public void Stop()
        {
            if (!_started) return;
            // Cleared first so callbacks already in flight return at their _started check.
            _started = false;
            try { _canary?.Stop(); } catch { }
            try { _behavior?.Stop(); } catch { }
            try { _extFlip?.Stop(); } catch { }
            try { _wallpaperTimer?.Dispose(); _wallpaperTimer = null; } catch { }
            foreach (var fw in _feedWatchers) { try { fw.EnableRaisingEvents = false; fw.Dispose(); } catch { } }
            _feedWatchers.Clear();
            try { _relaunchSentinel?.Dispose(); } catch { }
            _relaunchSentinel = null;
            _ransomImages.Clear();
            lock (_slowLock) _slowEvents.Clear();
            lock (_massLock) _massEvents.Clear();
            lock (_delLock) _delEvents.Clear();
            _canary = null; _behavior = null; _extFlip = null;
            _respondedImages.Clear();
            _respondedPids.Clear();
            _log("[ransom-guard] stopped");
        }
        public void Dispose() { Stop(); }
        // Feed a candidate event (used by producers that already know pid + path)
        public void Feed(int pid, string fullPath)
        {
            if (!_started) return;
            _behavior?.Observe(pid, fullPath);
        }

        // ======================================================================
        //  UNIFIED WATCHER PIPE — one watcher per user folder feeds every signal
        // ======================================================================

        /// <summary>
        /// Sets the rule thresholds for the sensitivity level and hooks one watcher per
        /// user folder (and extra data root); each Changed/Created/Renamed/Deleted event
        /// drives all rules.
        /// </summary>
        private void StartUnifiedWatchers(RansomBehavior.Sensitivity level)
        {
            switch (level)
            {
                // Thresholds per level as writes/folders/files: Low 60/8/70, High 24/4/28,
                // otherwise 36/5/45.
                case RansomBehavior.Sensitivity.Low: _massWriteThreshold = 60; _massDirThreshold = 8; _slowFileThreshold = 70; break;
                case RansomBehavior.Sensitivity.High: _massWriteThreshold = 24; _massDirThreshold = 4; _slowFileThreshold = 28; break;
                default: _massWriteThreshold = 36; _massDirThreshold = 5; _slowFileThreshold = 45; break;
            }
            var profiles = UserProfiles.Roots();
            if (profiles.Count == 0) return;
            var srcs = new[] { "Documents", "Desktop", "Pictures", "Downloads", "Videos", "Music", "OneDrive" };
            var profSubs = new List<string>();
            foreach (var prof in profiles) foreach (var s in srcs) profSubs.Add(Path.Combine(prof, s));
            var dataSubs = RansomDataRoots.ExtraRoots();
            // Profile folders feed the write rules; extra data roots only drive ext-flip, rollback
            // tracking and deletes.
            int p = HookUnified(profSubs, true);
            int d = HookUnified(dataSubs, false);
            _log(string.Format("[ransom-guard] unified folder watcher armed on {0} folders (ext-flip + write-feed + rollback, one watcher each)", p + d));
        }

        private int HookUnified(IEnumerable<string> roots, bool feedWrites)
        {
            int n = 0;
            foreach (var dir in roots)
            {
                // Missing folders are skipped, so the logged count covers only hooked folders.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                try
                {
                    var fw = new FileSystemWatcher(dir)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        IncludeSubdirectories = true, InternalBufferSize = 65536, EnableRaisingEvents = true,
                    };
                    // Changed, Created and Renamed funnel into OnFolderEvent; Deleted feeds the
                    // mass-delete rule.
                    bool fw_ = feedWrites;
                    fw.Changed += (_, e) => OnFolderEvent(null, e.FullPath, false, false, fw_);
                    fw.Created += (_, e) => OnFolderEvent(null, e.FullPath, false, true, fw_);
                    fw.Renamed += (_, e) => OnFolderEvent(e.OldFullPath, e.FullPath, true, false, fw_);
                    fw.Deleted += (_, e) => { try { RecordDelete(e.FullPath); } catch { } };
                    fw.Error += (s, e) =>
                    {
                        _log("[ransom-guard] unified fsw error (re-arming): " + e.GetException()?.Message);
                        // Toggling EnableRaisingEvents restarts the watcher after an error.
                        try { if (s is FileSystemWatcher w) { w.EnableRaisingEvents = false; w.EnableRaisingEvents = true; } } catch { }
                        // A buffer overflow can drop events: re-arm the watcher AND force a full
                        // rollback-cache walk so nothing written during the gap is missed.
                        try { AntivirusCore.RollbackCacheInstance?.RequestFullWalk(); } catch { }
                    };
                    _feedWatchers.Add(fw); n++;
                }
                catch (Exception ex) { _log("[ransom-guard] unified hook failed for " + dir + ": " + ex.Message); }
            }
            return n;
        }

        /// <summary>
        /// The unified entry the folder watchers call — one watcher event drives ext-flip,
        /// the write-feed (mass-write / slow-burn) and the RollbackCache tracker.
        /// </summary>
        private void OnFolderEvent(string oldPath, string newPath, bool isRename, bool isCreate, bool feedWrites)
        {
            if (!_started || string.IsNullOrEmpty(newPath)) return;
            long sw0 = _perf ? Stopwatch.GetTimestamp() : 0;
            // Record creates so writes to freshly created files can be recognised.
            if (isCreate) MarkRecentCreate(newPath);
            // Ext-flip is evaluated only for renames and creates; plain Changed events cannot
            // change an extension.
            if (isRename || isCreate) { try { _extFlip?.Evaluate(oldPath, newPath, isRename); } catch { } }
            // With V2 enabled, creates and writes to recently created files don't feed the
            // write rules.
            bool v2 = RansomBehavior.V2Enabled &&
                      (isCreate || IsRecentCreate(newPath));
            if (feedWrites && !v2)
            {
                try { OnUserWrite(newPath); } catch { }
            }
            // Rollback tracking runs for every event, regardless of the write-rule filters above.
            try { AntivirusCore.RollbackCacheInstance?.OnFileChanged(newPath); } catch { }
            if (_perf) PerfTick(ref _evTicks, ref _evCount, sw0);
        }

        /// <summary>
        /// True when the path was seen Created by the unified watcher within the create TTL.
        /// </summary>
        private bool IsRecentCreate(string path) =>
            path != null && _recentCreates.TryGetValue(path, out var t) && (DateTime.UtcNow - t) <= RecentCreateTtl;

        private void MarkRecentCreate(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            var now = DateTime.UtcNow;
            _recentCreates[path] = now;
            // Prune entries older than TTL, but only when throttled — don't
            // scan the whole dict on every create.
            if ((now - _recentPruneUtc).TotalSeconds > 10 && _recentCreates.Count > 2000)
            {
                _recentPruneUtc = now;
                foreach (var kv in _recentCreates)
                    if (now - kv.Value > RecentCreateTtl) _recentCreates.TryRemove(kv.Key, out _);
            }
        }

        /// <summary>USN journal feed (V2 only): routes rename / overwrite / delete records into the rules.</summary>
        public void OnUsnEvent(string fullPath, string kind)
        {
            if (!_started || !RansomBehavior.V2Enabled || string.IsNullOrEmpty(fullPath)) return;
            try
            {
                // A USN rename goes through OnFolderEvent with feedWrites false, so it only
                // reaches ext-flip and rollback tracking. An overwrite goes straight to
                // OnUserWrite and skips the recent-create filter. Unknown kinds are ignored.
                if (kind == "rename") OnFolderEvent(null, fullPath, true, false, false);
                else if (kind == "overwrite") OnUserWrite(fullPath);
                else if (kind == "delete") RecordDelete(fullPath);
            }
            catch { }
        }

        /// <summary>
        /// Write-feed: records the write for the slow-burn rule, passes attributed writes to
        /// the behavior engine and evaluates the mass-write rule.
        /// </summary>
        private void OnUserWrite(string path)
        {
            if (!_started || string.IsNullOrEmpty(path)) return;
            // Filters run before any bookkeeping, so exempt, restore-time, agent-folder, .tmp and
            // .log writes reach neither slow-burn, the behavior engine nor mass-write.
            if (BrateLin.Engine.RansomBackupExempt.IsExempt(path)) return;
            // A write while the rollback cache is restoring comes from the engine, not a program.
            if (RollbackCache.ScanOrNeutralizeActive()) return;
            var pl = path.ToLowerInvariant();
            if (pl.Contains("\\bratelin\\") || pl.Contains("\\misatro\\") ||
                pl.EndsWith(".tmp") || pl.EndsWith(".log")) return;
            // Files that are high-entropy by nature (compressed media/archives) are skipped
            // in the non-V2 build.
            if (!RansomBehavior.V2Enabled && RansomBehavior.IsHighEntropyByNature(path)) return;
            // Brand-new files are install/extraction noise; overwrites of existing files still feed.
            if (IsBrandNewFile(path)) return;
            RecordSlow(path);
            try
            {
                var wi = AntivirusCore.AttributionWatcher?.LookupWriter(path);
                if (wi != null && wi.Pid > 0) _behavior?.Observe(wi.Pid, path);
            }
            catch { }

            var now = DateTime.UtcNow;

            // _massEvents is not cleared after a response, so further writes in the window
            // re-enter Respond; the respond-once gate there drops repeats for dead writers.
            lock (_massLock)
            {
                _massEvents.Add(new KeyValuePair<string, DateTime>(path, now));
                var cutoff = now.AddMilliseconds(-5000);
                _massEvents.RemoveAll(kv => kv.Value < cutoff);
                // Entries are appended in arrival order, so RemoveRange(0, …) drops the oldest
                // when the 8192 cap is hit.
                if (_massEvents.Count > 8192) _massEvents.RemoveRange(0, _massEvents.Count - 8192);

                // Normal sensitivity example: 36 writes within 5s across at least 5 distinct
                // folders. Only then is entropy read, and only for the current path.
                if (_massEvents.Count < _massWriteThreshold) return;
                var dirSpread = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _massEvents) { var d = TryDirOf(kv.Key); if (d != null) dirSpread.Add(d); }
                if (dirSpread.Count < _massDirThreshold) return;
            }

            // Entropy check off the lock (file I/O).
            double massWriteEntropy = 0.0;
            try { massWriteEntropy = RansomBehavior.SampleEntropy(path); } catch { }
            if (massWriteEntropy < 7.3) return; // not high enough entropy — looks like normal writes

            // Attribute the writer before responding; a trusted writer suppresses the rule.
            if (TryAttributeWriter(out var mwWriterPid, out var mwWriterImage, out var mwTrusted))
            {
                if (mwTrusted)
                {
                    _log(string.Format("[ransom-guard] mass-write suppressed — heavy writer is trusted/signed: {0}",
                        mwWriterImage ?? "?"));
                    return;
                }
                Respond(mwWriterPid, mwWriterImage, "mass-write+entropy", path, massWriteEntropy,
                    "high-entropy writes across many folders");
            }
            else
            {
                Respond(0, null, "mass-write+entropy", path, massWriteEntropy,
                    "high-entropy writes across many folders");
            }
        }

        /// <summary>
        /// Resolve the rule event's writer to a PID + image: asks the WriteRateSampler for the
        /// heaviest writer in the last 6 seconds.
        /// </summary>
        private bool TryAttributeWriter(out int pid, out string image, out bool trusted)
        {
            pid = 0; image = null; trusted = false;
            try
            {
                var sampler = WriteRateSampler.Instance;
                // Window is the last 6000 ms of sampled writes.
                if (sampler == null) return false;
                return sampler.TryGetTopWriter(6000, out pid, out image, out trusted);
            }
            catch { return false; }
        }

        // Brand-new = created within the last 15s.
        private static bool IsBrandNewFile(string path)
        {
            // A missing file returns false, so writes to files already renamed or deleted still
            // feed the rules.
            try { if (!File.Exists(path)) return false; return (DateTime.UtcNow - File.GetCreationTimeUtc(path)).TotalSeconds <= 15; }
            catch { return false; }
        }

        private static string TryDirOf(string full)
        {
            try { return Path.GetDirectoryName(full)?.ToLowerInvariant(); }
            catch { return null; }
        }

        /// <summary>
        /// Record a user-path write into the slow-burn tracker and fire when the file and folder
        /// thresholds are crossed inside SlowWindowMs and most sampled files are high-entropy.
        /// </summary>
        private void RecordSlow(string path)
        {
            var now = DateTime.UtcNow;
            List<string> sampleTargets = null; int slowDistinctDirs = 0;
            lock (_slowLock)
            {
                _slowEvents.Add(new KeyValuePair<string, DateTime>(path, now));
                var cutoff = now.AddMilliseconds(-SlowWindowMs);
                _slowEvents.RemoveAll(kv => kv.Value < cutoff);
                if (_slowEvents.Count > 20_000) _slowEvents.RemoveRange(0, _slowEvents.Count - 20_000);

                var distinctFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _slowEvents) distinctFiles.Add(kv.Key);
                if (distinctFiles.Count < _slowFileThreshold) return;
                // After the file threshold is met, the folder check and sampling run at most once
                // per 15s. The stamp is set before the folder check, so a failed folder check also
                // uses up the 15s.
                if ((now - _lastSlowCheck).TotalSeconds < 15) return;
                _lastSlowCheck = now;

                var distinctDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in distinctFiles) { var d = TryDirOf(f); if (d != null) distinctDirs.Add(d); }
                slowDistinctDirs = distinctDirs.Count;
                if (slowDistinctDirs < 4) return; // not slow-burn (single-folder edits), skip the 8-file sample I/O

                sampleTargets = new List<string>();
                // Takes up to 8 distinct paths walking newest first, so sampleTargets[0] is the
                // latest write and becomes the reported path.
                for (int i = _slowEvents.Count - 1; i >= 0 && sampleTargets.Count < 8; i--)
                    if (!sampleTargets.Contains(_slowEvents[i].Key)) sampleTargets.Add(_slowEvents[i].Key);
            } // release _slowLock before I/O

            int sampled = 0, hi = 0;
            foreach (var p in sampleTargets)
            {
                double e = 0; try { e = RansomBehavior.SampleEntropy(p); } catch { }
                // A zero or negative entropy, or a SampleEntropy throw, counts as unreadable and
                // is left out of the denominator rather than counted as low.
                if (e <= 0) continue;
                sampled++;
                if (e >= 7.3) hi++;
            }
            // Requires at least 3 readable samples and at least 60% of them high-entropy, in
            // integer arithmetic. Example: 5 sampled with 3 high gives 30 < 30, false, so it
            // fires; 5 sampled with 2 high gives 20 < 30 and returns.
            if (sampled < 3 || (hi * 10) < sampled * 6) return; // not slow-burn

            // Attribute before responding; a trusted writer suppresses the rule.
            string slowImage = null; int slowPid = 0; bool slowTrusted = false;
            bool slowKnown = TryAttributeWriter(out slowPid, out slowImage, out slowTrusted);
            if (slowKnown && slowTrusted)
            {
                _log(string.Format("[ransom-guard] slow-burn suppressed — heavy writer is trusted/signed: {0}",
                    slowImage ?? "?"));
                // Clearing restarts the 5 min window, so a suppressed writer's history cannot trip
                // the rule again on the next write.
                lock (_slowLock) _slowEvents.Clear();
                return;
            }

            _log(string.Format("[ransom-guard] slow-burn detected — {0}/{1} recent files high-entropy across {2} folders",
                hi, sampled, slowDistinctDirs));
            var best = sampleTargets.Count > 0 ? sampleTargets[0] : path;
            try
            {
                if (slowKnown)
                    Respond(slowPid, slowImage, "slow-burn+entropy", best, 7.5,
                        "Slow encryption across " + slowDistinctDirs + " folders");
                else
                    Respond(0, null, "slow-burn+entropy", best, 7.5,
                        "Slow encryption across " + slowDistinctDirs + " folders");
            }
            catch { }
            // Cleared after a response for the same reason; without it every later write in the
            // window would re-fire.
            lock (_slowLock) _slowEvents.Clear();
        }

        // Delete feed for the mass-delete rule (V2 only); timed when perf is on.
        private void RecordDelete(string path)
        {
            if (!RansomBehavior.V2Enabled) return;
            if (string.IsNullOrEmpty(path)) return;
            // With perf off the timestamp is not taken at all.
            if (!_perf) { RecordDeleteCore(path); return; }
            long t0 = Stopwatch.GetTimestamp();
            try { RecordDeleteCore(path); }
            finally { PerfTick(ref _delTicks, ref _delCount, t0); }
        }

        private void RecordDeleteCore(string path)
        {
            // Only rollback-eligible files (documents/images...) count as deletes.
            if (!RollbackCache.IsEligible(path)) return;
            var now = DateTime.UtcNow;
            List<string> sampleTargets = null;
            int distinctFilesCount = 0, distinctDirCount = 0;
            lock (_delLock)
            {
                _delEvents.Add(new KeyValuePair<string, DateTime>(path, now));
                var cutoff = now.AddMilliseconds(-DeleteWindowMs);
                _delEvents.RemoveAll(kv => kv.Value < cutoff);
                if (_delEvents.Count > 20_000) _delEvents.RemoveRange(0, _delEvents.Count - 20_000);
                var distinctFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _delEvents) distinctFiles.Add(kv.Key);
                distinctFilesCount = distinctFiles.Count;
                // The mass-delete rule reuses the slow-burn file threshold and the mass-write
                // folder threshold over a 60s window. Example at High: 28 distinct files across 4
                // folders.
                if (distinctFilesCount < _slowFileThreshold) return;
                // Same 15s throttle as slow-burn; the stamp is set before the folder check.
                if ((now - _lastDelCheck).TotalSeconds < 15) return;
                _lastDelCheck = now;
                var distinctDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in distinctFiles) { var d = TryDirOf(f); if (d != null) distinctDirs.Add(d); }
                distinctDirCount = distinctDirs.Count;
                if (distinctDirCount < _massDirThreshold) return;
                sampleTargets = new List<string>();
                // Up to 4 newest distinct paths are collected; only the first is passed on.
                for (int i = _delEvents.Count - 1; i >= 0 && sampleTargets.Count < 4; i--)
                    if (!sampleTargets.Contains(_delEvents[i].Key)) sampleTargets.Add(_delEvents[i].Key);
            }
            // Attribute before responding; a trusted writer suppresses the rule.
            bool known = TryAttributeWriter(out var wPid, out var wImage, out var wTrusted);
            if (known && wTrusted)
            {
                _log(string.Format("[ransom-guard] mass-delete suppressed — active heavy process is trusted/signed: {0}",
                    wImage ?? "?"));
                lock (_delLock) _delEvents.Clear();
                return;
            }
            _log(string.Format("[ransom-guard] MASS-DELETE of existing files — {0} document(s) across {1} folders",
                distinctFilesCount, distinctDirCount));
            var best = sampleTargets != null && sampleTargets.Count > 0 ? sampleTargets[0] : path;
            try
            {
                if (known)
                    Respond(wPid, wImage, "mass-delete", best, 0,
                        distinctFilesCount + " files deleted across " + distinctDirCount + " folders");
                else
                    Respond(0, null, "mass-delete", best, 0,
                        distinctFilesCount + " files deleted across " + distinctDirCount + " folders");
            }
            catch { }
            lock (_delLock) _delEvents.Clear();
        }

        /// <summary>
        /// Register a just-killed image for the sentinel: remember the path and restart its
        /// 90-second keep window. The actual respawn kills happen in <see cref="SentinelTick"/>,
        /// driven by the single relaunch Timer (one timer for all images, disposed when the
        /// registry drains empty).
        /// </summary>
        private void RegisterRansomImage(string image)
        {
            if (string.IsNullOrEmpty(image)) return;
            _ransomImages[image] = DateTime.UtcNow;
            // One shared 250 ms timer for every registered image, created on first use.
            if (_relaunchSentinel == null)
                _relaunchSentinel = new Timer(_ => SentinelTick(), null, SentinelIntervalMs, SentinelIntervalMs);
        }

        /// <summary>
        /// One sentinel pass: drop keep-window-expired images from the registry, then
        /// kill any re-spawn of each survivor. Disposes the timer once the registry is empty.
        /// </summary>
        private void SentinelTick()
        {
            // Covers a tick already queued when Stop disposed the timer.
            if (!_started) return;
            try
            {
                var now = DateTime.UtcNow;
                foreach (var kv in _ransomImages)
                {
                    // Images expire 90s after registration or after their last successful re-spawn
                    // kill.
                    if ((now - kv.Value).TotalSeconds > SentinelKeepSeconds) { _ransomImages.TryRemove(kv.Key, out _); continue; }
                    try
                    {
                        var rs = ProcessKiller.KillTreeForFile(kv.Key);
                        if (rs != null && rs.Killed.Count > 0)
                        {
                            // A successful kill renews the keep window.
                            _ransomImages[kv.Key] = now;
                            try { _log(string.Format("[ransom-guard] relaunch sentinel killed {0} re-spawn(s) of {1}", rs.Killed.Count, kv.Key)); } catch { }
                        }
                    }
                    catch { }
                }
                // The timer is disposed once the registry is empty; the next RegisterRansomImage
                // creates a new one.
                if (_ransomImages.IsEmpty)
                {
                    try { _relaunchSentinel?.Dispose(); } catch { }
                    _relaunchSentinel = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Liveness check that never calls GetProcessById with pid 0 or below.
        /// </summary>
        private static bool IsProcessAlive(int pid)
        {
            // Pids of 0 or below return false before any process lookup.
            if (pid <= 0) return false;
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch { return false; } // gone, or ACCESS_DENIED — never fatal to kill logic
        }

        // ---- watcher callbacks -> Respond ----
        private void OnCanary(CanaryGuard.TripInfo t)
        {
            var now = DateTime.UtcNow;
            // The streak resets after a 20s gap. Example: trips at 0s and 10s give streak 2 and
            // enable the escalated lookup; a next trip at 35s resets it to 1.
            if ((now - _lastCanaryUtc).TotalSeconds > 20) _canaryStreak = 0;
            _canaryStreak++; _lastCanaryUtc = now;
            Respond(t.WriterPid, t.WriterImage, "canary-" + t.Reason, t.CanaryPath, 0, "Canary tripped: " + Path.GetFileName(t.CanaryPath ?? ""));
        }
        private void OnBehavior(RansomBehavior.Verdict v)
        {
            var line = v.WriteCount + " writes across " + v.DirCount + " folders";
            Respond(v.Pid, v.ImagePath, v.Reason, v.SampledPath, v.MaxEntropy, line);
        }

        private void OnExtFlip(ExtensionFlipWatcher.Flip f)
        {
            Respond(f.WriterPid, f.WriterImage, "ext-flip " + f.BadExtension, f.NewPath, 0, "Extension flipped to " + f.BadExtension);
        }

        /// <summary>
        /// Attribution cascade order: open-file holders, then the 10s top writer, then the writer
        /// hunter, then the escalated 15s lookup; each step runs only while the writer is still
        /// unknown.
        /// </summary>
        private void Respond(int pid, string image, string reason, string sampledPath, double entropy, string triggerLine = null)
        {
            // Our own profile-backup restore must not be treated as an attack.
            if (BrateLin.Engine.RansomBackupExempt.RestoreActive) { try { _log?.Invoke("[ransom-guard] suppressed (reason=" + reason + ") — Profile Backup restore in progress"); } catch { } return; }
            try
            {
                if (pid <= 0 || string.IsNullOrEmpty(image))
                {
                    // No writer identity: ask which process holds the sampled file open.
                    if (!string.IsNullOrEmpty(sampledPath))
                    {
                        try
                        {
                            foreach (var c in FileInUseFinder.FindHolders(new[] { sampledPath }))
                            {
                                // Holders that are system-critical or the agent's own binaries are
                                // skipped so they are never picked as the writer.
                                if (c == null || string.IsNullOrEmpty(c.ImagePath)
                                    || ProtectionPolicy.IsSystemCritical(c.ImagePath) || IsOwnBinary(c.ImagePath)) continue;
                                pid = c.Pid; image = c.ImagePath;
                                // Each attribution step appends its marker to the reason once; the
                                // IndexOf check keeps repeated suffixes out when a reason already
                                // carries it.
                                if (reason.IndexOf("rm-writer", StringComparison.Ordinal) < 0) reason += "+rm-writer";
                                break;
                            }
                        }
                        catch { }
                    }
                }
                // Still unknown: ask the write-rate sampler for the heaviest recent writer.
                if (pid <= 0 || string.IsNullOrEmpty(image))
                {
                    try
                    {
                        if (WriteRateSampler.Instance != null)
                        {
                            int fwp; string fwi; bool fwt;
                            if (WriteRateSampler.Instance.TryFindRecentTopWriter(10000, IsOwnBinary, _log, out fwp, out fwi, out fwt))
                            { pid = fwt ? fwp : 0; image = fwi; if (reason.IndexOf("recent-writer", StringComparison.Ordinal) < 0) reason += "+recent-writer"; }
                        }
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(image))
                {
                    try { int rp; string ri; if (RansomWriterHunter.TryFindTopWriter(IsOwnBinary, _log, out rp, out ri)) { pid = rp; image = ri; if (reason.IndexOf("writer-hunt", StringComparison.Ordinal) < 0) reason += "+writer-hunt"; } }
                    catch { }
                }
                // Escalated recent-writer lookup on repeated canary trips: a wider 15s window.
                if (string.IsNullOrEmpty(image) && reason != null && reason.IndexOf("canary", StringComparison.Ordinal) >= 0 && _canaryStreak >= 2)
                {
                    try
                    {
                        if (WriteRateSampler.Instance != null)
                        {
                            int fwp2; string fwi2; bool fwt2;
                            if (WriteRateSampler.Instance.TryFindRecentTopWriter(15000, IsOwnBinary, _log, out fwp2, out fwi2, out fwt2, true))
                            { pid = fwt2 ? fwp2 : 0; image = fwi2; if (reason.IndexOf("escalated", StringComparison.Ordinal) < 0) reason += "+escalated"; _log(string.Format("[ransom-guard] ESCALATED writer lookup on repeat canary (streak={0}) -> {1} pid={2} alive={3}", _canaryStreak, fwi2 ?? "?", fwp2, fwt2)); }
                        }
                    }
                    catch { }
                }

                // Generic rules with no writer at all are logged as warn-only, never acted on.
                if (reason != null &&
                    (reason.StartsWith("mass-write", StringComparison.Ordinal) ||
                     reason.StartsWith("slow-burn", StringComparison.Ordinal) ||
                     reason.StartsWith("mass-delete", StringComparison.Ordinal))
                    && pid <= 0 && string.IsNullOrEmpty(image))
                {
                    AppendLog(reason, 0, null, sampledPath, entropy, "warn-only:unattributed");
                    _log(string.Format("[ransom-guard] WARN-ONLY — unattributed signal ({0}); no writer and no hard signal, skipping kill + restore. sample={1}", reason, sampledPath));
                    return;
                }

                var proh = RansomGuardProHunt.TryConfirmWriterImage(image, _log);
                bool proHard = proh != null && proh.IsMalware;

                // Engine-wide safety gate for destructive actions.
                if (!string.IsNullOrEmpty(image))
                {
                    // Engine-confirmed malware is presented to the gate as EngineDetection,
                    // anything else as HeuristicGuess.
                    var gate = BrateLin.Engine.DestructiveActionGate.Evaluate(image,
                        BrateLin.Engine.DestructiveAction.Kill,
                        proHard ? BrateLin.Engine.ActionEvidence.EngineDetection : BrateLin.Engine.ActionEvidence.HeuristicGuess, null);
                    if (gate.Blocked)
                    {
                        AppendLog(reason, pid, image, sampledPath, entropy, "skipped-gate:" + gate.Reason);
                        _log(string.Format("[ransom-guard] SKIP (safety gate) reason={0} evidence={1} image={2}",
                            gate.Reason, proHard ? "engine" : "heuristic", image));
                        return;
                    }
                }
                // The gate, system-critical and own-binary checks all return before the
                // respond-once stamps, so a skipped event leaves no stamp behind.
                if (!string.IsNullOrEmpty(image) && ProtectionPolicy.IsSystemCritical(image))
                {
                    AppendLog(reason, pid, image, sampledPath, entropy, "skipped-system-critical"); _log(string.Format("[ransom-guard] SKIP system-critical image={0}", image)); return;
                }
                // Self-protection: never act on our own binaries.
                if (!string.IsNullOrEmpty(image) && IsOwnBinary(image))
                {
                    AppendLog(reason, pid, image, sampledPath, entropy, "skipped-own"); return;
                }

                // Respond-once: when the writer is not alive, repeats of the same episode
                // (same pid/image within 30s, same folder within 15s) are dropped. A live
                // writer is always handled.
                var now = DateTime.UtcNow;
                // Respond-once only filters when the writer is not alive; a live pid always goes
                // on to the kill path, so a process that survived a first kill is attacked again.
                if (!(pid > 0 && IsProcessAlive(pid)))
                {
                    if (pid > 0 && _respondedPids.TryGetValue(pid, out var pt) && (now - pt).TotalSeconds < 30) return;
                    if (!string.IsNullOrEmpty(image) && _respondedImages.TryGetValue(image, out var it) && (now - it).TotalSeconds < 30) return;
                    // Fully unattributed events are deduplicated per folder of the sampled file
                    // instead. The "dir::" prefix marks folder keys in the dictionary shared with
                    // image paths, and PruneResponded ages them out with the rest.
                    if (pid <= 0 && string.IsNullOrEmpty(image) && !string.IsNullOrEmpty(sampledPath))
                    {
                        string dir = TryDirOf(sampledPath);
                        if (dir != null) {
                            var dirKey = "dir::" + dir;
                            if (_respondedImages.TryGetValue(dirKey, out var dt) && (now - dt).TotalSeconds < 15) return;
                            _respondedImages[dirKey] = now; // prune with the rest of _respondedImages
                        }
                    }
                }
                // Stamps are written even when the writer is alive, so a repeat arriving after it
                // has died within 30s is dropped above.
                if (pid > 0) _respondedPids[pid] = now;
                if (!string.IsNullOrEmpty(image)) _respondedImages[image] = now;
                PruneResponded(now);

                var vendorLabel = "Ransom.Behavior.Detected";
                if (proh != null && proh.IsMalware && !string.IsNullOrEmpty(proh.Family))
                {
                    vendorLabel = proh.Family;
                    reason = reason + "+prohunt";
                }

                try { AntivirusCore.TelemetryUploader?.ReportRansomEvent(); } catch { }

                // Kernel block of the attributed writer, before the kills.
                if (pid > 0 || !string.IsNullOrEmpty(image))
                {
                    try {
                        // Block failures are swallowed so the kills below still run.
                        RansomKernelBlock.Block(pid, image, _log);
                    } catch { }
                }
                var killResult = new KillResult();
                try
                {
                    // Targeted kill first.
                    if (pid > 0)
                    {
                        string sum;
                        if (ProcessKiller.KillByPid(pid, out sum)) { killResult.Killed.Add(pid); if (!string.IsNullOrEmpty(sum)) killResult.Summary.Add(sum); }
                        else killResult.Resisted.Add(pid);
                    }
                    // Then every live instance of the image with its process tree; the image is
                    // registered with the relaunch sentinel.
                    if (!string.IsNullOrEmpty(image))
                    {
                        var byImage = ProcessKiller.KillTreeForFile(image);
                        if (byImage != null)
                        {
                            // Merges the by-image result without duplicating pids already killed
                            // by the targeted kill.
                            foreach (var kp in byImage.Killed) if (!killResult.Killed.Contains(kp)) killResult.Killed.Add(kp);
                            foreach (var kp in byImage.Resisted) if (!killResult.Resisted.Contains(kp)) killResult.Resisted.Add(kp);
                            if (byImage.Summary != null) foreach (var s in byImage.Summary) killResult.Summary.Add(s);
                        }
                        // The image is registered even when nothing was killed by image, so later
                        // re-spawns are still caught by the sentinel.
                        RegisterRansomImage(image);
                    }

                    // Fallback when nothing was killed: kill by image name and the current
                    // untrusted top writer, retrying up to 4 times.
                    if (killResult.Killed.Count == 0)
                    {
                        string imageName = null;
                        if (!string.IsNullOrEmpty(image))
                        {
                            try { imageName = Path.GetFileName(image); } catch { }
                        }
                        for (int ki = 0; ki < 4 && killResult.Killed.Count == 0; ki++)
                        {
                            if (!string.IsNullOrEmpty(imageName))
                            {
                                var bn = ProcessKiller.KillAllByImageName(imageName);
                                foreach (var kp in bn.Killed)
                                    if (!killResult.Killed.Contains(kp))
                                    {
                                        killResult.Killed.Add(kp);
                                        if (bn.Summary != null) foreach (var s in bn.Summary) killResult.Summary.Add(s);
                                    }
                            }
                            try
                            {
                                var wiScan = WriteRateSampler.Instance;
                                int wiPid; string wiImg; bool wiTrusted;
                                // Falls back to the heaviest writer of the last 15s, and only when
                                // the sampler's trusted flag is not set.
                                if (wiScan != null && wiScan.TryGetTopWriter(15000, out wiPid, out wiImg, out wiTrusted)
                                    && wiPid > 0 && !wiTrusted && ProcessKiller.KillByPid(wiPid, out var wiSum))
                                {
                                    if (!killResult.Killed.Contains(wiPid)) killResult.Killed.Add(wiPid);
                                    if (wiSum != null) killResult.Summary.Add(wiSum);
                                }
                            }
                            catch { }
                            if (killResult.Killed.Count == 0) System.Threading.Thread.Sleep(300);
                        }
                        if (killResult.Killed.Count > 0) _log(string.Format("[ransom-guard] fallback kill stopped {0} process(es) by name/live-writer", killResult.Killed.Count));
                    }
                }
                catch (Exception ex) { _log("[ransom-guard] kill threw: " + ex.Message); }

                // Quarantine the writer image so it cannot resume.
                string qState = "not-quarantined";
                // Quarantine needs the image on disk and its own gate decision for the Quarantine
                // action, separate from the kill gate.
                if (!string.IsNullOrEmpty(image) && File.Exists(image))
                {
                    bool proHard2 = proh != null && proh.IsMalware;
                    var qgate = BrateLin.Engine.DestructiveActionGate.Evaluate(image,
                        BrateLin.Engine.DestructiveAction.Quarantine,
                        proHard2 ? BrateLin.Engine.ActionEvidence.EngineDetection : BrateLin.Engine.ActionEvidence.HeuristicGuess, proh != null ? proh.Family : "Ransomware");
                    if (qgate.Blocked)
                    {
                        qState = "skipped-gate";
                        _log(string.Format("[ransom-guard] quarantine SKIP (safety gate) reason={0} image={1}", qgate.Reason, image));
                    }
                    else
                    {
                        try
                        {
                            var sr = new ScanResult(image, ScanVerdict.Infected, vendorLabel, null, "Ransomware");
                            // The kill summary is passed along with the quarantine call.
                            _quarantine?.Apply(sr, "quarantine", "ransom-guard", out qState, killResult != null ? killResult.Note() : null);
                        }
                        catch (Exception ex) { _log("[ransom-guard] quarantine threw: " + ex.Message); }
                    }
                }

                if (!string.IsNullOrEmpty(image))
                {
                    try { BrateLin.Engine.BadParentTracker.Track(image, vendorLabel); } catch { }
                }

                int restoredCount = 0;
                try
                {
                    var rc = AntivirusCore.RollbackCacheInstance;
                    if (rc != null)
                    {
                        // Restores changes from the 5 minutes before the response started; now was
                        // taken before the kills and quarantine ran.
                        var windowStart = now.AddMinutes(-5);
                        var r = RollbackRestore.Restore(rc, windowStart, new[] { sampledPath }, _log);
                        restoredCount = r != null ? r.Restored : 0;
                    }
                }
                catch (Exception ex) { _log("[ransom-guard] auto-restore threw: " + ex.Message); }

                // Wallpaper revert and ransom-note cleanup.
                bool wpRestored = false;
                int encLeft = 0;
                try { wpRestored = WallpaperGuard.Revert(_log); } catch { }
                try { RansomCleanup.RemoveNotes(_log); } catch { }
                try { encLeft = RansomCleanup.CountEncrypted(_log); } catch { }

                var result = "killed=" + (killResult != null ? killResult.Killed.Count : 0) +
                    " resisted=" + (killResult != null ? killResult.Resisted.Count : 0) + " quar=" + qState +
                    " restored=" + restoredCount;
                AppendLog(reason, pid, image, sampledPath, entropy, result);

                WriteEventJson(pid, image, reason, sampledPath, entropy, triggerLine, result, killResult, wpRestored, encLeft);
                EmitRansomEventLine(pid, image, reason, sampledPath, triggerLine, restoredCount);
                WriteRansomAlertSignal(pid, image, reason, sampledPath, triggerLine, wpRestored, encLeft);

                // Record the blocked ransomware into the detection history so it appears on
                // the threat timeline.
                try
                {
                    // Outcome priority: any kill wins, then a quarantine, otherwise "Blocked".
                    var dOutcome = ((killResult != null && killResult.Killed.Count > 0) ? "Killed + protected" : (qState == "quarantined" ? "Quarantined" : "Blocked"));
                    string dPath = !string.IsNullOrEmpty(image) ? image : (sampledPath ?? triggerLine);
                    BrateLin.Engine.Detections.Log("Ransom Guard", "Ransom.Behavior.Detected", "Ransomware", dPath, dOutcome);
                }
                catch { }
                try
                {
                    UserSessionAlert.WarnRansomIfNoTray("Endpoint Agent — Ransomware blocked",
                        "Endpoint Agent detected and stopped a ransomware attack.\n\nSome of your files may have been affected. Open Endpoint Agent to review the attack and restore your files.",
                        _log);
                }
                catch { }
                _log(string.Format("[ransom-guard] BLOCKED reason={0} pid={1} image={2} killed={3} quar={4}",
                    reason, pid, image ?? "?", killResult != null ? killResult.Killed.Count : 0, qState));
            }
            catch (Exception ex) { _log("[ransom-guard] Respond threw: " + ex.Message); }
        }

        /// <summary>
        /// Writes ransom-event.json (acting process, trigger line, outcome) after each block.
        /// An event without an image within 15s of the last rich event is skipped so it does
        /// not replace the rich card.
        /// </summary>
        private void WriteEventJson(int pid,
                                     string image,
                                     string reason,
                                     string sampledPath,
                                     double entropy,
                                     string triggerLine,
                                     string outcome,
                                     BrateLin.Engine.KillResult kr,
                                     bool wpRestored,
                                     int encLeft)
        {
            if (string.IsNullOrEmpty(_eventPath)) return;
            var nowUtc = DateTime.UtcNow;
            bool rich = !string.IsNullOrEmpty(image);
            // An event without an image within 15s of the last event with one is dropped so it
            // does not overwrite the richer card. Example: rich event at 0s, image-less one at 10s
            // is skipped, at 20s it is written.
            if (!rich && (nowUtc - _lastRichEventUtc).TotalSeconds < 15) return;   // keep the live rich card
            if (rich) _lastRichEventUtc = nowUtc;
            try
            {
                var sb = new System.Text.StringBuilder(512);
                sb.Append("{");
                sb.Append("\"eventTimeUtc\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\",");
                sb.Append("\"pid\":").Append(pid).Append(",");
                sb.Append("\"image\":\"").Append(JsonEscape(image)).Append("\",");
                sb.Append("\"reason\":\"").Append(JsonEscape(reason)).Append("\",");
                sb.Append("\"trigger\":\"").Append(JsonEscape(triggerLine)).Append("\",");
                sb.Append("\"hintPath\":\"").Append(JsonEscape(sampledPath)).Append("\",");
                sb.Append("\"entropy\":").Append(entropy.ToString("F2", CultureInfo.InvariantCulture)).Append(",");
                sb.Append("\"killedCount\":").Append(kr != null ? kr.Killed.Count : 0).Append(",");
                sb.Append("\"resistedCount\":").Append(kr != null ? kr.Resisted.Count : 0).Append(",");
                sb.Append("\"outcome\":\"").Append(JsonEscape(outcome)).Append("\",");
                sb.Append("\"wpRestore\":").Append(wpRestored ? "true" : "false").Append(",");
                sb.Append("\"encLeft\":").Append(encLeft).Append(",");
                sb.Append("\"dismissed\":false");
                sb.Append("}");
                // Atomic replace: write temp then move.
                string tmp = _eventPath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(_eventPath)) File.Delete(_eventPath);
                File.Move(tmp, _eventPath);
            }
            catch (Exception ex)
            {
                _log("[ransom-guard] event JSON write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends a "ransom-blocked" line to quarantine_log.jsonl in the data dir.
        /// </summary>
        private void EmitRansomEventLine(int pid, string image, string reason, string sampledPath, string triggerLine, int restored)
        {
            if (string.IsNullOrEmpty(_dataDir)) return;
            try
            {
                var qlog = Path.Combine(_dataDir, "quarantine_log.jsonl");
                var sb = new System.Text.StringBuilder(256);
                sb.Append("{\"type\":\"ransom-blocked\",");
                sb.Append("\"eventTimeUtc\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\",");
                sb.Append("\"pid\":").Append(pid).Append(",");
                sb.Append("\"image\":\"").Append(JsonEscape(image)).Append("\",");
                sb.Append("\"reason\":\"").Append(JsonEscape(reason)).Append("\",");
                sb.Append("\"trigger\":\"").Append(JsonEscape(triggerLine)).Append("\",");
                sb.Append("\"hintPath\":\"").Append(JsonEscape(sampledPath)).Append("\",");
                sb.Append("\"restored\":").Append(restored).Append("}");
                File.AppendAllText(qlog, sb.ToString() + Environment.NewLine);
            }
            catch (Exception ex) { _log("[ransom-guard] event tail-line failed: " + ex.Message); }
        }

        /// <summary>
        /// Writes ransom-alert.json after each block — a monotonic seq number plus
        /// the block's descriptive fields, for consumers that want a cursor-based
        /// alert channel (each block == one seq bump).
        /// </summary>
        private void WriteRansomAlertSignal(int pid, string image, string reason, string sampledPath, string triggerLine, bool wpRestored, int encLeft)
        {
            if (string.IsNullOrEmpty(_dataDir)) return;
            // Reads _lastRichEventUtc, which WriteEventJson has just updated, so this call must
            // stay after WriteEventJson in Respond.
            if (string.IsNullOrEmpty(image) && (DateTime.UtcNow - _lastRichEventUtc).TotalSeconds < 15) return;  // no metadata-free follow-on card to push
            try
            {
                var path = Path.Combine(_dataDir, "ransom-alert.json");
                // The sequence is seeded once from the existing file, so numbering continues
                // across restarts. Example: a file holding seq 41 makes the next alert 42; a
                // missing or unparsable file starts at 0 and the first alert is 1.
                if (_alertSeq < 0)
                {
                    long seedSeq = 0;
                    try
                    {
                        if (File.Exists(path))
                        {
                            var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path), "\"seq\"\\s*:\\s*(\\d+)");
                            if (m.Success) long.TryParse(m.Groups[1].Value, out seedSeq);
                        }
                    }
                    catch { }
                    _alertSeq = seedSeq;
                }
                _alertSeq++;
                var sb = new System.Text.StringBuilder(256);
                sb.Append("{\"seq\":").Append(_alertSeq).Append(",");
                sb.Append("\"eventTimeUtc\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\",");
                sb.Append("\"pid\":").Append(pid).Append(",");
                sb.Append("\"image\":\"").Append(JsonEscape(image)).Append("\",");
                sb.Append("\"reason\":\"").Append(JsonEscape(reason)).Append("\",");
                sb.Append("\"trigger\":\"").Append(JsonEscape(triggerLine)).Append("\",");
                sb.Append("\"hintPath\":\"").Append(JsonEscape(sampledPath)).Append("\",");
                sb.Append("\"wpRestore\":").Append(wpRestored ? "true" : "false").Append(",");
                sb.Append("\"encLeft\":").Append(encLeft).Append("}");
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                _log("[ransom-guard] alert signal write failed: " + ex.Message);
            }
        }

        private static string JsonEscape(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled first so the backslashes added before quotes are not doubled
            // again. Example: C:\a"b becomes C:\\a\"b. CR is removed and LF becomes a space so
            // each record stays on one line.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
        }

        private void AppendLog(string reason, int pid, string image, string sampledPath, double entropy, string outcome)
        {
            if (string.IsNullOrEmpty(_logPath)) return;
            try
            {
                // Tab-separated fields, one line per decision, including skips and warn-only
                // outcomes.
                var line = string.Format("{0}\treason={1}\tpid={2}\timage={3}\tsample={4}\tentropy={5:F2}\toutcome={6}",
                    DateTime.UtcNow.ToString("o"), reason ?? "", pid, image ?? "", sampledPath ?? "", entropy, outcome ?? "");
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch { /* logging is best-effort; never block protection */ }
        }

        /// <summary>
        /// True only for the agent's own binaries, by install-path fragment or image name.
        /// </summary>
        private static bool IsOwnBinary(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string l = path.ToLowerInvariant();
            // Matches by path fragment or file name only, case-insensitive.
            return l.Contains("\\misatro") || l.Contains("\\tqav\\")
                || l.EndsWith("\\tqam.exe") || l.EndsWith("\\ralvatra.exe") || l.EndsWith("\\tqmon.exe");
        }
    }
}
