/*
 * Keeps a disk copy of each eligible user file's earlier contents so the prior version can be
 * handed back after the file is overwritten. Two paths feed the same snapshot routine
 * (SnapOnePath): a periodic full walk of the user roots, and a debounced drain of paths queued
 * through OnFileChanged. Both run under one lock and reset a shared per-pass budget of safety
 * checks. Both back off while a scan is running, the driver has just blocked writes, or a trusted
 * writer is busy. Entries live in an in-memory map keyed by a hash of the path. After a pass that
 * map is trimmed by age to a byte cap and written as a JSON-Lines manifest, which Start reads back
 * before the first timer fires.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Linq;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Rollback Cache (user-data-loss prevention).
    //
    // What it does: snapshots the "before" version of user documents/media
    // so that a pre-ransom copy can be handed back.
    //
    // How it works:
    //   1. Every 20 minutes (first walk 3 s after start) walk the user roots:
    //      Documents / Desktop / Pictures / Videos / Music / Downloads
    //      (+ OneDrive at the same level) plus the extra data roots. Files
    //      reported through OnFileChanged are snapshotted after a short
    //      debounce. Copies go to
    //      <DataDir>\rollback\<sha256-of-source-path>.bak.
    //   2. Write a JSON-Lines manifest mapping original-path -> cache
    //      filename + metadata.
    //   3. Only files with known document/media/archive extensions are
    //      eligible.
    //   4. Cap total cache size at 500 MB; LRU evict oldest entries.
    //   5. Max file size cached = 100 MB (no point snapshotting a 2 GB
    //      raw video before an encryption).
    public sealed class RollbackCache : IDisposable
    {
        // ---- constants -------------------------------------------------

        // Safety-net full walk — the event-driven path below covers changes
        // between walks.
        private const int SafetyWalkMs        = 20 * 60 * 1000; // 20 minutes
        /// <summary>
        /// Fixed delay from the first queued path to the drain. Later events inside that window
        /// join the queue but do not push the timer back.
        /// </summary>
        private const int DrainDebounceMs     = 8 * 1000;        // coalesce event storms
        /// <summary>
        /// Queue size at which OnFileChanged stops queuing and asks for a full walk. SafeSweep and
        /// DrainDirty also use this value as the number of milliseconds to stay quiet after a
        /// minifilter block.
        /// </summary>
        private const int DrainCapPaths       = 20000;           // overflow → full walk
        /// <summary>
        /// How many never-seen paths per walk or drain get the extra up-front IsSafeToCache check
        /// in SnapOnePath.
        /// </summary>
        private const int EngineGateBudgetPerSweep = 60;         // per walk batch
        /// <summary>
        /// Minimum age of an existing snapshot before SnapOnePath looks at that path again.
        /// </summary>
        private const int SlidingWindowMs     = 15 * 60 * 1000; // 15 minutes
        private const long MaxTotalBytes      = 500L * 1024L * 1024L; // 500 MB
        /// <summary>
        /// Files of zero length or above this size are never copied.
        /// </summary>
        private const long MaxFileBytes       = 100L * 1024L * 1024L; // skip giant media

        // ---- instance state ---------------------------------------------
        private readonly Action<string> _log;
        /// <summary>
        /// Optional second log target for per-pass statistics; when null those messages go to the
        /// main log.
        /// </summary>
        public Action<string> DebugSink;

        /// <summary>
        /// Set by Start. Cache and manifest paths stay null until then, so SaveManifest is a no-op
        /// on a cache that never started.
        /// </summary>
        private string _cacheDir;
        private string _manifestPath;
        private Timer _sweeper;
        private Timer _drainTimer;
        /// <summary>
        /// Checked inside every loop and timer callback, so a pass already running stops soon after
        /// Stop.
        /// </summary>
        private volatile bool _stopped;
        /// <summary>
        /// Sum of OriginalBytes over the manifest entries. It is changed only through Interlocked
        /// because the walk, the drain and eviction all adjust it.
        /// </summary>
        private long _totalCachedBytes;
        /// <summary>
        /// 1 while a drain is pending on the timer. CompareExchange on it makes only the first of
        /// many events arm the timer.
        /// </summary>
        private int _drainScheduled;           // interlocked flag: drain already queued
        private volatile bool _fullWalkRequested;
        /// <summary>
        /// Reset to EngineGateBudgetPerSweep at the start of each walk or drain, and decremented
        /// once per unknown path.
        /// </summary>
        private int _gateBudgetLeft;           // engine-gate budget for the sweep in flight
        /// <summary>
        /// Set by EnumerateSnap when a scan or trusted burst appears. The root loop in SafeSweep
        /// then stops too.
        /// </summary>
        private volatile bool _abortSweep;     // scan/neutralize started → yield to it
        /// <summary>
        /// Set of queued paths (values unused). The case-insensitive comparer collapses repeated
        /// events for the same path into one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _dirty =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // Holds a per-source-path -> entry map so a Lookup at encryption time
        // is O(1) instead of scanning the directory.
        private readonly ConcurrentDictionary<string, ManifestEntry> _manifest =
            new ConcurrentDictionary<string, ManifestEntry>();

        /// <summary>
        /// Held by whichever of the walk or the drain is running. The other one skips or
        /// reschedules instead of blocking a timer thread.
        /// </summary>
        private readonly object _sweepLock = new object();
        /// <summary>
        /// Throttles the "sweep paused" messages to one every three minutes.
        /// </summary>
        private DateTime _lastBusySkipLogUtc = DateTime.MinValue;
        private DateTime _lastBurstLogUtc = DateTime.MinValue;

        /// <summary>
        /// True from a successful Start until Stop.
        /// </summary>
        public bool IsRunning { get { return _sweeper != null && !_stopped; } }
        public int EntryCount { get { return _manifest.Count; } }
        public long TotalBytes { get { return Interlocked.Read(ref _totalCachedBytes); } }

        public RollbackCache(Action<string> log)
        {
            // A null logger becomes a no-op delegate, so every _log call site can skip null
            // checks.
            _log = log ?? delegate { };
        }

        /// <summary>
        /// Order matters here: the directory must exist before the ACL change and manifest load.
        /// The total bytes are computed from the loaded manifest before any timer can add to them.
        /// </summary>
        public void Start(string dataDir)
        {
            // A second Start is ignored once the sweep timer exists. If Start threw before
            // creating it, a later Start retries everything.
            if (_sweeper != null) return;
            try
            {
                _cacheDir = Path.Combine(dataDir, "rollback");
                _manifestPath = Path.Combine(_cacheDir, "manifest.jsonl");
                if (!Directory.Exists(_cacheDir))
                    Directory.CreateDirectory(_cacheDir);
                // Best-effort; a failed icacls run does not stop the cache from arming.
                TryHardenAcl(_cacheDir);

                // Entries whose .bak file is gone are dropped during load, so the recomputed total
                // counts only files still on disk.
                LoadManifest();
                RecomputeTotalBytes();

                // Kick off the first walk 3 s after start (let UI + engine settle)
                _sweeper = new Timer(_ => SafeSweep(), null, TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(SafetyWalkMs));

                // Event-driven drain timer — armed by OnFileChanged, never auto-repeats
                _drainTimer = new Timer(_ =>
                {
                    // The drain timer fires once per arming. Errors are logged here so an
                    // exception never escapes onto the timer thread.
                    try { DrainDirty(); }
                    catch (Exception ex) { _log("[rollback] drain error: " + ex.Message); }
                }, null, Timeout.Infinite, Timeout.Infinite);

                _log("[rollback] cache armed — dir=" + _cacheDir +
                     " entries=" + _manifest.Count + " bytes=" + _totalCachedBytes);
            }
            catch (Exception ex) { _log("[rollback] start failed: " + ex.Message); }
        }

        /// <summary>
        /// Disposes both timers and discards queued paths without snapshotting them. It then writes
        /// the manifest one last time so entries made since the last pass survive a restart.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            try { if (_sweeper != null) _sweeper.Dispose(); } catch { }
            _sweeper = null;
            try { if (_drainTimer != null) _drainTimer.Dispose(); } catch { }
            _drainTimer = null;
            _dirty.Clear();
            try { SaveManifest(); } catch { }
        }

        public void Dispose()
        {
            Stop();
        }

        public IReadOnlyDictionary<string, ManifestEntry> Manifest { get { return _manifest; } }
        public string CacheDir { get { return _cacheDir; } }

        // Returns the cached snapshot if we have one for the given original
        // path.
        public ManifestEntry TryGet(string originalPath)
        {
            // A null or empty path returns null rather than hashing.
            if (string.IsNullOrEmpty(originalPath)) return null;
            ManifestEntry e;
            // Hashes the same trimmed, lower-cased form used when storing, so "C:\A\b.docx" and "
            // c:\a\B.DOCX" find the same entry. The snapshot itself is CachedFilename inside
            // CacheDir.
            string key = KeyForPath(originalPath);
            return _manifest.TryGetValue(key, out e) ? e : null;
        }

        // ---- sweep ------------------------------------------------------

        // Busy = a set ScanActiveFlag or the scan-running flag file in the
        // data directory.
        internal static bool ScanOrNeutralizeActive()
        {
            try
            {
                // Any exception while checking (for example an unreadable data directory) counts
                // as not busy.
                return BrateLin.Engine.ScanActiveFlag.IsSet()
                    || System.IO.File.Exists(System.IO.Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "scan-running.flag"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs on the sweep timer and after RequestFullWalk. It checks three guards in order: scan
        /// active, recent driver block, then the lock. It walks every root, trims to the cap, and
        /// saves the manifest even when nothing was copied.
        /// </summary>
        private void SafeSweep()
        {
            if (_stopped) return;
            // A busy skip leaves the timer untouched, so the next attempt is the next 20-minute
            // tick or a RequestFullWalk.
            if (ScanOrNeutralizeActive())
            {
                if ((DateTime.UtcNow - _lastBusySkipLogUtc).TotalMinutes >= 3)
                {
                    _lastBusySkipLogUtc = DateTime.UtcNow;
                    _log("[rollback] sweep paused — scan/neutralize in progress (will resume after)");
                }
                return;
            }
            // A recent minifilter block means an active burst on a protected
            // path — keep the disk free while it lasts.
            try
            {
                // TickCount is in milliseconds. A block 5000 ms ago gives sinceBlock=5000, which
                // is under 20000, so the walk is skipped. A negative difference counts as no
                // recent block.
                int sinceBlock = Environment.TickCount - Quarantine.LastMinifilterBlockTick;
                if (sinceBlock >= 0 && sinceBlock < DrainCapPaths)
                {
                    if ((DateTime.UtcNow - _lastBusySkipLogUtc).TotalMinutes >= 3)
                    {
                        _lastBusySkipLogUtc = DateTime.UtcNow;
                        _log("[rollback] sweep paused — driver blocking an active burst (detection still on; copies resume when quiet)");
                    }
                    return;
                }
            }
            catch { }
            // If the drain or a previous tick holds the lock, this tick is dropped rather than
            // queued.
            if (!Monitor.TryEnter(_sweepLock)) return; // previous tick still running
            try
            {
                // The full walk covers whatever a queue overflow asked for, so the request flag is
                // cleared up front.
                _fullWalkRequested = false; // walk IS the work being done now
                // Each walk starts with a fresh budget, so at most 60 unseen files per walk go
                // through the up-front check.
                _gateBudgetLeft = EngineGateBudgetPerSweep;
                _abortSweep = false;
                var sw = Stopwatch.StartNew();
                int scanned = 0, snapped = 0, refreshed = 0;
                long bytesSnapped = 0;

                // Roots are walked in UserRoots order; an abort stops before the next root is
                // started.
                foreach (string root in UserRoots())
                {
                    if (_stopped) break;
                    if (_abortSweep) break;
                    // Missing folders such as an absent OneDrive are skipped quietly. Errors in
                    // one root are logged and the next root still runs.
                    if (!Directory.Exists(root)) continue;
                    try { EnumerateSnap(root, ref scanned, ref snapped, ref refreshed, ref bytesSnapped); }
                    catch (Exception ex) { _log("[rollback] sweep " + root + " failed: " + ex.Message); }
                }
                if (_abortSweep)
                    _log("[rollback] sweep aborted mid-flight — scan/neutralize started (frees the disk)");

                // Evict if over cap
                if (Interlocked.Read(ref _totalCachedBytes) > MaxTotalBytes)
                    EvictLruUntilUnderCap();

                // Saved on every walk, not only when something changed, so CachedAtUtc touches
                // from unchanged files are persisted too.
                SaveManifest();
                sw.Stop();
                // A walk that copied nothing logs nothing.
                if (snapped > 0 || refreshed > 0)
                {
                    var dbg = DebugSink ?? _log;
                    dbg("[rollback] safety-walk done · scanned=" + scanned + " snapped=" + snapped + " refreshed=" + refreshed +
                        " bytes+=" + bytesSnapped + " total=" + _totalCachedBytes + " ms=" + sw.ElapsedMilliseconds);
                }
            }
            finally { Monitor.Exit(_sweepLock); }
        }

        // Walk one root and snapshot what qualifies; yields the moment a scan
        // or a trusted-tool burst starts.
        private void EnumerateSnap(string root, ref int scanned, ref int snapped, ref int refreshed, ref long bytesSnapped)
        {
            // Counts every file seen, eligible or not. A pass may stop early and leave the
            // remaining files for the next walk.
            foreach (var f in SafeEnumerateFiles(root))
            {
                if (_stopped || _abortSweep) return;
                scanned++;
                // The busy checks cost a file probe and a sampler query, so they run only every
                // 64th file (scanned = 64, 128, ...).
                if ((scanned & 63) == 0 && (ScanOrNeutralizeActive() || TrustedBurstActive()))
                {
                    _abortSweep = true;
                    return;
                }
                // Eligibility is checked inside SnapOnePath, so ineligible files still count
                // toward scanned and toward the 64-file probe rhythm.
                SnapOnePath(f, ref snapped, ref refreshed, ref bytesSnapped);
                // Bail early if cache blew past 1.15x cap mid-sweep
                if (Interlocked.Read(ref _totalCachedBytes) > MaxTotalBytes * 23 / 20) return;
            }
        }

        // Snapshot a single path if it qualifies. Shared by the safety walk
        // and the event-driven drain.
        private void SnapOnePath(string full, ref int snapped, ref int refreshed, ref long bytesSnapped)
        {
            // Checks run cheapest first: extension, brand-new-file test, existence and size, then
            // the manifest lookup. A copy is the last step.
            if (!IsEligible(full)) return;
            // A brand-new file has no earlier version worth keeping.
            if (RansomBehavior.V2Enabled && RansomBehavior.IsBrandNewCreate(full)) return;
            FileInfo fi;
            try { fi = new FileInfo(full); } catch { return; }
            if (!fi.Exists) return;
            // Both a zero-byte file and one over 100 MB are left uncached.
            if (fi.Length == 0 || fi.Length > MaxFileBytes) return;

            // Entries are keyed by the path hash, not the path, so Manifest lookups and .bak
            // filenames share one identifier.
            string key = KeyForPath(full);
            ManifestEntry existing;
            _manifest.TryGetValue(key, out existing);
            var now = DateTime.UtcNow;
            // Known path. Three outcomes: snapshot younger than 15 minutes, skip; older but mtime
            // unchanged, refresh CachedAtUtc only; mtime changed, copy again.
            if (existing != null)
            {
                // Within sliding window — skip
                if ((now - existing.CachedAtUtc).TotalMilliseconds < SlidingWindowMs) return;
                // File hasn't been written since our last snap — cheap mtime guard
                if (fi.LastWriteTimeUtc == existing.OriginalMtimeUtc)
                {
                    // Updating CachedAtUtc also moves the entry to the young end of the eviction
                    // order, and restarts its 15-minute window.
                    existing.CachedAtUtc = now; // touch TTL, don't drop backup coverage
                    return;
                }
                // File modified since — re-snap; an old .bak under another name
                // is deleted only after the new copy succeeded.
                ManifestEntry refresh;
                long ob;
                // SnapCopy already added the new length to the total, so the old length is
                // subtracted here. A 3 MB file grown to 5 MB nets +2 MB.
                if (SnapCopy(full, fi, key, out refresh, out ob))
                {
                    if (!string.Equals(existing.CachedFilename, refresh.CachedFilename, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(Path.Combine(_cacheDir, existing.CachedFilename)); } catch { }
                    }
                    // Runs only when the copy succeeded, so a refused or failed copy leaves both
                    // the entry and the byte count as they were.
                    Interlocked.Add(ref _totalCachedBytes, -existing.OriginalBytes);
                    _manifest[key] = refresh;
                    refreshed++;
                    bytesSnapped += ob;
                }
                // Copy refused — keep the older .bak.
                return;
            }
            // Unknown path: spend gate budget on a safety check before the
            // first snapshot.
            if (_gateBudgetLeft > 0)
            {
                // Budget is spent only on paths with no entry. After 60 of them in one pass, new
                // paths skip this check but still meet the one inside SnapCopy.
                _gateBudgetLeft--;
                // A refusal here leaves the path unrecorded, so a later pass evaluates it again.
                if (!RansomGuardProHunt.IsSafeToCache(full, _log, true)) return;
            }
            ManifestEntry fresh;
            long ob2;
            // A failed copy adds no entry, so the path counts as unknown again on the next pass.
            if (SnapCopy(full, fi, key, out fresh, out ob2))
            {
                _manifest[key] = fresh;
                snapped++;
                bytesSnapped += ob2;
            }
        }

        // ---- event-driven snapshotting ---------------------------------
        // OnFileChanged queues eligible paths and arms a debounce timer that
        // drains them; an overflowing queue requests a full walk instead.
        public void RequestFullWalk()
        {
            // Moves the next walk to 2 s from now; the 20-minute period resumes after it. Repeated
            // calls keep pushing it back to 2 s.
            if (_stopped) return;
            _fullWalkRequested = true;
            try { if (_sweeper != null) _sweeper.Change(2000, SafetyWalkMs); } catch { }
        }

        public void OnFileChanged(string path)
        {
            // Called per file event. Paths with other extensions are dropped before touching the
            // queue.
            if (_stopped || string.IsNullOrEmpty(path)) return;
            try
            {
                if (!IsEligible(path)) return;
                // At 20000 queued paths new events are not queued. A full walk will find those
                // files anyway.
                if (_dirty.Count >= DrainCapPaths)
                {
                    _fullWalkRequested = true;
                    RequestFullWalk();
                    return;
                }
                // Adding an already-queued path (in any letter case) just overwrites it, so a file
                // saved many times is copied at most once per drain.
                _dirty[path] = 0;
                // Only the caller that flips 0→1 arms the timer. If arming throws, the flag goes
                // back to 0 so a later event can try again.
                if (Interlocked.CompareExchange(ref _drainScheduled, 1, 0) == 0)
                {
                    try { if (_drainTimer != null) _drainTimer.Change(DrainDebounceMs, Timeout.Infinite); }
                    catch { Interlocked.Exchange(ref _drainScheduled, 0); }
                }
            }
            catch { }
        }

        // Snapshots the queued paths unless a scan, a recent driver block or
        // a trusted-tool burst is in progress — then the drain is pushed back.
        private void DrainDirty()
        {
            // Cleared first, so events that arrive while this drain runs can arm the next one.
            Interlocked.Exchange(ref _drainScheduled, 0);
            if (_stopped) return;
            // Every deferral re-arms for another 8 s while paths remain queued, so the queue waits
            // out the busy period instead of being lost.
            if (ScanOrNeutralizeActive()) { RescheduleDrainIfDirty(); return; }
            try
            {
                // The same 20000 ms post-block quiet window as SafeSweep.
                int sinceBlock = Environment.TickCount - Quarantine.LastMinifilterBlockTick;
                if (sinceBlock >= 0 && sinceBlock < DrainCapPaths)
                {
                    RescheduleDrainIfDirty();
                    return;
                }
            }
            catch { }
            // A trusted writer producing a burst defers the whole drain. The log is limited to one
            // line per three seconds.
            if (TrustedBurstActive())
            {
                try
                {
                    if ((DateTime.UtcNow - _lastBurstLogUtc).TotalSeconds > 3)
                    {
                        _lastBurstLogUtc = DateTime.UtcNow;
                        var d0 = DebugSink ?? _log;
                        d0("[rollback] trusted-burst active -> deferring snapshot (archiver/copy in progress; brand-new-file protection unaffected)");
                    }
                }
                catch { }
                RescheduleDrainIfDirty();
                return;
            }
            // When the walk holds the lock, the queue is left intact and retried after another
            // debounce.
            if (!Monitor.TryEnter(_sweepLock)) { RescheduleDrainIfDirty(); return; }
            try
            {
                // The drain gets its own 60-check budget, separate from any walk.
                _gateBudgetLeft = EngineGateBudgetPerSweep;
                int snapped = 0, refreshed = 0;
                long bytesSnapped = 0;
                long sw0 = Stopwatch.GetTimestamp();
                // Copies the current keys and removes exactly those. Paths queued during the
                // copies stay in the set for the next drain.
                var drained = new List<string>(_dirty.Keys);
                foreach (var k in drained)
                {
                    byte b;
                    _dirty.TryRemove(k, out b);
                }
                // Each path is attempted once per drain. An exception on one path is swallowed and
                // does not requeue it.
                foreach (var p in drained)
                {
                    if (_stopped) break;
                    try { SnapOnePath(p, ref snapped, ref refreshed, ref bytesSnapped); }
                    catch { }
                }
                // Unlike the walk, the manifest is saved here only when something was copied.
                if (Interlocked.Read(ref _totalCachedBytes) > MaxTotalBytes)
                    EvictLruUntilUnderCap();
                if (snapped > 0 || refreshed > 0)
                {
                    SaveManifest();
                    var dbg = DebugSink ?? _log;
                    double ms = (Stopwatch.GetTimestamp() - sw0) * 1000.0 / Stopwatch.Frequency;
                    dbg("[rollback] drain · snapped=" + snapped + " refreshed=" + refreshed +
                        " bytes+=" + bytesSnapped + " total=" + _totalCachedBytes + " ms=" + ms.ToString("F0"));
                }
            }
            finally { Monitor.Exit(_sweepLock); }
            // Re-arms when events arrived during this drain, since the earlier arming was consumed
            // at the top.
            RescheduleDrainIfDirty();
        }

        /// <summary>
        /// True only when the write-rate sampler exists, reports a top writer for the 6000
        /// argument, and flags that writer as trusted. Any failure reads as no burst.
        /// </summary>
        private static bool TrustedBurstActive()
        {
            try
            {
                var sampler = WriteRateSampler.Instance;
                if (sampler == null) return false;
                int pid;
                string writer;
                bool trusted;
                // The non-short-circuit & evaluates both operands. The result is true only when a
                // writer was found and marked trusted.
                return sampler.TryGetTopWriter(6000, out pid, out writer, out trusted) & trusted;
            }
            catch { return false; }
        }

        /// <summary>
        /// Arms the drain timer for another 8 s only if paths are queued and no drain is already
        /// pending.
        /// </summary>
        private void RescheduleDrainIfDirty()
        {
            if (_stopped || _dirty.Count == 0) return;
            if (Interlocked.CompareExchange(ref _drainScheduled, 1, 0) == 0)
            {
                try { if (_drainTimer != null) _drainTimer.Change(DrainDebounceMs, Timeout.Infinite); }
                catch { Interlocked.Exchange(ref _drainScheduled, 0); }
            }
        }

        /// <summary>
        /// Checks the gate, copies the file to &lt;key&gt;.bak, and builds the manifest entry. It
        /// returns false and adds nothing to the total if the gate refuses or any I/O step throws.
        /// </summary>
        private bool SnapCopy(string full, FileInfo fi, string key, out ManifestEntry entry, out long deltaBytes)
        {
            entry = null; deltaBytes = 0;
            // Gate check: never snapshot anything the gate refuses.
            if (!RansomGuardProHunt.IsSafeToCache(full, _log, false)) return false;
            try
            {
                // The target name depends only on the path hash, so each source path occupies one
                // slot and a refresh overwrites it.
                string outPath = Path.Combine(_cacheDir, key + ".bak");
                // Opening the source with Write and Delete sharing lets the copy proceed while
                // another process still has the file open for writing.
                using (var src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var dst = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    src.CopyTo(dst);
                // Size and mtime come from the FileInfo read before the copy, not from the bytes
                // copied. A refresh compares against this OriginalMtimeUtc.
                entry = new ManifestEntry
                {
                    Key = key,
                    OriginalPath = full,
                    OriginalBytes = fi.Length,
                    OriginalMtimeUtc = fi.LastWriteTimeUtc,
                    CachedAtUtc = DateTime.UtcNow,
                    CachedFilename = key + ".bak",
                };
                // The cap accounting uses the source length, not the size of the .bak on disk.
                Interlocked.Add(ref _totalCachedBytes, fi.Length);
                deltaBytes = fi.Length;
                return true;
            }
            catch { return false; }
        }

        // ---- LRU eviction ----------------------------------------------

        private void EvictLruUntilUnderCap()
        {
            // Sort by CachedAtUtc ascending; delete until under cap
            var entries = _manifest.Values.OrderBy(e => e.CachedAtUtc).ToList();
            // The oldest CachedAtUtc goes first. At 530 MB with oldest entries of 20 MB and 15 MB,
            // both go and the loop stops at 495 MB.
            int evicted = 0;
            foreach (var e in entries)
            {
                // The cap is rechecked before each removal, so eviction stops as soon as the total
                // is at or under 500 MB.
                if (Interlocked.Read(ref _totalCachedBytes) <= MaxTotalBytes) break;
                // A .bak that cannot be deleted still has its entry removed and its bytes
                // subtracted.
                try { File.Delete(Path.Combine(_cacheDir, e.CachedFilename)); }
                catch { }
                ManifestEntry removed;
                // TryRemove succeeds only once per key, so a concurrent removal cannot subtract
                // the same bytes twice.
                if (_manifest.TryRemove(e.Key, out removed))
                {
                    Interlocked.Add(ref _totalCachedBytes, -e.OriginalBytes);
                    evicted++;
                }
            }
            if (evicted > 0)
            {
                var dbg = DebugSink ?? _log;
                dbg("[rollback] LRU evicted " + evicted + " entries, total now " + _totalCachedBytes);
            }
        }

        // ---- manifest persistence --------------------------------------

        private void SaveManifest()
        {
            // Before Start has set the paths there is nothing to write to.
            if (string.IsNullOrEmpty(_manifestPath)) return;
            try
            {
                // The whole manifest is written to a temporary file first. The live one is
                // replaced only after every line is written, so an exception mid-write leaves the
                // previous manifest in place.
                string tmp = _manifestPath + ".tmp";
                using (var w = new StreamWriter(tmp, false, Encoding.UTF8))
                {
                    foreach (var e in _manifest.Values)
                    {
                        // Hand-rolled JSON for a flat record (path strings need
                        // escaping of \ and ").
                        var sb = new StringBuilder();
                        sb.Append('{');
                        sb.Append("\"k\":\"").Append(Esc(e.Key)).Append("\",");
                        sb.Append("\"p\":\"").Append(Esc(e.OriginalPath)).Append("\",");
                        sb.Append("\"s\":").Append(e.OriginalBytes).Append(',');
                        sb.Append("\"m\":\"").Append(e.OriginalMtimeUtc.ToString("o")).Append("\",");
                        sb.Append("\"c\":\"").Append(e.CachedAtUtc.ToString("o")).Append("\",");
                        sb.Append("\"f\":\"").Append(Esc(e.CachedFilename)).Append("\"");
                        sb.Append('}');
                        w.WriteLine(sb.ToString());
                    }
                }
                // File.Move will not overwrite, so the old manifest is deleted just before the
                // rename.
                if (File.Exists(_manifestPath)) File.Delete(_manifestPath);
                File.Move(tmp, _manifestPath);
            }
            catch (Exception ex) { _log("[rollback] manifest save failed: " + ex.Message); }
        }

        /// <summary>
        /// Fills the map from disk, skipping blank lines, unparseable lines and entries whose .bak
        /// is missing. A later line with the same key replaces an earlier one.
        /// </summary>
        private void LoadManifest()
        {
            if (!File.Exists(_manifestPath)) return;
            try
            {
                // One exception anywhere (such as an unreadable file) abandons the rest of the
                // load, keeping what was read so far.
                foreach (var line in File.ReadAllLines(_manifestPath))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var e = ParseManifestLine(line);
                    if (e == null) continue;
                    // Skip if cached file disappeared
                    if (!File.Exists(Path.Combine(_cacheDir, e.CachedFilename))) continue;
                    // Entries are keyed by the stored k value, as written by SaveManifest, not by
                    // re-hashing p.
                    _manifest[e.Key] = e;
                }
            }
            catch (Exception ex) { _log("[rollback] manifest load failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads one manifest line with Field. Unparseable size or dates stay at 0 and
        /// DateTime.MinValue, so such an entry counts as old for the sliding window and for
        /// eviction order.
        /// </summary>
        private static ManifestEntry ParseManifestLine(string line)
        {
            try
            {
                var e = new ManifestEntry
                {
                    Key = Field(line, "k"),
                    OriginalPath = Field(line, "p"),
                    CachedFilename = Field(line, "f"),
                };
                long sz;
                if (long.TryParse(Field(line, "s"), out sz)) e.OriginalBytes = sz;
                DateTime dt;
                if (DateTime.TryParse(Field(line, "m"), null, DateTimeStyles.RoundtripKind, out dt)) e.OriginalMtimeUtc = dt;
                if (DateTime.TryParse(Field(line, "c"), null, DateTimeStyles.RoundtripKind, out dt)) e.CachedAtUtc = dt;
                // Key and original path are required; the size and date fields are optional.
                if (string.IsNullOrEmpty(e.Key) || string.IsNullOrEmpty(e.OriginalPath)) return null;
                return e;
            }
            catch { return null; }
        }

        /// <summary>
        /// Rebuilds the running total from the loaded entries.
        /// </summary>
        private void RecomputeTotalBytes()
        {
            // Called only at Start before the Timer is armed.
            long total = 0;
            // Sums OriginalBytes (source sizes at copy time), matching what SnapCopy and eviction
            // add and subtract.
            foreach (var entry in _manifest.Values) total += entry.OriginalBytes;
            Interlocked.Exchange(ref _totalCachedBytes, total);
        }

        // ---- helpers ---------------------------------------------------

        // Manual walk with per-directory catches and reparse-point skip, so
        // one unreadable subdirectory doesn't abort the whole enumeration.
        private static IEnumerable<string> SafeEnumerateFiles(string root)
        {
            // Depth-first walk on an explicit stack. Each directory's files are yielded before its
            // subdirectories are pushed, and the lazy iterator stops the walk when the caller
            // stops reading.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                // A directory that cannot be listed yields nothing, but its subdirectories are
                // still tried.
                string dir = stack.Pop();
                string[] files = null;
                try { files = Directory.GetFiles(dir); }
                catch { }
                if (files != null)
                    for (int i = 0; i < files.Length; i++)
                        yield return files[i];
                string[] subs = null;
                try { subs = Directory.GetDirectories(dir); }
                catch { }
                if (subs != null)
                {
                    foreach (var sub in subs)
                    {
                        try
                        {
                            // Junctions and symbolic links are not followed, so a link back up the
                            // tree cannot loop the walk. A subdirectory whose attributes cannot be
                            // read is skipped.
                            if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch { continue; }
                        stack.Push(sub);
                    }
                }
            }
        }

        // Per-profile user folders from UserProfiles.Roots(), then the extra
        // data roots.
        private static IEnumerable<string> UserRoots()
        {
            // Yields seven folder names under every non-empty profile home without checking they
            // exist; SafeSweep skips missing ones. Extra roots come after all profiles.
            foreach (var home in UserProfiles.Roots())
                if (!string.IsNullOrEmpty(home))
                    foreach (var sub in new[] { "Documents", "Desktop", "Pictures", "Videos", "Music", "Downloads", "OneDrive" })
                        yield return Path.Combine(home, sub);
            foreach (var r in RansomDataRoots.ExtraRoots()) yield return r;
        }

        /// <summary>
        /// Matches on the final extension only, lower-cased: "Report.DOCX" matches ".docx",
        /// "archive.tar.gz" is tested as ".gz", and a name with no extension is never eligible.
        /// </summary>
        internal static bool IsEligible(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            // Linear scan over the extension list below.
            var low = ext.ToLowerInvariant();
            for (int i = 0; i < EligibleExtensions.Length; i++)
                if (EligibleExtensions[i] == low) return true;
            return false;
        }

        private static string KeyForPath(string full)
        {
            // Normalise case so re-saves of "C:\Foo\Bar.docx" and
            // "c:\foo\bar.docx" hit the same slot.
            string n = full.Trim().ToLowerInvariant();
            // SHA-256 of the UTF-8 bytes gives 32 bytes, written as 64 lowercase hex characters.
            // That string is both the manifest key and the .bak base name.
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(n));
                var sb = new StringBuilder(bytes.Length * 2);
                for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Escapes only backslash and double quote, the two characters Field's quoted branch
        /// undoes. "C:\a" is stored as "C:\\a".
        /// </summary>
        private static string Esc(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Finds the first "key": in the line and returns its value. For a quoted value it reads to
        /// the closing quote, taking the character after each backslash literally. For a bare value
        /// such as "s":123, it reads to the next comma or closing brace. A missing key returns an
        /// empty string.
        /// </summary>
        private static string Field(string line, string key)
        {
            // crude single-pass JSON field read
            string needle = "\"" + key + "\":";
            int i = line.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return "";
            i += needle.Length;
            // Skips spaces and the opening quote after the colon.
            for (; i < line.Length && (line[i] == ' ' || line[i] == '"'); i++) ;
            var sb = new StringBuilder();
            // A quote just before the first value character marks the value as quoted. For "s":123
            // that character is the colon, so the number is read unquoted.
            bool quoted = i > 0 && line[i - 1] == '"';
            for (; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '\\' && i + 1 < line.Length) { sb.Append(line[i + 1]); i++; continue; }
                    if (c == '"') break;
                }
                else
                {
                    if (c == ',' || c == '}') break;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs icacls on the cache directory, removing inherited permissions and granting full
        /// control only to SYSTEM and the built-in Administrators group (SID S-1-5-32-544),
        /// recursively. Any failure is ignored.
        /// </summary>
        private static void TryHardenAcl(string dir)
        {
            try
            {
                // inheritance:r + SYSTEM:F + Administrators:F on the rollback
                // root and all children.
                var psi = new ProcessStartInfo
                {
                    FileName = "icacls.exe",
                    Arguments = "\"" + dir + "\" /inheritance:r /grant:r SYSTEM:F *S-1-5-32-544:F /T /C /Q",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // Both output streams are redirected and read asynchronously, so the child cannot
                // block on a full pipe while this waits.
                using (var p = Process.Start(psi))
                if (p != null)
                {
                    // Capture both streams + WaitForExit + 500 ms drain.
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    var errTask = p.StandardError.ReadToEndAsync();
                    // Waits up to 3 s, kills icacls if it is still running, then allows up to 500
                    // ms each for the output readers.
                    if (!p.WaitForExit(3000)) { try { p.Kill(); } catch { } }
                    try { outTask.Wait(500); } catch { }
                    try { errTask.Wait(500); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every entry is lower-case with a leading dot, matching what IsEligible compares against.
        /// </summary>
        private static readonly string[] EligibleExtensions = new[]
        {
            // documents + office
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf",
            ".rtf", ".odt", ".ods", ".txt", ".csv", ".md", ".log",
            // media
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".raw", ".heic",
            ".mp3", ".wav", ".flac", ".m4a", ".ogg", ".mp4", ".mov", ".avi", ".mkv", ".wmv",
            // archives + design + misc user data
            ".zip", ".7z", ".rar", ".psd", ".ai", ".indd", ".sql", ".db", ".sqlite",
            ".json", ".xml", ".yaml", ".yml", ".key", ".pem", ".pfx", ".p12", ".crt", ".cer",
        };

        /// <summary>
        /// One snapshot record, held in the manifest map and written as one JSON line by
        /// SaveManifest.
        /// </summary>
        public sealed class ManifestEntry
        {
            public string Key;
            public string OriginalPath;
            /// <summary>
            /// Source size at copy time; the running total and eviction both add and subtract this
            /// value.
            /// </summary>
            public long OriginalBytes;
            public DateTime OriginalMtimeUtc;
            /// <summary>
            /// Drives both the 15-minute skip window and the eviction order; it is refreshed when
            /// an unchanged file is touched.
            /// </summary>
            public DateTime CachedAtUtc;
            public string CachedFilename;
        }
    }
}
