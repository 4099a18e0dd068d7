/*
 * Watches for new processes through WMI creation events and sweeps processes that are already
 * running, resolving each one's image path and passing it through ScanProcess. ScanProcess applies
 * exclusions and a per-image rate limit, then kills known-bad relaunches, scans the image file,
 * optionally scans private executable memory, and queues a loaded-module scan on the thread pool.
 * Detections are killed, quarantined or cured, and suspicious cases are only alerted. A clean-file
 * cache, a signed-module set, per-image respawn guards and alert dedup sets are shared across
 * threads under one lock. The clean cache is persisted with a signature-database tag so that
 * changed signatures invalidate it. Start loads that cache before any scanning begins, and Stop
 * saves it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;

namespace BrateLin.Engine
{
    /// <summary>
    /// Owns a WMI watcher and a heartbeat timer that live from Start to Stop; Dispose simply calls
    /// Stop.
    /// </summary>
    public sealed class ProcessMonitor : IDisposable
    {
        private readonly TQScanEngine _engine;
        private readonly Quarantine _quar;
        private readonly PublisherGuard _guard;
        /// <summary>
        /// Guards _cache, _signed, _procGuard and _alerted; _noFileSeen uses its own lock instead.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Maps an image path to the size and last-write ticks it had when it scanned clean. A
        /// matching entry lets a rescan be skipped, and any change to size or time forces a new
        /// scan.
        /// </summary>
        private readonly Dictionary<string, Entry> _cache = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys have the form path|length|ticks, so a rewritten file gets its signature checked
        /// again.
        /// </summary>
        private readonly HashSet<string> _signed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Guard> _procGuard = new Dictionary<string, Guard>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Within this many seconds of the last allowed scan, a relaunch of the same image path is
        /// skipped and counted as cooldown.
        /// </summary>
        private const int ProcCooldownSec = 60;
        /// <summary>
        /// Once an image path has this many kills recorded, it is suppressed and skipped by every
        /// later ScanProcess call until the guard map is cleared.
        /// </summary>
        private const int KillThreshold = 3;
        /// <summary>
        /// Each tracking collection is emptied completely when it reaches this size, rather than
        /// evicting single entries, so everything in it is scanned or alerted again afterwards.
        /// </summary>
        private const int MaxTrack = 8000;
        // telemetry counters
        private int _cSeen, _cScanned, _cHits, _cAlerts;
        private int _cCooldown, _cSuppress, _cResolveFail;
        /// <summary>
        /// Value of _cSeen at the last heartbeat that logged, used so that idle periods produce no
        /// log lines.
        /// </summary>
        private int _lastHbSeen;
        private readonly Action<string> _log;
        /// <summary>
        /// Size and last-write ticks of the signature database. It heads the saved cache, so a
        /// cache written under other signatures is rejected.
        /// </summary>
        private string _vdbTag = "";
        private Timer _heartbeat;
        private BrateLinSettings _settings;
        private string _scanCfg;
        /// <summary>
        /// Built with BuildScanConfig(true, true) and used only for images under IsProcDropZone
        /// paths; it falls back to _scanCfg.
        /// </summary>
        private string _scanCfgDeep; // for drop-zone paths
        /// <summary>
        /// Paths that already raised a heuristic alert, so each path alerts once per tracking
        /// window.
        /// </summary>
        private readonly HashSet<string> _alerted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _cachePath;
        private string _cacheLegacyPath;
        private ManagementEventWatcher _watcher;
        /// <summary>
        /// Read without the lock by the watcher callback, the baseline thread and thread-pool
        /// module scans, so Stop can make each of them bail out.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Receives the scan result, an optional note, and a state string such as "killed",
        /// "reboot", "cured" or the state returned by quarantine.
        /// </summary>
        public Action<Engine.ScanResult, string, string> OnDetection;
        public Action<string> DebugSink;

        private readonly HashSet<string> _noFileSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ProcessMonitor(TQScanEngine engine, Quarantine quar, PublisherGuard guard, Action<string> log)
        {
            // A null log is replaced by a no-op delegate, so every later _log call can skip a null
            // check.
            _engine = engine; _quar = quar; _guard = guard; _log = log ?? delegate { };
        }

        public void Start(BrateLinSettings settings, string scanCfg, string vdbPath)
        {
            // A second Start while running does nothing; after Stop clears the flag, Start builds
            // a new watcher and timer.
            if (_running) return;
            _running = true;
            _settings = settings; _scanCfg = scanCfg;
            // If settings are null or building the deep config throws, drop-zone images get the
            // normal config.
            try { _scanCfgDeep = settings != null ? settings.BuildScanConfig(true, true) : scanCfg; }
            catch { _scanCfgDeep = scanCfg; }
            // The tag must be set before LoadCache, because LoadCache compares the cache header
            // against it.
            _vdbTag = VdbTag(vdbPath);
            _cachePath = Path.Combine(BrateLinSettings.DataDir, "engine", "proc-cache.bin");
            _cacheLegacyPath = Path.Combine(BrateLinSettings.DataDir, "engine", "proc-cache.txt");
            // The cache loads synchronously, so the baseline sweep that follows can already skip
            // unchanged clean images.
            LoadCache();
            // The baseline sweep runs on a below-normal background thread, so Start returns at
            // once and the thread does not keep the process alive.
            new Thread(() => { try { ScanAllRunning("real-time enabled"); } catch (Exception ex) { _log("[proc] baseline error: " + ex.Message); } })
            { IsBackground = true, Name = "TQ-ProcBaseline", Priority = ThreadPriority.BelowNormal }.Start();
            // A process launched during the baseline can reach ScanProcess twice, but GuardSkip
            // turns the second call within 60 seconds into a cooldown skip.
            StartWatcher();
            // First fires after 300000 ms and then every 300000 ms; exceptions inside Heartbeat
            // are swallowed so the timer keeps running.
            _heartbeat = new Timer(delegate { try { Heartbeat(); } catch { } }, null, 300000, 300000); // every 5 min, only if counters changed
        }

        public void UpdateSettings(BrateLinSettings settings, string scanCfg)
        {
            // A null settings object or an empty config string keeps the previous value, while the
            // deep config is always rebuilt from the current settings.
            if (settings != null) _settings = settings;
            if (!string.IsNullOrEmpty(scanCfg)) _scanCfg = scanCfg;
            try { if (_settings != null) _scanCfgDeep = _settings.BuildScanConfig(true, true); } catch { }
        }

        private static bool IsProcDropZone(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string p = path.ToLowerInvariant();
            return p.Contains("\\downloads\\") || p.Contains("\\desktop\\") || p.Contains("\\appdata\\local\\temp\\")
                || p.Contains("\\windows\\temp\\") || p.Contains("\\appdata\\roaming\\");
        }

        public void Stop()
        {
            if (!_running) return;
            // The flag is cleared first, so callbacks, module scans and the baseline loop stop
            // before the resources are torn down.
            _running = false;
            try { if (_heartbeat != null) _heartbeat.Dispose(); } catch { }
            _heartbeat = null;
            // The handler is detached before Stop and Dispose, so no event arriving late reaches
            // OnProc through this watcher.
            try { if (_watcher != null) { _watcher.EventArrived -= OnProc; _watcher.Stop(); _watcher.Dispose(); } } catch { }
            _watcher = null;
            // The final summary is written only if at least one process was seen.
            if (_cSeen > 0) (DebugSink ?? _log)(Summary("final breakdown"));
            SaveCache();
        }

        private void ScanAllRunning(string reason)
        {
            _log("[proc] process scan (" + reason + ") ...");
            int total = 0, threats = 0;
            Process[] procs;
            // If enumeration fails, the sweep returns without logging totals or saving the cache.
            try { procs = Process.GetProcesses(); } catch { return; }
            foreach (Process p in procs)
            {
                if (!_running) break;
                // enumeration already gave us the PID: resolve the image WITHOUT opening the process
                int pid = p.Id; try { p.Dispose(); } catch { }
                string path = null; try { path = ProcessKiller.ImagePathForPid(pid); } catch { }
                // Unresolvable processes are counted as resolve failures and excluded from the
                // total.
                if (string.IsNullOrEmpty(path)) { Interlocked.Increment(ref _cResolveFail); continue; } // system idle / access denied
                if (ScanProcess(pid, path)) threats++;
                total++;
                // (total & 7) == 0 at totals of 8, 16, 24 and so on, so 200 scanned processes
                // cause 25 pauses of 5 ms each.
                if ((total & 7) == 0) { try { Thread.Sleep(5); } catch { } }
            }
            _log("[proc] scanned " + total + " process(es), " + threats + " threat(s).");
            SaveCache();
        }

        /// <summary>
        /// Unlike ScanAllRunning, this sweep ignores _running, catches errors for each process,
        /// does not count resolve failures, and returns the threat count. It needs _settings from
        /// Start, and images scanned less than 60 seconds earlier are skipped by GuardSkip and are
        /// not counted.
        /// </summary>
        public int ScanRunningNow(string reason)
        {
            if (_settings == null) { _log("[proc] active-threat sweep skipped — process guard not initialised"); return 0; }
            _log("[proc] pre-scan active-threat sweep (" + reason + ") ...");
            int total = 0, threats = 0;
            Process[] procs;
            try { procs = Process.GetProcesses(); } catch { return 0; }
            foreach (Process p in procs)
            {
                int pid = p.Id; try { p.Dispose(); } catch { }
                string path = null; try { path = ProcessKiller.ImagePathForPid(pid); } catch { }
                if (string.IsNullOrEmpty(path)) continue;
                try { if (ScanProcess(pid, path)) threats++; } catch { }
                total++;
            }
            _log("[proc] pre-scan sweep: " + total + " process(es), " + threats + " active threat(s) stopped.");
            try { SaveCache(); } catch { }
            return threats;
        }

        /// <summary>
        /// Returns true only when this call itself handled a threat through the bad-parent,
        /// image-file or memory path. Module hits arrive later on the thread pool, and alerts do
        /// not count, so OnProc runs parent handling only for the first three.
        /// </summary>
        private bool ScanProcess(int pid, string path)
        {
            Interlocked.Increment(ref _cSeen);
            // Exclusions come before GuardSkip, so excluded paths never create guard entries.
            if (_settings != null && _settings.IsExcluded(path)) return false;
            // GuardSkip also stamps the time of each scan it lets through, which starts the next
            // cooldown window.
            if (GuardSkip(path)) return false;   // rate-limited or hard-suppressed respawner

            // Known-bad process seen before (re-launched).
            BadParentTracker.Entry bad;
            // A path already marked bad is killed by pid without rescanning its file; if the kill
            // fails or throws, the normal scan below still runs.
            if (BadParentTracker.IsBad(path, out bad))
            {
                try
                {
                    string kst;
                    if (ProcessKiller.KillByPid(pid, out kst))
                    {
                        Interlocked.Increment(ref _cHits);
                        BadParentTracker.Track(path, bad.MalwareName);
                        // The strike number shown is the stored KillCount plus one, read before
                        // Track is called.
                        _log("[bad-parent] known-bad process re-launched: " + path + " (pid " + pid + ") — auto-killed (last seen " + bad.LastSeenUtc.ToString("u") + ", strike #" + (bad.KillCount+1) + ", first flagged as " + (bad.MalwareName ?? "?") + ")");
                        try
                        {
                            var sr = new ScanResult(path, ScanVerdict.Infected, bad.MalwareName ?? "BadParent", null, "Trojan");
                            // This always uses the "quarantine" action, whatever RealtimeAction is
                            // set to.
                            string en; _quar.Apply(sr, "quarantine", "bad-parent", out en, kst, null);
                        }
                        catch { }
                        // The detection event fires even if quarantine threw, because the
                        // quarantine call sits in its own try.
                        var pdet = new ScanResult(path, ScanVerdict.Infected, bad.MalwareName ?? "BadParent", null, "Trojan");
                        OnDetection?.Invoke(pdet, (string)null, "killed");
                        try { if (MalwareRemovalBurst.IsSystemNameImpersonator(path)) MalwareRemovalBurst.Trigger(bad.MalwareName ?? "Trojan", path, _quar, _log); } catch { }
                        return true;
                    }
                }
                catch (Exception ex) { _log("[bad-parent] fast-path kill failed for " + path + ": " + ex.Message); }
            }

            // ScanImageFile returns true in both its quarantine and system-file branches, so in
            // either case the exact pid is also killed when KillRunningMalware is on, or when
            // settings are null.
            if (ScanImageFile(path)) { if (_settings == null || _settings.KillRunningMalware) { try { string kst; ProcessKiller.KillByPid(pid, out kst); } catch { } } Interlocked.Increment(ref _cHits); return true; }

            if (_settings != null && _settings.ScanProcessMemory)
            {
                // The memory scan uses the normal config, not the drop-zone config.
                string memThreat = ProcessMemoryScanner.ScanPrivateExec(pid, _engine, _scanCfg, _log);
                if (!string.IsNullOrEmpty(memThreat))
                {
                    bool killedTree = false; string killNote = null;
                    // A tree kill by file path is tried first; a pid force-kill follows only if
                    // nothing died and the host passes IsForceKillableHost.
                    try { KillResult krm = ProcessKiller.KillTreeForFile(path); killedTree = krm.AnyKilled; if (killedTree) killNote = krm.Note(); }
                    catch { }
                    if (!killedTree && ProcessKiller.IsForceKillableHost(path))
                    {
                        try { string fk; if (ProcessKiller.KillByPidForce(pid, out fk)) { killedTree = true; killNote = (killNote == null ? "" : killNote + " ") + "force-killed " + fk; } } catch { }
                    }
                    // A failed kill yields state "reboot" and sets the reboot flag, since the
                    // injected memory stays live until the host ends.
                    string memState = killedTree ? "killed" : "reboot";
                    if (!killedTree) { try { RebootFlag.Set(memThreat + " (in-memory)"); } catch { } }
                    _quar.LogMemoryKill(memThreat + " (in-memory)", path, killNote, memState);
                    OnDetection?.Invoke(new ScanResult(path, ScanVerdict.Infected, memThreat + " (in-memory)", null, "Fileless"), (string)null, memState);
                    _log(killedTree
                        ? "[proc] IN-MEMORY THREAT " + memThreat + " in " + path + " (pid " + pid + ") -> process terminated"
                        : "[proc] IN-MEMORY THREAT " + memThreat + " in " + path + " (pid " + pid + ") -> could NOT terminate (protected/critical host); reboot recommended to clear injected memory");
                    Interlocked.Increment(ref _cHits);
                    return true;
                }
            }

            // Queued, not awaited, so a module hit never changes this method's return value.
            if (_settings != null && _settings.ScanModules) QueueModuleScan(pid, path);
            // Both alert checks run only for images that produced no threat above.
            NoFileDropperAlert(pid, path);
            HeuristicAlert(pid, path);
            return false;
        }

        private void Heartbeat()
        {
            // For example, if _cSeen was 120 at the last beat and is still 120, nothing is logged.
            if (_cSeen == _lastHbSeen) return; // nothing happened since last beat → no noise
            _lastHbSeen = _cSeen;
            (DebugSink ?? _log)(Summary("heartbeat"));
        }

        private string Summary(string tag)
        {
            // suppressed is the sum of cooldown skips and hard-suppression skips, which are then
            // listed separately.
            return "[proc] " + tag + ": seen=" + _cSeen + " scanned=" + _cScanned + " hits=" + _cHits + " alerts=" + _cAlerts
                 + " suppressed=" + (_cCooldown + _cSuppress)
                 + "  (cooldown=" + _cCooldown + " hard=" + _cSuppress + " resolve-fail=" + _cResolveFail + ")";
        }

        /// <summary>
        /// Alert-only. No kill or quarantine happens, and each path alerts once until _alerted is
        /// cleared.
        /// </summary>
        private void HeuristicAlert(int pid, string path)
        {
            try
            {
                string why = SuspiciousProcessHeuristics.Analyze(path);
                if (why == null) return;
                // The ignore check runs before dedup, so ignored paths never take a slot in
                // _alerted.
                if (SuspiciousReview.IsIgnored(path)) return;
                lock (_gate)
                {
                    // Clearing at the cap lets previously alerted paths alert again.
                    if (_alerted.Count >= MaxTrack) _alerted.Clear();
                    if (!_alerted.Add(path)) return;
                }
                Interlocked.Increment(ref _cAlerts);
                _quar.LogAlert("Heuristic.SuspiciousProcess", path, "Suspicious");
                try { Detections.Log("Process Guard", "Suspicious process — " + why, "Suspicious", path, "review"); } catch { }
                _log("[proc] SUSPICIOUS (alert-only) pid " + pid + " " + path + " — " + why);
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a missing file, a cache hit or a scan error, so null means there is
        /// nothing to act on, not that the file is clean. Only Clean verdicts are cached, so
        /// infected images are rescanned on every allowed launch.
        /// </summary>
        private ScanResult ScanFileCached(string path)
        {
            try
            {
                FileInfo fi;
                try { fi = new FileInfo(path); if (!fi.Exists) return null; }
                catch { return null; }
                long size = fi.Length; long mtime = fi.LastWriteTimeUtc.Ticks;
                lock (_gate)
                {
                    Entry e;
                    // Example: an entry holds 1024 bytes at tick T. If the file is rewritten at
                    // the same size with a new tick, the times differ and the file is scanned
                    // again.
                    if (_cache.TryGetValue(path, out e) && e.Size == size && e.Mtime == mtime)
                        return null;
                }
                // The lock is released before the engine call, so a slow scan does not block other
                // threads using _gate.
                Interlocked.Increment(ref _cScanned);
                string cfg = (_scanCfgDeep != null && IsProcDropZone(path)) ? _scanCfgDeep : _scanCfg;
                ScanResult r = _engine.ScanFile(path, cfg);
                if (r.Verdict == ScanVerdict.Clean) CacheClean(path, size, mtime);
                return r;
            }
            catch (Exception ex) { _log("[proc] scan error " + path + ": " + ex.Message); return null; }
        }

        private bool ScanImageFile(string path)
        {
            ScanResult r = ScanFileCached(path);
            if (r == null || r.Verdict != ScanVerdict.Infected) return false;
            string trust;
            // A trusted-publisher suppression is cached as clean, so the file is not flagged again
            // until it changes.
            if (_guard != null && _guard.ShouldSuppress(r, out trust))
            { _log("[proc] allowed (trusted publisher " + trust + "): " + path); CacheCleanPath(path); return false; }
            string killNote = null;
            if (_settings == null || _settings.KillRunningMalware)
            {
                // The kill happens before Apply, so its note can be passed into the quarantine
                // record.
                try { KillResult krm = ProcessKiller.KillTreeForFile(path); if (krm.AnyKilled) killNote = krm.Note(); } catch { }
            }
            // With null settings the action defaults to "quarantine".
            string rt = _settings != null ? _settings.RealtimeAction : "quarantine";
            string sysSkip;
            // Protected system files are cured or alerted, never quarantined. This branch returns
            // before persistence removal, BadParentTracker and GuardRecordKill.
            if (SystemFileProtectionGate.ShouldSkipQuarantine(path, r.MalwareName, out sysSkip))
            {
                bool cured = CureScanner.TryCure(path, r.MalwareName, "sysfile-process");
                if (cured) { _log("[sysprotect] CURED in place (process) " + path + " → " + r.MalwareName); OnDetection?.Invoke(r, (string)null, "cured"); }
                else { _log("[sysprotect] ALERT (not quarantined via process) " + path + " → " + r.MalwareName + " · " + sysSkip); try { _quar.LogAlert("SysFile.Infected", path, r.MalwareName, "sysprotect"); } catch { } OnDetection?.Invoke(r, (string)null, "sysprotect-alert"); }
                return true;
            }
            string state, note = _quar.Apply(r, rt, "process", out state, killNote, null);
            // Remove registered persistence for this file, whether it was quarantined or only alerted.
            if (_settings == null || _settings.RemovePersistentAtReboot)
            {
                // Only the "log" action counts as not quarantined for remediation.
                bool q = rt != "log";
                try { if (_settings != null) JrRemediate.ForFile(path, r.MalwareName, q, RemediationPolicy.FromSettings(_settings, true), _log); else JrRemediate.ForFile(path, r.MalwareName, q, _log); } catch { }
            }
            // Recording the path lets later launches take the bad-parent fast path in ScanProcess.
            try { BadParentTracker.Track(path, r.MalwareName); } catch { }
            OnDetection?.Invoke(r, note, state);
            // Counts every detection that reaches this point, whether or not a process was
            // actually killed.
            GuardRecordKill(path);
            _log("[proc] THREAT " + r.MalwareName + " -> " + state + ": " + path);
            try { if (MalwareRemovalBurst.IsSystemNameImpersonator(path)) MalwareRemovalBurst.Trigger(r.MalwareName, path, _quar, _log); } catch { }
            return true;
        }

        // ---- respawn hard-suppression ----
        private bool GuardSkip(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            lock (_gate)
            {
                Guard gu;
                if (_procGuard.TryGetValue(path, out gu))
                {
                    // Suppression stays in place until the map is cleared at MaxTrack.
                    if (gu.Suppressed) { _cSuppress++; return true; } // loop broken: defence backed off for this binary
                    if ((DateTime.UtcNow - gu.Last).TotalSeconds < ProcCooldownSec) { _cCooldown++; return true; } // rate-limit
                    gu.Last = DateTime.UtcNow;
                }
                else
                {
                    // Clearing at the cap also drops kill counts and lifts every suppression.
                    if (_procGuard.Count >= MaxTrack) _procGuard.Clear();
                    _procGuard[path] = new Guard { Last = DateTime.UtcNow };
                }
                return false;
            }
        }

        /// <summary>
        /// On the third recorded kill the path is marked suppressed. GuardSkip runs before the
        /// bad-parent fast path, so later launches of that image are neither scanned nor killed
        /// here.
        /// </summary>
        private void GuardRecordKill(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (_gate)
            {
                Guard gu;
                // Creates the entry if it is missing, for example after the map was cleared.
                if (!_procGuard.TryGetValue(path, out gu)) { gu = new Guard { Last = DateTime.UtcNow }; _procGuard[path] = gu; }
                gu.Kills++;
                if (gu.Kills >= KillThreshold && !gu.Suppressed)
                {
                    gu.Suppressed = true;
                    _log("[proc] hard-suppressed after " + gu.Kills + " kills (respawning): " + path + " — service persistence swept + file queued for reboot-delete");
                }
            }
        }

        private void QueueModuleScan(int pid, string hostPath)
        {
            // _running is checked when the work item runs, not when it is queued, so items queued
            // before Stop do nothing.
            try { ThreadPool.QueueUserWorkItem(delegate { try { if (_running) ScanModules(pid, hostPath); } catch { } }); }
            catch { }
        }

        /// <summary>
        /// Only positive results are cached, so an unsigned module is checked again on every scan.
        /// </summary>
        private bool IsSignedModule(string path)
        {
            string key;
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) return false;
                key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { return false; }

            lock (_gate) { if (_signed.Contains(key)) return true; }
            bool signed = false;
            try { signed = CatalogTrust.IsTrustedSigned(path); } catch { }
            if (signed) { lock (_gate) { if (_signed.Count >= MaxTrack) _signed.Clear(); _signed.Add(key); } }
            return signed;
        }

        // ----------------------------------------------------------------- loaded module scan
        private bool ScanModules(int pid, string hostPath)
        {
            foreach (string m in LoadedModulePaths(pid))
            {
                if (!_running) break;
                if (string.Equals(m, hostPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (IsSignedModule(m)) continue;
                ScanResult r = ScanFileCached(m);
                if (r == null || r.Verdict != ScanVerdict.Infected) continue;
                string trust;
                // As with host images, a trusted-publisher suppression is cached as clean.
                if (_guard != null && _guard.ShouldSuppress(r, out trust)) { CacheCleanPath(m); continue; }
                bool killed = false; string killNote = null;
                if (_settings == null || _settings.KillRunningMalware)
                {
                    // The kill targets the host image path, because a loaded DLL has no process of
                    // its own.
                    try { KillResult krm = ProcessKiller.KillTreeForFile(hostPath); killed = krm.AnyKilled; if (killed) killNote = krm.Note(); } catch { }
                }
                // Remediation always passes true for quarantine, whatever RealtimeAction is set
                // to.
                try { JrRemediate.ForFile(m, r.MalwareName, true, _log); } catch { }
                _quar.LogMemoryKill(r.MalwareName + " (loaded module)", m, killNote, killed ? "killed" : "reboot");
                OnDetection?.Invoke(new ScanResult(m, ScanVerdict.Infected, r.MalwareName + " (loaded module)", null, r.Category ?? "Malware"), (string)null, killed ? "killed" : "reboot");
                _log("[proc] MALICIOUS MODULE " + r.MalwareName + " in " + m + " (host pid " + pid + ") -> "
                   + (killed ? "host terminated + " : "host is protected/not terminated; ") + "DLL removal scheduled for reboot");
                return true;
            }
            return false;
        }

        // Paths of the modules loaded into a process.
        private static List<string> LoadedModulePaths(int pid)
        {
            // Opening the process can fail, for example on access denial or exit, which yields an
            // empty list; a module whose name cannot be read is skipped.
            List<string> paths = new List<string>();
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    foreach (ProcessModule m in p.Modules)
                    {
                        try { if (!string.IsNullOrEmpty(m.FileName)) paths.Add(m.FileName); } catch { }
                    }
                }
            }
            catch { }
            return paths;
        }

        /// <summary>
        /// When the cap is reached the whole cache is dropped before the new entry is added.
        /// </summary>
        private void CacheClean(string path, long size, long mtime)
        {
            lock (_gate)
            {
                if (_cache.Count >= MaxTrack) _cache.Clear();
                _cache[path] = new Entry { Size = size, Mtime = mtime };
            }
        }

        /// <summary>
        /// Reads the file's current size and write time, for verdicts that were suppressed rather
        /// than scanned clean.
        /// </summary>
        private void CacheCleanPath(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (fi.Exists) CacheClean(path, fi.Length, fi.LastWriteTimeUtc.Ticks);
            }
            catch { }
        }

        private void StartWatcher()
        {
            try
            {
                // Subscribes to creation events for Win32_Process instances with a 1-second
                // polling interval.
                WqlEventQuery q = new WqlEventQuery("__InstanceCreationEvent", TimeSpan.FromSeconds(1), "TargetInstance ISA 'Win32_Process'");
                _watcher = new ManagementEventWatcher(new ManagementScope("\\\\.\\root\\cimv2"), q);
                _watcher.EventArrived += OnProc;
                _watcher.Start();
                _log("[proc] launch watcher active.");
            }
            catch (Exception ex) { _log("[proc] watcher failed: " + ex.Message); }
        }

        // A running process in a user drop zone whose image file is gone is likely a dropper
        // that deleted itself. Alert only.
        private void NoFileDropperAlert(int pid, string path)
        {
            try
            {
                // Alerts only when the image file is missing, the path is in a broad drop zone,
                // and it is neither system-critical nor one of this program's files.
                if (string.IsNullOrEmpty(path)) return;
                if (File.Exists(path)) return;
                if (!LooksLikeDropZone(path)) return;
                if (ProtectionPolicy.IsSystemCritical(path) || OwnFileGuard.IsOwn(path)) return;
                lock (_noFileSeen)
                {
                    if (!_noFileSeen.Add(path)) return;
                    // The set has its own 4000 cap and lock, separate from MaxTrack and _gate.
                    if (_noFileSeen.Count > 4000) _noFileSeen.Clear();
                }
                Interlocked.Increment(ref _cAlerts);
                _log("[proc] no-image process (possible self-deleting dropper) pid " + pid + " -> " + path);
                try { Detections.Log("Process Guard", "Running program deleted its own file — possible dropper", "Suspicious", path, "review"); } catch { }
                try { _quar.LogAlert("Suspicious.NoImageProcess", path, "possible self-deleting dropper", "process-guard"); } catch { }
            }
            catch { }
        }

        // When a malware child is found, its parent is killed too unless the parent is a protected
        // system/own image, or a present, signed image that is not already in quarantine.
        // Only a parent showing a dropper signal is also quarantined.
        private void KillDropperParent(int ppid, string childName)
        {
            try
            {
                string pimg = null;
                try { pimg = ProcessKiller.ImagePathForPid(ppid); } catch { }
                if (!string.IsNullOrEmpty(pimg))
                {
                    if (ProtectionPolicy.IsSystemCritical(pimg) || OwnFileGuard.IsOwnProcessImage(pimg))
                    { _log("[proc] parent of malware child '" + childName + "' is protected (" + Path.GetFileName(pimg) + ") — left running"); return; }
                }
                // A missing image or one now inside quarantine marks a dropper even when
                // the original path is clean again.
                bool isQuarantinedImg = OwnFileGuard.IsQuarantinedImage(pimg);
                // A parent whose image cannot be resolved counts as gone.
                bool parentGone = !string.IsNullOrEmpty(pimg) ? !File.Exists(pimg) : true;
                // Here "dropper" means only that the image is present and not catalog-signed.
                bool parentIsDropper = !string.IsNullOrEmpty(pimg) && !CatalogTrust.IsTrustedSigned(pimg);
                if (!parentGone && !parentIsDropper && !isQuarantinedImg)
                { _log("[proc] parent of malware child '" + childName + "' is signed/trusted (" + Path.GetFileName(pimg) + ") — not the dropper, left running"); return; }
                // Drop-zone and file-scan checks apply only to parent images that still exist.
                bool inDropZone = !parentGone && LooksLikeDropZone(pimg);
                bool parentThreatFile = false;
                if (!parentGone && !isQuarantinedImg)
                {
                    try { ScanResult pScan = ScanFileCached(pimg); parentThreatFile = pScan != null && pScan.Verdict == ScanVerdict.Infected; } catch { }
                }
                // A parent launched by a script host counts as the dropper's launcher.
                bool grandparentIsScriptHost = false;
                try
                {
                    int gpid = ProcessKiller.GetParentPid(ppid);
                    if (gpid > 0) grandparentIsScriptHost = ProcessKiller.IsScriptHost(ProcessKiller.ImagePathForPid(gpid));
                }
                catch { }
                // Any one of these five signals makes the parent a dropper.
                bool isDropperParent = parentGone || isQuarantinedImg || inDropZone || parentThreatFile || grandparentIsScriptHost;
                string kstate;
                // Every parent that passed the checks above is killed; the dropper signal decides
                // only whether its file is quarantined.
                if (ProcessKiller.KillByPid(ppid, out kstate))
                {
                    Interlocked.Increment(ref _cHits);
                    if (!isDropperParent)
                    { _log("[proc] killed unsigned parent (pid " + ppid + ") of malware '" + childName + "' — process stopped; file left in place (no dropper signal): " + pimg + kstate); return; }
                    // When several signals hold, the reason is the first match in this order.
                    string why = isQuarantinedImg ? "quarantined image still running"
                                : parentGone ? "self-deleted loader"
                                : inDropZone ? "unsigned dropper in user folder"
                                : parentThreatFile ? "engine-confirmed dropper"
                                : "script-launched loader";
                    _log("[proc] DROPPER PARENT killed (pid " + ppid + ", " + why + ", spawned malware '" + childName + "'): " + (pimg ?? "<image gone>") + kstate);
                    // Quarantine the parent binary only when its image still exists and is not
                    // already in quarantine.
                    if (!parentGone && !isQuarantinedImg)
                    {
                        // Quarantines with a fixed name and a forced "quarantine" action, then
                        // records the path for the bad-parent fast path.
                        try { ScanResult dres = new ScanResult(pimg, ScanVerdict.Infected, "Trojan.Dropper", null, "Trojan"); string dnote; _quar.Apply(dres, "quarantine", "dropper-parent", out dnote, kstate, null); }
                        catch { }
                        try { BadParentTracker.Track(pimg, "Trojan.Dropper"); } catch { }
                        try { OnDetection?.Invoke(new ScanResult(pimg, ScanVerdict.Infected, "Trojan.Dropper", null, "Trojan"), (string)null, "killed"); } catch { }
                    }
                }
            }
            catch (Exception ex) { _log("[proc] dropper-parent kill error: " + ex.Message); }
        }

        /// <summary>
        /// Broader than IsProcDropZone: any \appdata\, \temp\ or \tmp\ segment, Users\Public, or
        /// the recycle bin counts.
        /// </summary>
        private static bool LooksLikeDropZone(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string lp = path.ToLowerInvariant();
            return lp.Contains("\\downloads\\") || lp.Contains("\\desktop\\") || lp.Contains("\\appdata\\")
                || lp.Contains("\\temp\\") || lp.Contains("\\tmp\\") || lp.Contains("\\users\\public\\")
                || lp.Contains("$recycle.bin");
        }

        /// <summary>
        /// Runs on the watcher's event thread; all errors are swallowed so one bad event cannot
        /// stop later ones.
        /// </summary>
        private void OnProc(object sender, EventArrivedEventArgs e)
        {
            if (!_running) return;
            try
            {
                ManagementBaseObject mo = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                if (mo == null) return;
                string path = mo["ExecutablePath"] as string;
                int pid = 0; try { pid = Convert.ToInt32(mo["ProcessId"]); } catch { }
                // When WMI gives no executable path, the path is resolved from the pid.
                if (string.IsNullOrEmpty(path) && pid > 0) path = ProcessKiller.ImagePathForPid(pid); // exact image path, no guessing
                int ppid = 0; try { ppid = Convert.ToInt32(mo["ParentProcessId"]); } catch { }

                // ---- diagnostics: trace new processes from user paths with their launcher
                try
                {
                    // Logs the launcher only for images under \Users\; this is diagnostic and does
                    // not affect scanning.
                    if (!string.IsNullOrEmpty(path) && path.IndexOf("\\Users\\", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string pname = "?";
                        try { string pp = ppid > 0 ? ProcessKiller.ImagePathForPid(ppid) : null; if (!string.IsNullOrEmpty(pp)) pname = Path.GetFileName(pp); } catch { }
                        _log("[proc-launch] " + Path.GetFileName(path) + " (pid " + pid + ") launched by " + pname + " (ppid " + ppid + ")");
                    }
                }
                catch { }

                // Parents with pid 4 or less are never handled as droppers.
                if (!string.IsNullOrEmpty(path) && ScanProcess(pid, path))
                {
                    // malware child found — also deal with the parent that spawned it
                    if (ppid > 4) KillDropperParent(ppid, Path.GetFileName(path));
                }
            }
            catch { }
        }

        /// <summary>
        /// Produces length:ticks of the signature file, or an empty string if the file cannot be
        /// read.
        /// </summary>
        private static string VdbTag(string vdbPath)
        {
            try { FileInfo fi = new FileInfo(vdbPath); return fi.Length + ":" + fi.LastWriteTimeUtc.Ticks; }
            catch { return ""; }
        }

        /// <summary>
        /// Prefers the encrypted .bin file and falls back to the plaintext .txt file. A header
        /// other than "VDB " plus the current tag discards the cache; a rejected legacy file is
        /// deleted, and a rejected encrypted file is replaced at the next save.
        /// </summary>
        private void LoadCache()
        {
            try
            {
                StreamReader r = null;
                bool legacy = false;
                if (File.Exists(_cachePath)) r = CacheCrypto.OpenReadStream(_cachePath);
                else if (File.Exists(_cacheLegacyPath)) { try { r = new StreamReader(_cacheLegacyPath, Encoding.UTF8, false, 4096); legacy = true; } catch { r = null; } }
                if (r == null) return;
                bool headerOk = false;
                using (r)
                {
                    string head = r.ReadLine();
                    if (head != "VDB " + _vdbTag)
                    { _log("[proc] signatures changed — clean-cache reset."); if (legacy) { try { File.Delete(_cacheLegacyPath); } catch { } } return; }
                    headerOk = true;
                    lock (_gate)
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            // Loading stops at MaxTrack entries; later lines are ignored.
                            if (_cache.Count >= MaxTrack) break;
                            if (line.Length == 0) continue;
                            // Fields are split from the right. For example, "C:\x.exe|2048|99"
                            // gives path C:\x.exe, size 2048 and mtime 99, and malformed lines are
                            // skipped.
                            int p2 = line.LastIndexOf('|');
                            if (p2 <= 0) continue;
                            int p1 = line.LastIndexOf('|', p2 - 1);
                            if (p1 <= 0) continue;
                            string fp = line.Substring(0, p1);
                            long size, mtime;
                            if (!long.TryParse(line.Substring(p1 + 1, p2 - p1 - 1), out size)) continue;
                            if (!long.TryParse(line.Substring(p2 + 1), out mtime)) continue;
                            _cache[fp] = new Entry { Size = size, Mtime = mtime };
                        }
                    }
                }
                // A legacy file is rewritten encrypted and deleted only after its header matched.
                if (legacy && headerOk)
                {
                    _log("[proc] migrated legacy plaintext clean-cache → encrypted (" + _cache.Count + " entries).");
                    try { SaveCache(); } catch { }
                    try { File.Delete(_cacheLegacyPath); } catch { }
                }
                else if (headerOk) _log("[proc] loaded clean-cache (" + _cache.Count + " entries).");
            }
            catch { }
            finally
            {
                try
                {
                    // The finally block always requests a one-time large-object-heap compaction
                    // and a forced, blocking full collection, whether or not loading succeeded.
                    System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                    System.GC.Collect(2, System.GCCollectionMode.Forced, blocking: true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the same "VDB tag" header and path|size|mtime lines that LoadCache parses,
        /// holding _gate while the lines are written; any failure is swallowed.
        /// </summary>
        private void SaveCache()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath));
                using (StreamWriter w = CacheCrypto.OpenWriteStream(_cachePath))
                {
                    w.Write("VDB "); w.Write(_vdbTag); w.Write('\n');
                    lock (_gate)
                    {
                        foreach (KeyValuePair<string, Entry> kv in _cache)
                        {
                            w.Write(kv.Key); w.Write('|'); w.Write(kv.Value.Size); w.Write('|'); w.Write(kv.Value.Mtime); w.Write('\n');
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Disposing is the same as stopping: the watcher and timer are released and the cache is
        /// saved.
        /// </summary>
        public void Dispose() { Stop(); }
        /// <summary>
        /// Size and last-write ticks of an image at the time it scanned clean.
        /// </summary>
        private sealed class Entry { public long Size; public long Mtime; }
        /// <summary>
        /// Last is the time of the last allowed scan, Kills counts recorded kills, and Suppressed
        /// is set at KillThreshold.
        /// </summary>
        private sealed class Guard { public DateTime Last; public int Kills; public bool Suppressed; }
    }
}
