using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// The protection core shared by console, self-test and service mode: loads the scan engine
    /// with the signature database, opens the quarantine, runs the real-time file guard over the
    /// user folders and the extra roots, and creates and starts every service module.
    /// </summary>
    public sealed partial class AntivirusCore : IDisposable
    {
        // Shared with modules that have no reference to the core (kill-queue, ransom guard,
        // realtime response). Set by Start, cleared by Dispose.
        public static TQScanEngine EngineInstance { get; private set; }
        public static EtwFileWriteWatcher AttributionWatcher { get; private set; }
        public static Telemetry.TelemetryUploader TelemetryUploader { get; private set; }
        public static RollbackCache RollbackCacheInstance { get; private set; }

        private static readonly object _engineLock = new object();

        private string _baseDir;
        private string _dataDir;
        private string _engineDir;
        private string _vdbPath;
        private string _quarDir;
        private BrateLinSettings _settings;
        private TQScanEngine _engine;
        private Quarantine _quarantine;
        private PublisherGuard _guard;
        private ScanCache _cache;

        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        // Roots named by the caller: every file there is scanned, whatever its extension.
        private readonly HashSet<string> _fullScanRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _watched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _guardFoldersWatched;
        private AmsiIpcServer _amsi;
        private ProcessMonitor _procGuard;
        private readonly ConcurrentDictionary<string, int> _pending = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private Thread _worker;
        private volatile bool _stop;
        // Disposes of the started modules, newest first.
        private readonly List<Action> _stops = new List<Action>();

        private int _scanned, _detected;
        public int Scanned  { get { return _scanned; } }
        public int Detected { get { return _detected; } }

        // A file is scanned once it has been quiet this long, so a copy in progress is read whole.
        private const int SettleMs = 300;

        public void Start(string baseDir, IEnumerable<string> extraWatchRoots)
        {
            _baseDir = baseDir ?? AppDomain.CurrentDomain.BaseDirectory;
            _dataDir = BrateLinSettings.DataDir;
            try { Directory.CreateDirectory(_dataDir); } catch { }
            Logger.Info("[core] starting — data " + _dataDir);

            // Log folders first: a damaged ACL there leaves every later line unwritten.
            try { LogProtection.RestoreCriticalStateIfMissing(_dataDir, Logger.Info); } catch { }
            _settingsStamp = SettingsStamp();
            try { _settings = BrateLinSettings.Load(); } catch { _settings = new BrateLinSettings(); }
            try { LogProtection.HardenAll(_dataDir, Logger.Info); } catch { }
            try { LogProtection.EnsureCriticalStateUserWritable(_dataDir, Logger.Info); } catch { }

            _engineDir = Path.Combine(_dataDir, "engine");
            _vdbPath = Path.Combine(_engineDir, "tiq.db");
            try { Directory.CreateDirectory(_engineDir); } catch { }
            // A staged update is promoted before the first load; a fresh install is seeded by the
            // engine from the database shipped beside it.
            ServiceHost.PromoteStagedSignatures(_engineDir, Logger.Info);
            _engine = LoadEngine(_engineDir);
            EngineInstance = _engine;

            _quarDir = Path.Combine(_dataDir, "quarantine");
            _quarantine = new Quarantine(_quarDir);
            _guard = new PublisherGuard();
            try { _guard.Configure(_settings); } catch { }
            try { _cache = new ScanCache(_dataDir); } catch (Exception ex) { Logger.Warn("[core] scan cache unavailable: " + ex.Message); }

            Action<string> log = Logger.Info;

            // ---- Modules: the one place where service modules are created and started. ----
            // Each module is started in its own try, so one that cannot run on this host
            // (Windows-only calls fail under other runtimes) never stops the others.
            // Add new modules here, each with its stop action registered through Arm.

            Arm("telemetry", () => { var t = new Telemetry.TelemetryUploader(_dataDir, log); TelemetryUploader = t; return () => { TelemetryUploader = null; t.Stop(); }; });

            Arm("file-write attribution", () => { var w = new EtwFileWriteWatcher(log); w.Start(); AttributionWatcher = w; return () => { AttributionWatcher = null; w.Dispose(); }; });

            Arm("on-open scan pipe", () => { var s = new OavIpcServer(_engine, _quarantine, _guard); s.Start(); return s.Stop; });

            // The AMSI pipe always runs: its Evaluate answers clean while Script Guard is off.
            Arm("AMSI scan pipe", () => { var s = new AmsiIpcServer(_engine, _guard, _quarantine) { Settings = _settings }; s.Start(); _amsi = s; return s.Stop; });

            // The process guard: started here when on, or later when settings.json turns it on.
            lock (_stops) _stops.Add(StopProcessGuard);
            if (_settings.ProcessGuard) StartProcessGuard(_settings);

            Arm("malicious-connection killer", () => { var k = new MaliciousConnKiller(log, _quarantine); k.Start(); return k.Stop; });

            Arm("retention sweeper", () => { var r = new RetentionSweeper(_dataDir, log); r.Start(); return r.Stop; });

            Arm("command pipe", () => { var s = new ScanPipeServer(_engine, _quarantine, _guard, log); s.Start(); return s.Stop; });

            Arm("tray heartbeat", () => { var h = new HeartbeatServer(); h.Start(); return h.Stop; });

            // Ransomware guard: the write-rate sampler and the rollback cache it relies on, then the
            // guard itself (behaviour rules, canaries, extension flips, unified folder watchers).
            if (_settings.RansomGuardEnabled)
            {
                Arm("write-rate sampler", () => WriteRateSampler.Start(log).Stop);
                Arm("rollback cache", () => { var rc = new RollbackCache(log); rc.Start(_dataDir); RollbackCacheInstance = rc; return () => { RollbackCacheInstance = null; rc.Dispose(); }; });
                Arm("ransomware guard", () =>
                {
                    string sv = (_settings.RansomGuardSensitivity ?? "").ToLowerInvariant();
                    var g = new RansomGuard(_quarantine, log, ProcessKiller.ImagePathForPid);
                    g.Start(_dataDir, sv == "low" ? RansomBehavior.Sensitivity.Low : sv == "high" ? RansomBehavior.Sensitivity.High : RansomBehavior.Sensitivity.Normal);
                    return g.Stop;
                });
            }

            // The vault: started here when on, or later by vault-apply (ScanPipeServer); stopped with the core.
            lock (_stops) _stops.Add(StopVault);
            if (_settings.RansomVaultEnabled)
                Arm("backup vault", () => { StartVault(_settings, log); return null; });

            // Profile auto-backup: access to the backup folder healed at start, then the schedule
            // checked every 10 minutes (the run itself stays behind the ProfileBackup licence).
            Arm("profile auto-backup", () =>
            {
                BackupMigrate.BackupMigrateOps.HealAutoFolder(log);
                var t = new Timer(_ =>
                {
                    try { if (BackupMigrate.BackupMigrateOps.AutoDue(BrateLinSettings.Load())) BackupMigrate.BackupMigrateOps.StartAutoBackup(log); }
                    catch (Exception ex) { log("[bmig] auto schedule check failed: " + ex.Message); }
                }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
                return t.Dispose;
            });

            // USB protection: insertion scans and the live shortcut watcher.
            if (_settings.UsbProtectionEnabled)
                Arm("USB guard", () =>
                {
                    var lnk = new LnkLiveWatcher(_quarantine, log);
                    var u = new UsbGuard(_engine, _quarantine, _guard, _settings.UsbLnkAnalyzerEnabled ? lnk : null, log);
                    u.Start();
                    return () => { u.Dispose(); lnk.Dispose(); };
                });

            // System guard: each part behind its own switch, the master switch and the licence.
            if (SystemGuardOn(_settings.SysGuardPersistence))
                Arm("persistence guard", () => { var g = new PersistenceGuard(log); g.Start(); return g.Dispose; });
            if (SystemGuardOn(_settings.SysGuardRootkit))
                Arm("rootkit guard", () => { var g = new RootkitGuard(log, _quarantine); g.Start(); return g.Dispose; });
            if (SystemGuardOn(_settings.SysGuardDriverGuard))
                Arm("driver guard", () => { var g = new DriverGuard(log, _quarantine); g.Start(); return g.Dispose; });

            Arm("weekly root sweep", () => { var w = new WeeklyRootSweep(_engine, _quarantine, _guard, _cache, VdbTag(), _dataDir, log); w.Start(); return w.Dispose; });

            Arm("signature updater", () =>
            {
                var u = new VdbUpdater(_engineDir, _vdbPath, () => System.Threading.Tasks.Task.Run(() => ServiceHost.RequestSignatureReload("vdb-updater")));
                u.Start();
                return u.Dispose;
            });

            // Network-share writes (Kernel-File ETW) feed the real-time file guard's queue.
            if (_settings.RealtimeEnabled)
                Arm("network-share write watcher", () => { var k = new KernelFileEtwWatcher(log, Enqueue); k.Start(); return k.Stop; });

            Arm("web guard watchdog", () => { var w = new WebGuardWatchdog(); w.Start(); return w.Stop; });

            // EDR: the console link with its event outbox (telemetry bundles go out through it too),
            // and the RDP guard whose attack events it forwards.
            Arm("EDR agent", () => { var a = new EdrAgent(AgentCfg.Load(), _dataDir, log); a.Start(); EdrAgentInstance = a; return () => { EdrAgentInstance = null; a.Stop(); }; });
            Arm("RDP guard", () => { var g = new RdpGuard(log); g.Start(json => { var a = EdrAgentInstance; if (a != null) a.Enqueue(json); }); return g.Stop; });

            // Boot scan: one pass over the boot-scan folders, its progress in boot-scan-progress.txt.
            Arm("boot scan", () => { new Thread(BootScan) { IsBackground = true, Name = "BrateLin-BootScan" }.Start(); return () => { }; });

            // ---- end of modules ----

            if (_settings.RealtimeEnabled || extraWatchRoots != null)
                StartFileGuard(extraWatchRoots);
            else
                Logger.Info("[core] real-time file guard is off in settings.");

            // settings.json is checked every 2 s, so a switch reaches the running guards (ApplySettings).
            var poll = new Timer(_ => Settings(), null, 2000, 2000);
            lock (_stops) _stops.Add(poll.Dispose);

            Logger.Info("[core] protection running — engine " + (_engine != null ? "loaded" : "NOT loaded") + ", " + _watchers.Count + " folder(s) watched.");
        }

        private void StartProcessGuard(BrateLinSettings settings)
        {
            Arm("process guard", () =>
            {
                var pm = new ProcessMonitor(_engine, _quarantine, _guard, Logger.Info);
                // Its kills and quarantines are logged and counted as the file guard's detections are.
                pm.OnDetection = (r, note, state) =>
                {
                    Detections.Log(Detections.ProcessGuard, r.MalwareName, Detections.Category(r.MalwareName), r.FilePath, state);
                    try { TelemetryUploader?.ReportDetection(); } catch { }
                };
                pm.Start(settings, settings.BuildScanConfig(true), _vdbPath);
                _procGuard = pm;
                return null;
            });
        }

        private void StopProcessGuard() { var pm = _procGuard; _procGuard = null; if (pm != null) pm.Dispose(); }

        /// <summary>Starts one module; start returns its stop action. A failure is logged and skipped.</summary>
        private void Arm(string name, Func<Action> start)
        {
            try
            {
                Action stop = start();
                if (stop != null) lock (_stops) _stops.Add(stop);
                Logger.Info("[core] armed: " + name);
            }
            catch (Exception ex) { Logger.Warn("[core] " + name + " unavailable on this host: " + ex.Message); }
        }

        // ---------------- signatures ----------------

        private static TQScanEngine LoadEngine(string engineDir)
        {
            try
            {
                var e = new TQScanEngine(engineDir);
                if (e.LastError != null) Logger.Error("[core] engine: " + e.LastError);
                else Logger.Info("[core] engine loaded — " + e.SignatureCount + " signature(s) from " + e.DbPath);
                return e;
            }
            catch (Exception ex)
            {
                Logger.Error("[core] engine load failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reloads the running engine's signatures from its database file. False when no engine
        /// runs in this process; throws with the engine's reason when the new database is refused.
        /// </summary>
        internal static bool ReloadEngine()
        {
            lock (_engineLock)
            {
                var e = EngineInstance;
                if (e == null) return false;
                if (!e.Reload()) throw new InvalidOperationException(e.LastError ?? "reload refused");
                Logger.Info("[core] engine holds " + e.SignatureCount + " signature(s).");
                return true;
            }
        }

        // ---------------- real-time file guard ----------------

        private void StartFileGuard(IEnumerable<string> extraWatchRoots)
        {
            var roots = new List<string>();
            if (_settings.RealtimeEnabled && !_guardFoldersWatched)
            {
                _guardFoldersWatched = true;
                try { roots.AddRange(AppConfig.ResolveWatchFolders()); } catch (Exception ex) { Logger.Warn("[rt] watch folders: " + ex.Message); }
                if (_settings.WatchFolders != null) roots.AddRange(_settings.WatchFolders);
            }
            if (extraWatchRoots != null)
                foreach (string r in extraWatchRoots)
                    if (!string.IsNullOrEmpty(r)) { roots.Add(r); _fullScanRoots.Add(Norm(r)); }

            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root)) continue;
                string full;
                try { full = Path.GetFullPath(root); } catch { continue; }
                if (!_watched.Add(Norm(full)) || !Directory.Exists(full)) continue;
                try
                {
                    var w = new FileSystemWatcher(full)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                        InternalBufferSize = 64 * 1024,
                    };
                    w.Created += (s, e) => Enqueue(e.FullPath);
                    w.Changed += (s, e) => Enqueue(e.FullPath);
                    w.Renamed += (s, e) => Enqueue(e.FullPath);
                    w.Error += (s, e) => Logger.Warn("[rt] watcher overflow on " + full + ": " + e.GetException()?.Message);
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                    Logger.Info("[rt] watching " + full);
                }
                catch (Exception ex) { Logger.Warn("[rt] cannot watch " + full + ": " + ex.Message); }
            }
            if (_worker == null)
            {
                _worker = new Thread(WorkLoop) { IsBackground = true, Name = "BrateLin-RealtimeGuard" };
                _worker.Start();
            }
            Logger.Info("[core] armed: real-time file guard (" + _watchers.Count + " folder(s))");
        }

        private void Enqueue(string path)
        {
            if (_stop || string.IsNullOrEmpty(path)) return;
            _pending[path] = Environment.TickCount;
            _wake.Set();
        }

        private void WorkLoop()
        {
            while (!_stop)
            {
                _wake.WaitOne(SettleMs);
                if (_stop) break;
                int now = Environment.TickCount;
                foreach (var kv in _pending)
                {
                    if (_stop) break;
                    if (now - kv.Value < SettleMs) continue;
                    int stamp;
                    // A newer event for the same path keeps it waiting.
                    if (!_pending.TryGetValue(kv.Key, out stamp) || stamp != kv.Value) continue;
                    if (!((ICollection<KeyValuePair<string, int>>)_pending).Remove(new KeyValuePair<string, int>(kv.Key, stamp))) continue;
                    if (!Settings().RealtimeEnabled && !IsUnderAny(kv.Key, _fullScanRoots)) continue;
                    try { ScanOne(kv.Key); }
                    catch (Exception ex) { Logger.Warn("[rt] " + kv.Key + ": " + ex.Message); }
                }
            }
        }

        private void BootScan()
        {
            BootScanProgress.Begin();
            try
            {
                foreach (string dir in AppConfig.BootScanFolders())
                {
                    string[] files;
                    try { files = Directory.GetFiles(dir); } catch { continue; }
                    foreach (string f in files)
                    {
                        if (_stop) return;
                        BootScanProgress.OnFile(f);
                        ScanResult r = null;
                        try { r = ScanOne(f); } catch (Exception ex) { Logger.Warn("[boot-scan] " + f + ": " + ex.Message); }
                        if (r != null) BootScanProgress.OnThreat(f, r.MalwareName);
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("[boot-scan] " + ex.Message); }
            finally { BootScanProgress.End(); }
        }

        /// <summary>Scans one new or changed file; a hit goes through the realtime response and is returned.</summary>
        private ScanResult ScanOne(string path)
        {
            if (!File.Exists(path)) return null;
            // The quarantine and our own logs live in the data folder: never scan them.
            if (IsUnder(path, _dataDir)) return null;
            var s = Settings();
            if (s.IsExcluded(path)) return null;
            if (!IsUnderAny(path, _fullScanRoots) && !s.ExtensionAllowed(path)) return null;
            FileInfo fi;
            try { fi = new FileInfo(path); } catch { return null; }
            if (s.RealtimeMaxMB > 0 && fi.Length > (long)s.RealtimeMaxMB * 1024 * 1024) return null;
            long size = fi.Length, mtime = fi.LastWriteTimeUtc.Ticks;
            if (_cache != null && s.ScanCacheEnabled && _cache.TryGetClean(path, size, mtime)) return null;

            var engine = _engine;
            if (engine == null) return null;
            ScanResult r = engine.ScanFile(path, s.BuildScanConfig(true));
            Interlocked.Increment(ref _scanned);
            if (r == null) return null;
            if (r.Verdict != ScanVerdict.Infected)
            {
                if (_cache != null && r.Verdict == ScanVerdict.Clean) _cache.MarkClean(path, size, mtime, VdbTag());
                return null;
            }
            Interlocked.Increment(ref _detected);
            Logger.Info("[rt] DETECTED " + r.MalwareName + " <- " + path);
            RealtimeResponse.Handle(path, r, _quarantine, s, Logger.Info, Detections.FileGuard, _guard);
            // The event log line says where the file went; a file still in place was not moved.
            Logger.Threat(r.MalwareName, path, File.Exists(path) ? null : _quarDir);
            return r;
        }

        // The settings in force: re-read whenever settings.json's write time changes (the tray's
        // restore adds exclusions there, its guard switches turn guards on and off).
        private DateTime _settingsStamp;
        private readonly object _settingsLock = new object();
        private BrateLinSettings Settings()
        {
            lock (_settingsLock)
            {
                DateTime stamp = SettingsStamp();
                if (stamp == _settingsStamp) return _settings;
                try { _settings = BrateLinSettings.Load(); _settingsStamp = stamp; } catch { return _settings; }
                if (!_stop) ApplySettings(_settings);
                return _settings;
            }
        }

        private static DateTime SettingsStamp()
        {
            try { if (File.Exists(BrateLinSettings.FilePath)) return File.GetLastWriteTimeUtc(BrateLinSettings.FilePath); } catch { }
            return DateTime.MinValue;
        }

        // New settings reach the running guards: the file guard watches its folders once on (while
        // off, its queue skips them), the AMSI pipe and the process guard take them, the process
        // guard starts or stops with its switch.
        private void ApplySettings(BrateLinSettings s)
        {
            if (s.RealtimeEnabled && !_guardFoldersWatched) StartFileGuard(null);
            var amsi = _amsi;
            if (amsi != null) amsi.Settings = s;
            var pm = _procGuard;
            if (pm != null && !s.ProcessGuard) { StopProcessGuard(); Logger.Info("[core] process guard stopped (off in settings)."); }
            else if (pm != null) pm.UpdateSettings(s, s.BuildScanConfig(true));
            else if (s.ProcessGuard) StartProcessGuard(s);
        }

        private string VdbTag()
        {
            try { var fi = new FileInfo(_vdbPath); return fi.Length + ":" + fi.LastWriteTimeUtc.Ticks; }
            catch { return ""; }
        }

        private static string Norm(string p)
        {
            try { p = Path.GetFullPath(p); } catch { }
            return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool IsUnder(string path, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            string d = Norm(dir), p = Norm(path);
            return p.Equals(d, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUnderAny(string path, IEnumerable<string> dirs)
        {
            foreach (string d in dirs) if (IsUnder(path, d)) return true;
            return false;
        }

        public void Dispose()
        {
            // Taken under the settings lock: a settings change being applied ends first, none follows.
            lock (_settingsLock) _stop = true;
            try { _wake.Set(); } catch { }
            foreach (var w in _watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
            _watchers.Clear();
            try { _worker?.Join(2000); } catch { }
            List<Action> stops;
            lock (_stops) { stops = new List<Action>(_stops); _stops.Clear(); }
            for (int i = stops.Count - 1; i >= 0; i--) { try { stops[i](); } catch { } }
            try { _cache?.Dispose(); } catch { }
            if (ReferenceEquals(EngineInstance, _engine)) EngineInstance = null;
            Logger.Info("[core] stopped — scanned " + _scanned + ", detected " + _detected + ".");
        }
    }
}
