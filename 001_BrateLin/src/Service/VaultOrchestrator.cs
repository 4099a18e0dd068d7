using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace BrateLin.Service
{
    /// <summary>
    /// Drives the Ransom Vault backup run on a configurable schedule —
    /// hourly / daily / weekly (RansomVaultIntervalHours).
    ///
    /// Writes vault-status.json after every run so the dashboard's Vault card
    /// stays live.
    ///
    /// <para><b>Scheduler model.</b> A 10-minute timer uses a persisted
    /// anchor "has a backup run been recorded for the current scheduled
    /// instant?" rather than "have we crossed exactly one scheduled instant
    /// since the last run?".</para>
    ///
    /// <para>Scheduled cycles run on a background-mode (or below-normal
    /// priority) thread; a user-triggered manual backup runs at normal
    /// priority (a human-initiated action shouldn't be handicapped).</para>
    /// </summary>
    public sealed class VaultOrchestrator : IDisposable
    {
        private readonly Action<string> _log;
        private Timer _timer;
        private volatile bool _stopped;
        private VaultShadowGuard _shadowGuard;
        private string _dataDir;
        private bool _useVss;
        private bool _useVhdx;
        private int _intervalHours;
        private const int VhdxSizeMB = 25600;   // v1 VHDX dynamic disk size

        public VaultOrchestrator(Action<string> log)
        {
            _log = log ?? (_ => { });
        }

        public bool IsRunning => _timer != null && !_stopped;

        public void Start(string dataDir, bool useVss, bool useVhdx, int intervalHours)
        {
            if (_timer != null) return;
            _stopped       = false;     // re-armed after a Stop (vault-apply)
            _dataDir       = dataDir;
            _useVss        = useVss;
            _useVhdx       = useVhdx;
            _intervalHours = intervalHours < 1 ? 24 : intervalHours;

            VaultVhdxManager.Configure(_log);

            // Timer ticks every 10 min. Schedule checks below gate everything.
            _timer = new Timer(_ => ScheduleTick(), null,
                TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));

            // Shadow guard — best-effort, non-fatal.
            try {
                _shadowGuard = new VaultShadowGuard(_log, null);
                _shadowGuard.Start();
            } catch { }

            _log($"[vault] orchestrator armed — mode={ModeName()} time={SchedTimeStr()}, vss={_useVss} vhdx={_useVhdx}");
        }

        public void Stop()
        {
            _stopped = true;
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            try { _shadowGuard?.Stop(); } catch { }
            _shadowGuard = null;
            try { VaultVhdxManager.DismountNow(); } catch { }
        }

        public void Dispose() => Stop();

        /// <summary>Whether a backup cycle is running right now (manual trigger gate).</summary>
        public bool IsBackupRunning => _running;

        /// <summary>
        /// Run a backup cycle right now, ON DEMAND, without waiting for the
        /// schedule — the dashboard's "Back up now" button. Runs on a worker
        /// task; returns immediately ("busy" when a cycle is already running).
        /// </summary>
        public string StartManualBackup()
        {
            // Fast-path check only; RunCycle's TryEnter is the real gate. If a scheduled tick wins
            // the race, the worker logs "skipped" and WriteIdle clears the RUNNING marker written
            // below.
            if (_running) return "busy";
            // Written before the task starts so the first dashboard poll already sees
            // running:true, even before RunCycle takes the lock.
            WriteProgress(0, 0, 0);     // flips the dashboard to RUNNING right away
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Manual runs fire progress periodically so the dashboard
                    // poll can show live counts while the cycle is mid-flight
                    // (vs the scheduled cycle, which is silent). No background
                    // mode here — this is a human-initiated action.
                    var r = RunCycle(onProgress: WriteProgress);
                    // A null result (busy, vhdx unavailable or error) leaves the stamp untouched,
                    // so the scheduler still considers the slot due.
                    if (r != null) WriteSchedStamp();   // a manual run satisfies the schedule
                }
                catch (Exception ex) { _log("[vault] manual backup error: " + ex.Message); }
            });
            return "started";
        }

        // ---- Durable scheduler ------------------------------------------

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = false)]
        private static extern IntPtr GetCurrentThread();

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetThreadPriority(IntPtr h, int prio);

        // SetThreadPriority values: background mode (low I/O + CPU priority)
        // and the below-normal fallback when background mode is refused.
        private const int THREAD_MODE_BACKGROUND_BEGIN = 0x10000;
        private const int THREAD_MODE_BACKGROUND_END   = 0x20000;
        private const int THREAD_PRIORITY_BELOW_NORMAL = -1;

        /// <summary>Timer tick: start the dedicated periodic cycle thread when due.</summary>
        private void ScheduleTick()
        {
            // Ticks come every 10 minutes from thread-pool threads; this early exit keeps a long
            // cycle from spawning another thread each tick.
            if (_stopped || _running) return;
            try { if (!IsDue()) return; } catch (Exception ex) { _log("[vault] schedule check error: " + ex.Message); return; }
            // After BackoffAfterFails consecutive failures, ticks inside the hour are ignored.
            // Example: a third failure at 10:05 gives a next attempt on the first tick at or after
            // 11:05.
            if (_backoffUntil > DateTime.UtcNow) return;
            _log($"[vault] scheduled backup due ({ModeName()}) — running low-priority");
            RunScheduledLowPriority();
        }

        // Consecutive scheduled failures; past the cap the scheduler backs off
        // to hourly retries.
        private int _schedFails = 0;
        private System.DateTime _backoffUntil = System.DateTime.MinValue;
        private const int BackoffAfterFails = 3;                    // then hourly retries

        /// <summary>
        /// Periodic mode: run the cycle on its own thread in background mode,
        /// falling back to below-normal priority when background mode is refused.
        /// </summary>
        private void RunScheduledLowPriority()
        {
            new Thread(() =>
            {
                // GetCurrentThread returns a pseudo-handle for the calling thread, so the priority
                // calls must stay on this thread and the handle needs no closing.
                IntPtr self = IntPtr.Zero;
                bool background = false;
                // Background mode lowers both CPU and I/O priority for a disk-heavy walk; when it
                // is refused, the fallback below only lowers CPU priority.
                try { self = GetCurrentThread(); background = SetThreadPriority(self, THREAD_MODE_BACKGROUND_BEGIN); } catch { }
                if (!background)
                {
                    try { SetThreadPriority(self, THREAD_PRIORITY_BELOW_NORMAL); } catch { }
                }

                try
                {
                    var r = RunCycle(null);  // silent — no progress polling on scheduled runs
                    if (r != null)
                    {
                        WriteSchedStamp();
                        if (_schedFails > 0) _log($"[vault] scheduled backup recovered after {_schedFails} failure(s)");
                        _schedFails = 0; _backoffUntil = DateTime.MinValue;
                    }
                    else
                    {
                        // _schedFails and _backoffUntil are updated only from this thread; the run
                        // lock lets just one scheduled cycle reach here at a time.
                        _schedFails++;
                        // RunCycle returned null — lock busy, vhdx unavailable, or an
                        // inner failure already logged by "cycle error".
                        if (_schedFails >= BackoffAfterFails)
                        {
                            _backoffUntil = DateTime.UtcNow.AddHours(1);
                            _log($"[vault] scheduled backup FAILED {_schedFails}x — backing off to hourly retries (next ~{_backoffUntil.ToLocalTime():HH:mm})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _schedFails++;
                    _log("[vault] scheduled backup error: " + ex.Message);
                    if (_schedFails >= BackoffAfterFails)
                        _backoffUntil = DateTime.UtcNow.AddHours(1);
                }
                finally
                {
                    // BACKGROUND_END is only valid for a thread that entered background mode,
                    // hence the flag.
                    if (background)
                    {
                        try { SetThreadPriority(self, THREAD_MODE_BACKGROUND_END); } catch { }
                    }
                }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "TQ-Vault-Backup" }.Start();
        }

        /// <summary>"hourly" / "daily" / "weekly" from the persisted cadence.</summary>
        private string ModeName()
        {
            if (_intervalHours <= 1)   return "hourly";
            if (_intervalHours >= 168) return "weekly";
            return "daily";
        }

        private string SchedTimeStr()
        {
            try { return Engine.BrateLinSettings.Load().RansomVaultTime ?? "13:30"; } catch { return "13:30"; }
        }

        /// <summary>
        /// Should a backup run have started by now?
        ///
        /// The state anchor is persisted in vault-sched-last.txt (stamped after
        /// successful periodic + manual cycles). Hourly: due 55 minutes after
        /// the last run. Daily: due once the scheduled time of day has arrived
        /// and no run was recorded today. Weekly: due once this week's
        /// scheduled instant has arrived and no run was recorded this week.
        /// </summary>
        private bool IsDue()
        {
            int hours = _intervalHours;
            string sched = "13:30";
            int day = 0;   // 0=Sun
            try {
                var s = Engine.BrateLinSettings.Load();
                // Zero or negative intervals fall back to daily, the same as in Start.
                hours = s.RansomVaultIntervalHours < 1 ? 24 : s.RansomVaultIntervalHours;
                // A null time is handled later by ParseTime, which defaults it to 13:30.
                sched = s.RansomVaultTime;
                day = s.RansomVaultDay;
            } catch { }
            // The cadence reloaded from settings is cached so that ModeName in log lines follows
            // later changes.
            _intervalHours = hours;

            DateTime now = DateTime.Now;
            DateTime last = ReadSchedStamp();

            // Fifty-five rather than sixty minutes absorbs the 10-minute tick granularity.
            // Example: a run stamped at 10:02 becomes due at 10:57, so the 11:00 tick fires
            // instead of slipping to 11:10.
            if (hours <= 1)                     // hourly — minute-precision anchor
                return (now - last).TotalMinutes >= 55.0;

            TimeSpan t = ParseTime(sched);
            if (hours >= 168)                   // weekly — anchor "a run happened this scheduled week?"
                return WeekKey(last) < WeekKey(now) && now >= ScheduledMomentThisWeek(now, day, t);
            // Compares calendar dates, so a manual run earlier today also satisfies today's slot
            // even before the scheduled time. An unstamped anchor (MinValue) is always earlier
            // than today.
            return last.Date < now.Date && now.TimeOfDay >= t;  // daily
        }

        /// <summary>"HH:mm" → TimeSpan (defaults 13:30).</summary>
        private static TimeSpan ParseTime(string hhmm)
        {
            try {
                var parts = (hhmm ?? "13:30").Split(':');
                int h = int.Parse(parts[0]), m = int.Parse(parts[1]);
                // Out-of-range values such as "25:00" and unparsable text both fall through to
                // 13:30.
                if (h >= 0 && h < 24 && m >= 0 && m < 60) return new TimeSpan(h, m, 0);
            } catch { }
            return new TimeSpan(13, 30, 0);
        }

        /// <summary>The scheduled instant for "now"'s Sunday..Saturday week.</summary>
        private static DateTime ScheduledMomentThisWeek(DateTime now, int day, TimeSpan t)
        {
            // An out-of-range day falls back to Sunday. The delta may be negative, which gives a
            // date earlier in the same week. Example: Wednesday with day=1 gives delta -2, which
            // is Monday.
            if (day < 0 || day > 6) day = 0;
            int delta = day - (int)now.DayOfWeek;
            return now.Date.AddDays(delta) + t;
        }

        /// <summary>Sunday-anchored week number (yyyymmdd of week start) for weekly dedupe; 0 when unstamped.</summary>
        private static long WeekKey(DateTime dt)
        {
            if (dt == DateTime.MinValue) return 0;
            // Steps back to the preceding Sunday. Example: Wed 2024-05-15 gives 20240512, and
            // these keys sort by date.
            var start = dt.Date.AddDays(-((int)dt.DayOfWeek));
            return long.TryParse(start.ToString("yyyyMMdd"), out var k) ? k : 0;
        }

        private DateTime ReadSchedStamp()
        {
            try {
                string p = Path.Combine(_dataDir, "vault-sched-last.txt");
                // RoundtripKind keeps the offset from the "o" format, so ToLocalTime gives a
                // correct local anchor even if the zone has changed since the write.
                if (File.Exists(p) && DateTime.TryParse(File.ReadAllText(p).Trim(), null,
                        DateTimeStyles.RoundtripKind, out var dt))
                    return dt.ToLocalTime();
            } catch { }
            // MinValue means "never ran", which makes every mode due at once (subject to the
            // time-of-day check).
            return DateTime.MinValue;
        }

        private void WriteSchedStamp()
        {
            // The stamp records completion time, not start time. A long hourly run therefore
            // pushes the next one 55 minutes past its end.
            try { File.WriteAllText(Path.Combine(_dataDir, "vault-sched-last.txt"),
                                    DateTimeOffset.Now.ToString("o")); }
            catch { }
        }

        // Concurrency guard: a manual cycle and a scheduled tick must NEVER run
        // concurrently.
        private readonly object _runLock = new object();
        private volatile bool _running;

        /// <summary>Runs one backup cycle and publishes its status.</summary>
        /// <param name="onProgress">Optional callback (scanned, new, unchanged) invoked
        /// during the walk. Manual runs pass this to poll-able status; scheduled runs
        /// pass null so no progress I/O hits the disk.</param>
        /// <returns>
        /// The run result on a completed cycle; <c>null</c> when the cycle never ran
        /// (lock busy, vhdx unavailable) OR failed with an exception (logged as
        /// "cycle error:"). Callers must treat <c>null</c> as FAILURE.
        /// </returns>
        private VaultEngine.RunResult RunCycle(Action<int, int, int> onProgress = null)
        {
            // TryEnter, not Enter: a second caller returns null at once instead of queuing behind
            // a running cycle, so a manual click never stacks a duplicate run after a scheduled
            // one.
            if (!System.Threading.Monitor.TryEnter(_runLock))
            {
                _log("[vault] cycle already running — skipped");
                WriteIdle();
                return null;
            }
            _running = true;
            bool cycleCompleted = false;
            try
            {
                _log($"[vault] backup cycle starting (vss={_useVss} vhdx={_useVhdx})");

                // Where the vault ROOT lives, per the configured location.
                string root = _dataDir;
                // If resolution throws, the store falls back to the data dir.
                try { root = VaultLocationResolver.ResolveStoreParent(_dataDir, Engine.BrateLinSettings.Load().RansomVaultLocation, _log); }
                catch { }

                if (_useVhdx)
                {
                    string vhdx   = Path.Combine(_dataDir, "vault.vhdx");
                    string mntDir = Path.Combine(_dataDir, "vault-mnt");

                    // Re-mount in case the disk was dismounted since the last cycle.
                    _log($"[vault] ensuring vhdx mounted…");
                    bool ok = VaultVhdxManager.EnsureMounted(vhdx, mntDir);
                    if (!ok)
                    {
                        _log("[vault] vhdx unavailable — skipping cycle");
                        return null;
                    }
                    // In VHDX mode the store lives inside the mounted disk.
                    root = mntDir;
                }
                var engine = BuildEngine(_dataDir, _useVss, _log);
                // Full capture makes AddedFull available, and WriteVaultManifest prefers it over
                // Added.
                engine.CaptureFullList = true;   // backup-completion notifications list ALL files
                _log($"[vault] initializing store at {root}");
                engine.Initialize(root);

                _log("[vault] scanning + backing up…");
                var r = engine.RunBackup(default(CancellationToken), onProgress);
                _log($"[vault] backup done — new={r?.NewVersions ?? -1} unchanged={r?.Unchanged ?? -1} scanned={r?.Scanned ?? -1}");
                // A progress callback is used as the manual-vs-scheduled marker for history and
                // manifests.
                PublishStatus(engine, r, manual: onProgress != null);
                cycleCompleted = true;
                // Touch only runs after a completed cycle.
                VaultVhdxManager.Touch();
                return r;
            }
            catch (Exception ex)
            {
                _log($"[vault] cycle error: {ex.Message}");
                return null;
            }
            finally {
                // _running is cleared before the lock is released, so a caller that sees _running
                // false can still lose the TryEnter race; that is why RunCycle keeps its own lock
                // check.
                _running = false;
                System.Threading.Monitor.Exit(_runLock);
                // Never leave the dashboard card stuck on a stale running marker.
                if (!cycleCompleted) WriteIdle();
            }
        }

        /// <summary>Ensure the vault-status marker is not stuck reporting "running" (crash/timeout path).</summary>
        private void WriteIdle()
        {
            try {
                string fp = Path.Combine(_dataDir, "vault-status.json");
                // Only overwrites a marker that still says running (or a missing file); a finished
                // status without "running":true is kept so its counters survive.
                if (File.Exists(fp) && File.ReadAllText(fp).IndexOf("\"running\":true", StringComparison.Ordinal) < 0)
                    return;   // a completed cycle already wrote non-running state — don't clobber it
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string j = "{\"type\":\"vault-status\",\"running\":false,\"idle\":true,\"lastUtc\":" + now + "}";
                File.WriteAllText(fp, j);
            } catch { }
        }

        /// <summary>Write the partial-run marker so a dashboard poll-loop can display live progress.</summary>
        private void WriteProgress(int scanned, int newV, int unchanged)
        {
            try {
                string j = "{\"type\":\"vault-status\",\"running\":true" +
                    ",\"scanned\":" + scanned +
                    ",\"new\":" + newV +
                    ",\"unchanged\":" + unchanged + "}";
                File.WriteAllText(Path.Combine(_dataDir, "vault-status.json"), j);
            } catch { }
        }

        /// <summary>Construct a VaultEngine wired against the data dir + ransomVault config.</summary>
        internal static VaultEngine BuildEngine(string dataDir, bool useVss, Action<string> log)
        {
            var engine = new VaultEngine(log ?? (_ => { }));
            engine.UseVss      = useVss;
            engine.KeyDir      = dataDir;
            try {
                var s = Engine.BrateLinSettings.Load();
                // The cast to long happens before the multiply, so a quota of 20 GB (21474836480)
                // does not overflow int. PublishStatus uses the same 20 GB default when Config
                // can't be read.
                long quota = (s.RansomVaultQuotaGB > 0 ? s.RansomVaultQuotaGB : 20) * (long)1024 * 1024 * 1024;
                var cats = ToList(s.RansomVaultCategories);
                var extra = ToList(s.RansomVaultCustomExt);
                var paths = ToList(s.RansomVaultCustomPaths);
                var excl  = ToList(s.RansomVaultExcludePaths);
                // Per-file size cap in MB (default 1024); engine stores bytes.
                long maxFile = (s.RansomVaultMaxFileMB > 0 ? s.RansomVaultMaxFileMB : 1024) * 1024L * 1024;
                // An empty list is passed as null, presumably letting the engine use its defaults.
                // If settings fail to load, the engine keeps whatever it had at construction.
                engine.SetUserConfig(quota, s.RansomVaultEncrypt,
                    cats.Count   > 0 ? cats   : null,
                    extra.Count  > 0 ? extra  : null,
                    paths.Count  > 0 ? paths  : null,
                    excl.Count   > 0 ? excl   : null,
                    maxFile);
            } catch { }
            return engine;
        }

        /// <summary>Split a comma/semicolon/pipe-separated dashboard list into trimmed entries.</summary>
        private static System.Collections.Generic.List<string> ToList(string csv)
        {
            var list = new System.Collections.Generic.List<string>();
            // Separators are mixed freely, e.g. "a, b;;c|" gives [a, b, c] with the empty entries
            // dropped.
            foreach (var piece in (csv ?? "").Split(new[] { ',', ';', '|' }))
                if (!string.IsNullOrWhiteSpace(piece)) list.Add(piece.Trim());
            return list;
        }

        /// <summary>
        /// Write vault-status.json atomically with current counters so the dashboard's
        /// poll loop can display the result and detect completion.
        /// </summary>
        private void PublishStatus(VaultEngine engine, VaultEngine.RunResult r, bool manual = false)
        {
            try {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long files = 0, versions = 0, bytes = 0;
                long quota = 21474836480L;
                bool encrypted = false;
                try {
                    files     = engine.Index.Paths().Count;
                    versions  = engine.Index.Count;
                    bytes     = engine.Index.DistinctBlobBytes();
                    quota     = engine.Config.QuotaBytes;
                    encrypted = engine.Crypto != null && engine.Crypto.Enabled;
                } catch { }
                string json = "{" +
                    "\"type\":\"vault-status\",\"running\":false" +
                    ",\"files\":"     + files +
                    ",\"versions\":"  + versions +
                    ",\"bytes\":"     + bytes +
                    ",\"quota\":"     + quota +
                    ",\"encrypted\":" + (encrypted ? "true" : "false") +
                    ",\"lastUtc\":"   + now +
                    "}";
                string tmp  = Path.Combine(_dataDir, "vault-status.json.tmp");
                File.WriteAllText(tmp, json);
                string live = Path.Combine(_dataDir, "vault-status.json");
                // File.Move on this framework won't overwrite, so the old file is deleted first.
                // There is a brief window with no status file, which WriteIdle treats like a
                // missing file.
                if (File.Exists(live)) File.Delete(live);
                File.Move(tmp, live);

                // Append a per-run entry to vault-log.jsonl so the UI's
                // "Last run" picker has actual history.
                string entry = "{\"ts\":" + now +
                    ",\"new\":"       + (r?.NewVersions ?? 0) +
                    ",\"unchanged\":" + (r?.Unchanged   ?? 0) +
                    ",\"files\":"     + files +
                    ",\"bytes\":"     + bytes + "}";
                // This log is never trimmed, unlike vault-history.jsonl.
                File.AppendAllText(Path.Combine(_dataDir, "vault-log.jsonl"), entry + "\n");

                // Durable per-run history with the per-file list —
                // answers "what did it back up last time, and how much".
                WriteHistory(now, r, manual, files, bytes);

                // Stage a categorized, per-file manifest for this cycle (pending
                // upload). Only when the cycle actually captured something.
                try {
                    if (r != null && r.NewVersions > 0)
                        WriteVaultManifest(now, r, manual);
                } catch (Exception mex) { _log("[vault] manifest build error: " + mex.Message); }

                // Per-file listing mirror for the native dashboard's file explorer.
                WriteFilesMirror(engine);
            } catch { /* best effort */ }
        }

        // ---- Run history + per-file mirror (native UI) -----------------

        /// <summary>Cap on stored run entries — oldest trimmed on each append.</summary>
        private const int HistoryMaxRuns = 300;

        private void WriteHistory(long now, VaultEngine.RunResult r, bool manual, long files, long bytes)
        {
            try {
                string fp = Path.Combine(_dataDir, "vault-history.jsonl");
                string kind = manual ? "manual" : "scheduled";
                // "first" is decided by whether the history file exists yet. The manifest uses its
                // own flag file, so the two can disagree.
                if (!File.Exists(fp) && r != null && r.NewVersions > 0) kind = "first";
                var sb = new StringBuilder("{\"ts\":").Append(now)
                    .Append(",\"kind\":\"").Append(kind).Append("\"")
                    .Append(",\"new\":").Append(r?.NewVersions ?? 0)
                    .Append(",\"unchanged\":").Append(r?.Unchanged ?? 0)
                    .Append(",\"files\":").Append(files)
                    .Append(",\"bytes\":").Append(bytes)
                    .Append(",\"added\":[");
                if (r != null && r.Added != null)
                    for (var i = 0; i < r.Added.Count; i++)
                    {
                        if (i > 0) sb.Append(",");
                        var f = r.Added[i];
                        sb.Append("{\"name\":").Append(JStr(Path.GetFileName(f.Path)))
                          .Append(",\"dir\":").Append(JStr(Path.GetDirectoryName(f.Path) ?? ""))
                          .Append(",\"bytes\":").Append(f.Bytes).Append("}");
                    }
                sb.Append("]");
                // Counts versions whose files were not listed in Added and are reported only as a
                // number.
                int more = (r?.NewVersions ?? 0) - (r?.Added?.Count ?? 0);
                if (more > 0) sb.Append(",\"more\":").Append(more);
                sb.Append("}");
                File.AppendAllText(fp, sb.ToString() + "\n");

                // Trim to the newest HistoryMaxRuns entries.
                var lines = File.ReadAllLines(fp);
                if (lines.Length > HistoryMaxRuns)
                {
                    var keep = new string[HistoryMaxRuns];
                    Array.Copy(lines, lines.Length - HistoryMaxRuns, keep, 0, HistoryMaxRuns);
                    File.WriteAllLines(fp, keep);
                }
            } catch { }
        }

        /// <summary>Top-N files listed per category inside the HTML manifest.</summary>
        private const int ManifestTopN = 10;

        /// <summary>
        /// Build + stage this cycle's full manifest (per-file CSV + category-grouped HTML,
        /// gzip+base64) into <c>vault-manifests/&lt;ts&gt;.json</c> for a later upload.
        /// </summary>
        private void WriteVaultManifest(long tsUnix, VaultEngine.RunResult r, bool manual)
        {
            // Prefers the complete list, because Added can be truncated (see "more" in
            // WriteHistory).
            var files = r.AddedFull != null && r.AddedFull.Count > 0 ? r.AddedFull : r.Added;
            if (files == null || files.Count == 0) return;

            string kind = manual ? "manual" : "scheduled";
            string firstFlag = Path.Combine(_dataDir, "vault-manifest-first.flag");
            // The flag is written before the manifest file. If the later write fails, the next run
            // will no longer be labeled first.
            if (!File.Exists(firstFlag)) { kind = "first"; try { File.WriteAllText(firstFlag, tsUnix.ToString()); } catch { } }

            // Category stats.
            var catCount = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var catBytes = new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var f in files)
            {
                string cat = VaultCategories.CategoryFor(f.Path) ?? "Everything else";
                catCount[cat] = (catCount.TryGetValue(cat, out var c) ? c : 0) + 1;
                catBytes[cat] = (catBytes.TryGetValue(cat, out var b) ? b : 0) + f.Bytes;
                total += f.Bytes;
            }

            string csv  = BuildManifestCsv(files);
            string html = BuildManifestHtml(kind, tsUnix, files.Count, total, catCount, catBytes, files);

            var cats = new StringBuilder("[");
            bool first = true;
            foreach (var kvp in catCount)
            {
                if (!first) cats.Append(",");
                first = false;
                catBytes.TryGetValue(kvp.Key, out var cb);
                cats.Append("{\"category\":").Append(JStr(kvp.Key))
                    .Append(",\"count\":").Append(kvp.Value)
                    .Append(",\"bytes\":").Append(cb).Append("}");
            }
            cats.Append("]");

            var json = new StringBuilder("{")
                .Append("\"ts\":").Append(tsUnix)
                .Append(",\"kind\":").Append(JStr(kind))
                .Append(",\"files_total\":").Append(files.Count)
                .Append(",\"bytes\":").Append(total)
                .Append(",\"categories\":").Append(cats)
                .Append(",\"manifest_gz\":").Append(JStr(GzB64(csv)))
                .Append(",\"html_gz\":").Append(JStr(GzB64(html)))
                .Append("}");

            string dir = Path.Combine(_dataDir, "vault-manifests");
            try { Directory.CreateDirectory(dir); } catch { }
            // The file is named by the unix second, so two runs in the same second overwrite each
            // other.
            File.WriteAllText(Path.Combine(dir, tsUnix.ToString() + ".json"), json.ToString());

            _log("[vault] full manifest staged: files=" + files.Count
                + " bytes=" + total + " cats=" + catCount.Count + " (pending upload)");
        }

        /// <summary>Per-file CSV (RFC-4180-style quoting — names may contain commas).</summary>
        private static string BuildManifestCsv(System.Collections.Generic.List<VaultEngine.RunResult.AddedFile> files)
        {
            var sb = new StringBuilder("name,dir,category,bytes\n");
            foreach (var f in files)
            {
                string cat = VaultCategories.CategoryFor(f.Path) ?? "Everything else";
                sb.Append(Csv(Path.GetFileName(f.Path))).Append(',')
                  .Append(Csv(Path.GetDirectoryName(f.Path) ?? "")).Append(',')
                  .Append(Csv(cat)).Append(',').Append(f.Bytes).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Category-grouped HTML manifest (top-N files per category).</summary>
        private string BuildManifestHtml(string kind, long tsUnix, int fileCount, long totalBytes,
            System.Collections.Generic.Dictionary<string, int> catCount,
            System.Collections.Generic.Dictionary<string, long> catBytes,
            System.Collections.Generic.List<VaultEngine.RunResult.AddedFile> files)
        {
            string when;
            try { when = DateTimeOffset.FromUnixTimeSeconds(tsUnix).UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'"); }
            catch { when = tsUnix.ToString(); }
            string machine = "";
            try { machine = Environment.MachineName; } catch { }

            var sb = new StringBuilder();
            sb.Append("<!doctype html><meta charset='utf-8'><title>Ransom Vault backup manifest</title>");
            sb.Append("<style>body{font:13px/1.5 Segoe UI,Arial,sans-serif;color:#151d2c;margin:24px;max-width:900px}")
              .Append("h1{font-size:18px;margin:0 0 2px}h2{font-size:14px;margin:22px 0 8px}")
              .Append(".sub{color:#6b7280;font-size:12px;margin-bottom:16px}")
              .Append("table{border-collapse:collapse;width:100%;margin:6px 0 4px}")
              .Append("th,td{border-bottom:1px solid #e3e6eb;padding:6px 10px;text-align:left}")
              .Append("th{color:#6b7280;font-weight:600;font-size:11px;text-transform:uppercase}")
              .Append("td.n{text-align:right;font-variant-numeric:tabular-nums}")
              .Append(".note{color:#6b7280;font-size:12px;margin-top:8px}</style>");
            sb.Append("<h1>Ransom Vault backup</h1>");
            sb.Append("<div class='sub'>").Append(HtmlEsc(machine)).Append(" &middot; ").Append(HtmlEsc(kind))
              .Append(" backup &middot; ").Append(HtmlEsc(when))
              .Append(" &middot; ").Append(fileCount).Append(" files &middot; ")
              .Append(HumanBytes(totalBytes)).Append("</div>");

            sb.Append("<h2>By category</h2><table><tr><th>Category</th><th>Files</th><th>Size</th></tr>");
            foreach (var kvp in catCount)
            {
                catBytes.TryGetValue(kvp.Key, out long b);
                sb.Append("<tr><td>").Append(HtmlEsc(kvp.Key)).Append("</td><td class='n'>")
                  .Append(kvp.Value).Append("</td><td class='n'>").Append(HumanBytes(b)).Append("</td></tr>");
            }
            sb.Append("</table>");

            sb.Append("<h2>Largest files per category</h2>");
            // The keys are copied into a list before looping. Every file is rescanned for each
            // category, so the cost is categories × files.
            foreach (var cat in new System.Collections.Generic.List<string>(catCount.Keys))
            {
                var inCat = new System.Collections.Generic.List<VaultEngine.RunResult.AddedFile>();
                foreach (var f in files)
                    if (string.Equals(VaultCategories.CategoryFor(f.Path) ?? "Everything else", cat, StringComparison.OrdinalIgnoreCase))
                        inCat.Add(f);
                inCat.Sort((x, y) => y.Bytes.CompareTo(x.Bytes));
                sb.Append("<h2 style='font-size:13px;color:#3d4757'>").Append(HtmlEsc(cat)).Append("</h2>");
                sb.Append("<table><tr><th>File</th><th>Folder</th><th>Size</th></tr>");
                int show = Math.Min(ManifestTopN, inCat.Count);
                for (int i = 0; i < show; i++)
                    sb.Append("<tr><td>").Append(HtmlEsc(Path.GetFileName(inCat[i].Path))).Append("</td><td>")
                      .Append(HtmlEsc(Path.GetDirectoryName(inCat[i].Path) ?? "")).Append("</td><td class='n'>")
                      .Append(HumanBytes(inCat[i].Bytes)).Append("</td></tr>");
                sb.Append("</table>");
            }

            sb.Append("<div class='note'>The complete per-file list (every file, with folder and "
                    + "category) is available as the CSV download for this run.</div>");
            return sb.ToString();
        }

        private static string Csv(string s)
        {
            s = s ?? "";
            // Quoting is needed only when a field has a comma, quote or line break. Embedded
            // quotes are doubled, so a"b becomes "a""b".
            if (s.IndexOf(',') < 0 && s.IndexOf('"') < 0 && s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private static string HtmlEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // & is replaced first so the entities added afterwards aren't escaped twice. Quotes
            // are left as is, which is fine because this text only goes into element content.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        private static string HumanBytes(long b)
        {
            if (b < 1024) return b + " B";
            double d = b; string[] u = { "KB", "MB", "GB", "TB" }; int i = -1;
            // Stops at TB even when the value is larger. Example: 1536 gives 1.5 KB, and 150 MB
            // gives "150 MB" with no decimal.
            do { d /= 1024; i++; } while (d >= 1024 && i < u.Length - 1);
            return d.ToString(d < 100 ? "0.0" : "0") + " " + u[i];
        }

        private static string GzB64(string s)
        {
            try {
                var raw = Encoding.UTF8.GetBytes(s ?? "");
                using (var ms = new MemoryStream())
                {
                    // leaveOpen=true and the inner using make sure the gzip footer is flushed
                    // before ToArray reads the buffer.
                    using (var gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(raw, 0, raw.Length);
                    return Convert.ToBase64String(ms.ToArray());
                }
            } catch { return ""; }
        }

        /// <summary>
        /// Rebuild vault-files.json so the native dashboard can list the vault's
        /// contents. One object per protected path with its category, version
        /// count and latest version.
        /// </summary>
        private void WriteFilesMirror(VaultEngine engine)
        {
            try {
                var items = new StringBuilder("[");
                int n = 0; long totalVers = 0;
                foreach (var path in engine.Index.Paths())
                {
                    // Only the newest version (index 0) goes into the mirror, even though
                    // "versions" reports the full count.
                    var vers = engine.Index.Versions(path);   // newest-first list
                    if (vers == null || vers.Count == 0) continue;
                    // Despite its name, totalVers adds up the latest-version sizes, not all
                    // versions.
                    totalVers += vers[0].OriginalBytes;
                    if (n++ > 0) items.Append(",");
                    items.Append("{\"path\":").Append(JStr(path))
                         .Append(",\"name\":").Append(JStr(Path.GetFileName(path)))
                         .Append(",\"dir\":").Append(JStr(Path.GetDirectoryName(path) ?? ""))
                         .Append(",\"cat\":").Append(JStr(VaultCategories.CategoryFor(path)))
                         .Append(",\"versions\":").Append(vers.Count)
                         .Append(",\"latestBytes\":").Append(vers[0].OriginalBytes)
                         .Append(",\"vers\":[");
                    items.Append("{\"snapUtc\":").Append(vers[0].SnapUtc)
                         .Append(",\"bytes\":").Append(vers[0].OriginalBytes)
                         .Append(",\"hash\":").Append(JStr(vers[0].Hash ?? ""))
                         .Append("}");
                    items.Append("]}");
                    // After 200000 entries the rest of the paths are left out, and count reflects
                    // the cap.
                    if (n >= 200000) break;   // sanity cap for the mirror size
                }
                items.Append("]");
                var sb = new StringBuilder("{\"count\":").Append(n).Append(",\"bytes\":").Append(totalVers)
                    .Append(",\"files\":").Append(items.ToString()).Append("}");
                string tmp = Path.Combine(_dataDir, "vault-files.json.tmp");
                File.WriteAllText(tmp, sb.ToString());
                string live = Path.Combine(_dataDir, "vault-files.json");
                if (File.Exists(live)) File.Delete(live);
                File.Move(tmp, live);
            } catch { /* best effort — explorer list is a convenience */ }
        }

        /// <summary>Minimal JSON string escape (paths may contain backslashes/quotes).</summary>
        private static string JStr(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append("\"");
            return sb.ToString();
        }
    }
}
