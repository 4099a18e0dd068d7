using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BrateLin.Engine;

namespace BrateLin.Service
{
    public sealed class VdbUpdater : IDisposable
    {
        private const string BaseUrl = "https://upd.vendor.example/avdb";
        private static readonly TimeSpan CheckInterval   = TimeSpan.FromHours(6);
        private static readonly TimeSpan InitialDelay    = TimeSpan.FromSeconds(60);
        // Minimum time between a SUCCESSFUL update check and the next
        // automatic one. Manual checks are not limited by this window.
        private static readonly TimeSpan RateLimitWindow = TimeSpan.FromMinutes(5);

        private readonly string _engineDir;
        private readonly string _vdbPath;
        private readonly string _stampPath;
        private readonly string _pristinePath;   // last verified DB, used as a diff base for its build
        private readonly string _logPath;
        private readonly string _flagPath;
        private readonly Func<System.Threading.Tasks.Task> _reloadCallback;

        private System.Threading.Timer _timer;
        private System.Threading.Timer _flagPoll;
        private volatile bool _busy;

        public string   LastCheckIso   { get; private set; }
        public string   LastResult     { get; private set; }
        public string   InstalledMd5   { get; private set; }
        public string   LastError      { get; private set; }
        public bool     Busy           { get { return _busy; } }

        // Live download progress, written to vdb-status.json while a
        // download runs. 64-bit longs so totals on large files don't overflow.
        private long   _bytesCounterField;   // Interlocked-mutated
        private readonly object _stateLock = new object();
        public long    BytesDownloaded { get; private set; }
        /// <summary>
        /// This is the initial value shown until a download reports its real size.
        /// </summary>
        public long    BytesExpected   { get; private set; } = 190136870L;
        // Phase: "idle" | "checking" | "downloading" | "verifying" | "installing" | "done"
        public string  Phase           { get; private set; } = "idle";
        // Per-partition progress rows (4) shown by the GUI.
        private readonly long[] _partBytesField = new long[4];
        private readonly long[] _partTotalField = new long[4];

        private DateTime _lastAutoReloadCheck = DateTime.MinValue;
        // Set to the wall-clock time of the last SUCCESSFUL update check.
        // Gate uses it to enforce RateLimitWindow unless `manual` is true.
        private DateTime _lastSuccessfulCheck = DateTime.MinValue;

        public VdbUpdater(string engineDir, string vdbPath, Func<System.Threading.Tasks.Task> reloadCallback)
        {
            _engineDir      = engineDir;
            _vdbPath        = vdbPath;
            _reloadCallback = reloadCallback;
            _stampPath      = Path.Combine(engineDir, "vdb-installed.md5");
            _pristinePath   = Path.Combine(engineDir, "tiq.db.pristine");
            _logPath        = Path.Combine(engineDir, "vdb-update.log");
            _flagPath       = Path.Combine(engineDir, "vdb-check-now.flag");
            // An unreadable stamp counts as "nothing installed", so the first legacy check
            // downloads.
            try { InstalledMd5 = File.Exists(_stampPath) ? File.ReadAllText(_stampPath).Trim() : ""; }
            catch { InstalledMd5 = ""; }
        }

        // Arms the periodic check (first after the configured boot delay,
        // or after 20 s on a fresh install, then every VdbUpdateHours,
        // clamped to 1-24 h) and a 3 s flag poll.
        public void Start()
        {
            // Apply the admin-configured update cadence + delay at arm time.
            int hours = 6, delayMin = 60;
            try {
                var s = BrateLin.Engine.BrateLinSettings.Load();
                // Values are clamped, so 0 hours becomes 1 and 48 becomes 24. The boot delay is
                // kept to 0-180 min. If settings fail to load, the defaults of 6 h and 60 min
                // stay.
                hours    = Math.Max(1, Math.Min(24, s.VdbUpdateHours));
                delayMin = Math.Max(0, Math.Min(180, s.VdbBootDelayMinutes));
            } catch {}
            TimeSpan interval = TimeSpan.FromHours(hours);
            // A delay of 0 does not mean immediate. It falls back to InitialDelay, which is 60 s.
            TimeSpan firstDue = delayMin > 0 ? TimeSpan.FromMinutes(delayMin) : InitialDelay;
            // Fresh install (no first-check stamp yet) → first check in 20 s.
            // The stamp is only written after a successful check.
            try {
                // A fresh install overrides any configured boot delay.
                bool fresh = !File.Exists(FirstCheckStampPath);
                if (fresh) { firstDue = TimeSpan.FromSeconds(20); Log("[vdb] fresh install — first auto check in 20s (repeats fast until one succeeds)."); }
            } catch {}
            // Apply the install's managed update-source list (apply-on-change).
            SeedManagedSources();
            // The returned Task is discarded. DoCheck catches its own exceptions, so the timer
            // thread never sees them.
            _timer = new Timer(_ => CheckAndUpdateAsync(false), null, firstDue, interval);
            _flagPoll = new Timer(_ => PollFlag(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
            Log($"VdbUpdater armed — first AUTO check in {(int)firstDue.TotalMinutes} min (boot-grace), then every {hours} h. Manual check + fresh-install bootstrap are immediate.");
        }

        // 3-second poll for the manual-check and manual-reload flag files;
        // also drives the idle auto-reload tick.
        private void PollFlag()
        {
            try
            {
                // The check flag may also sit in the engine dir's parent (legacy location).
                string legacyFlag = Path.Combine(Directory.GetParent(_engineDir)?.FullName ?? _engineDir, "vdb-check-now.flag");
                // Flags are deleted before triggering so that one flag gives one manual check. If
                // a delete fails, the flag triggers again on the next 3 s poll.
                if (File.Exists(_flagPath) || File.Exists(legacyFlag))
                {
                    try { if (File.Exists(_flagPath)) File.Delete(_flagPath); } catch {}
                    try { if (File.Exists(legacyFlag)) File.Delete(legacyFlag); } catch {}
                    Log("[flag] manual-check flag detected — triggering.");
                    CheckAndUpdateAsync(true);
                }

                // Manual reload flag: reload signatures if a staged VDB exists.
                string reloadFlag = Path.Combine(_engineDir, "vdb-reload-now.flag");
                if (File.Exists(reloadFlag))
                {
                    // The flag is consumed even when nothing is pending, so a stale flag does not
                    // fire later.
                    try { File.Delete(reloadFlag); } catch {}
                    if (File.Exists(Path.Combine(_engineDir, "tiq.db.new")))
                    {
                        Log("[flag] manual reload requested — triggering signature reload.");
                        ServiceHost.RequestSignatureReload("user-manual");
                    }
                    else
                    {
                        Log("[flag] reload requested but no pending VDB — ignoring.");
                    }
                }

                // Idle-reload tick: promote a staged tiq.db.new when no scan
                // is running (throttled inside).
                TryAutoReloadIfIdle();
            }
            catch { /* silent — never let a poll exception leak into the timer thread */ }
        }

        // True while the main UI process is running.
        private static bool IsMainUiOpen()
        {
            try
            {
                var procs = System.Diagnostics.Process.GetProcessesByName("CALRITRO");
                foreach (var p in procs) { try { p.Dispose(); } catch {} }
                return procs.Length > 0;
            }
            catch { return false; }
        }

        private void TryAutoReloadIfIdle()
        {
            try
            {
                // Throttle: at most one check per 60 seconds.
                if ((DateTime.UtcNow - _lastAutoReloadCheck).TotalSeconds < 60) return;
                _lastAutoReloadCheck = DateTime.UtcNow;

                if (!File.Exists(Path.Combine(_engineDir, "tiq.db.new"))) return;
                // Defer while a scan is in flight.
                try {
                    if (BrateLin.Engine.ScanActiveFlag.IsSet()) {
                        Log("[auto-reload] deferred — a scan is running.");
                        return;
                    }
                } catch { /* helper unavailable → proceed */ }
                Log("[auto-reload] all guardrails clear (no active scan, pending VDB exists) — reloading now.");
                ServiceHost.RequestSignatureReload("auto-vdb-pending");
            }
            catch (Exception ex) { Log("[auto-reload] check failed: " + ex.Message); }
        }

        public void Dispose()
        {
            try { _timer?.Dispose(); } catch {}
            try { _flagPoll?.Dispose(); } catch {}
            // Timer.Dispose does not wait for callbacks already running, so a check in progress
            // may still finish after this.
            _timer = null;
            _flagPoll = null;
        }

        // Runs one update check in the background. Automatic checks honour
        // the auto-update setting and the rate-limit window; manual checks
        // skip both.
        public Task<bool> CheckAndUpdateAsync(bool manual)
        {
            // License gate: skip updates when the license does not allow them.
            try { if (!LicenseManager.UpdatesAllowed(LicenseManager.Load())) { Log("[check] skipped — license expired."); return Task.FromResult(false); } } catch {}
            // Auto update toggle (BrateLinSettings.VdbAutoUpdate): when off, only
            // a MANUAL "Check now" updates.
            if (!manual)
            {
                // If settings cannot be read, the check proceeds as if auto-update were on. The
                // license gate above behaves the same way.
                try { if (!BrateLinSettings.Load().VdbAutoUpdate) { Log("[check] skipped — automatic updates are OFF."); return Task.FromResult(false); } } catch {}
                // Rate-limit automatic checks after a recent successful one.
                if (_lastSuccessfulCheck != DateTime.MinValue)
                {
                    var sinceLast = DateTime.UtcNow - _lastSuccessfulCheck;
                    if (sinceLast < RateLimitWindow)
                    {
                        Log($"[check] rate-limited — last check {(int)sinceLast.TotalMinutes} min ago (window: {(int)RateLimitWindow.TotalMinutes} min). Skipping.");
                        return Task.FromResult(false);
                    }
                }
            }
            return Task.Run(() =>
            {
                // Stamp this check as the latest one ONLY if it succeeded,
                // so a failed check can be retried without being throttled.
                bool ok = DoCheck(manual);
                // The first-check stamp is written only on success, so until a check succeeds
                // every Start uses the 20 s first delay.
                if (ok) { _lastSuccessfulCheck = DateTime.UtcNow; MarkFirstCheckDone(); }
                return ok;
            });
        }

        private string FirstCheckStampPath { get { return Path.Combine(_engineDir, ".vdb-firstcheck.done"); } }
        private void MarkFirstCheckDone()
        {
            // Only the existence of this file matters to Start. The timestamp inside is
            // informational.
            try { if (!File.Exists(FirstCheckStampPath)) File.WriteAllText(FirstCheckStampPath, DateTime.UtcNow.ToString("o")); } catch {}
        }

        private bool DoCheck(bool manual)
        {
            // Single-flight guard: only one check runs at a time.
            lock (_stateLock)
            {
                // The test and the set happen under one lock, so two timers or flag triggers
                // cannot both start a check.
                if (_busy)
                {
                    Log("Check requested but another update is already in progress — ignored.");
                    return false;
                }
                _busy = true;
                LastResult = "checking…";
            }

            try
            {
                LastCheckIso = DateTime.UtcNow.ToString("o");
                Phase = "checking";
                // Reload InstalledMd5 from the stamp file so an install written
                // elsewhere is seen.
                try { InstalledMd5 = File.Exists(_stampPath) ? File.ReadAllText(_stampPath).Trim() : ""; } catch {}

                Log($"[check] manual={manual}");

                // === Primary path: new-format sources, tried in order =======
                foreach (var url in NewFormatBaseUrls())
                {
                    // The first source that returns true ends the check, whether it was up to
                    // date, already staged or installed. Failing sources fall through to the next
                    // one.
                    try { if (DoCheckNewFormat(url, manual)) return true; }
                    catch (Exception inner) { Log($"[check] new-format source failed ({url}): {inner.Message}"); }
                    Log($"[check] new-format source did not complete ({url}) — trying next / CDN fallback.");
                }

                // --- fallback: legacy single-file CDN check ---
                string remote = FetchMd5();
                // A valid MD5 is exactly 32 hex characters. Anything else, including an empty
                // body, fails the legacy check.
                if (string.IsNullOrEmpty(remote) || remote.Length != 32)
                {
                    LastResult = "failed: bad md5 response";
                    LastError = "remote md5 was '" + remote + "'";
                    Log("[check] " + LastError);
                    return false;
                }

                // A matching md5 counts as a successful check, so the rate-limit window starts
                // from here.
                if (remote.Equals(InstalledMd5, StringComparison.OrdinalIgnoreCase))
                {
                    LastResult = "up-to-date";
                    Log("[check] up-to-date (" + remote + ").");
                    return true;
                }

                Log("[check] new VDB available — local='" + InstalledMd5 + "' remote='" + remote + "' — downloading.");
                if (!DownloadAndInstall(remote))
                {
                    LastResult = "failed";
                    return false;
                }

                InstalledMd5 = remote;
                // Atomic stamp write: tmp file + rename, so a power loss
                // doesn't leave a truncated stamp.
                try
                {
                    string stampTmp = _stampPath + ".tmp";
                    File.WriteAllText(stampTmp, remote);
                    // File.Move cannot overwrite, so the old stamp is removed first. If the
                    // process stops between these two lines, the stamp is missing and the next
                    // check downloads again.
                    if (File.Exists(_stampPath)) File.Delete(_stampPath);
                    File.Move(stampTmp, _stampPath);
                }
                catch (Exception sex) { Log("[stamp] WARNING — failed to persist vdb-installed.md5: " + sex.Message + ". Next check will re-download."); }
                LastResult = "installed";
                LastError = null;
                Log("[check] installed " + remote + " — engine reloaded.");
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastResult = "failed: " + ex.Message;
                Log("[check] EXCEPTION " + ex);
                return false;
            }
            finally
            {
                // Release the single-flight flag under the state lock.
                lock (_stateLock) { _busy = false; }

                WriteStatusFile();
                // Settle the phase to "idle" 3 s after the check so the
                // GUI's progress bar doesn't linger.
                Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
                {
                    Phase = "idle";
                    WriteStatusFile();
                });
            }
        }

        private string FetchMd5()
        {
            using (var wc = MakeWebClient())
                return (wc.DownloadString(BaseUrl + "/md5.txt") ?? "").Trim().ToLowerInvariant();
        }

        // Best-effort fetch of version.txt. ANY failure is silent — it is a
        // display string and must NOT fail an md5-driven check.
        private void TryFetchAndStoreVersion()
        {
            try
            {
                using (var wc = MakeWebClient())
                {
                    string v = (wc.DownloadString(BaseUrl + "/version.txt") ?? "").Trim();
                    // Only a plain number of up to 12 digits is stored. For example, "1234" is
                    // kept and "v1.2" is ignored.
                    if (!string.IsNullOrEmpty(v) && v.Length <= 12 && System.Text.RegularExpressions.Regex.IsMatch(v, @"^[0-9]+$"))
                    {
                        File.WriteAllText(Path.Combine(_engineDir, "vdb-version.txt"), v);
                        try { var p = Directory.GetParent(_engineDir)?.FullName; if (!string.IsNullOrEmpty(p)) File.WriteAllText(Path.Combine(p, "vdb-version.txt"), v); } catch { }
                        Log("[version] stored VDB version " + v);
                    }
                }
            }
            catch { /* silent */ }
        }

        private bool DownloadAndInstall(string expectedMd5)
        {
            string assemblingPath = Path.Combine(_engineDir, "tiq.db.assembling");

            // Clean up leftover segment files from older builds.
            for (int i = 1; i <= 4; i++)
            {
                string leaked = Path.Combine(_engineDir, $"main_{i}.db.tmp");
                try { if (File.Exists(leaked)) File.Delete(leaked); } catch {}
            }

            try
            {
                Phase = "downloading";
                BytesDownloaded = 0;
                // The shared counter must start at 0, because progress events only ever add to it.
                Interlocked.Exchange(ref _bytesCounterField, 0);
                // Reset per-partition progress.
                for (int i = 0; i < 4; i++) { _partBytesField[i] = 0; _partTotalField[i] = 0; }
                WriteStatusFile();

                AppendEvent(_engineDir, "downloading", ReadVdbVersion());
                using (var wc = MakeWebClient())
                {
                    long lastSeen = 0;
                    wc.DownloadProgressChanged += (s, ev) =>
                    {
                        // BytesReceived is cumulative, so only the growth since the last event is
                        // added to the shared counter.
                        long delta = ev.BytesReceived - lastSeen;
                        if (delta > 0)
                        {
                            lastSeen = ev.BytesReceived;
                            Interlocked.Add(ref _bytesCounterField, delta);
                            BytesDownloaded = Interlocked.Read(ref _bytesCounterField);
                            // Spread the progress evenly over the four
                            // partition rows.
                            if (ev.TotalBytesToReceive > 0)
                            {
                                // The total is split evenly and the remainder is dropped. For
                                // example, a total of 10 gives 2 per row, and the rows sum to 8.
                                long partSize = ev.TotalBytesToReceive / 4;
                                long partRcv  = ev.BytesReceived / 4;
                                for (int i = 0; i < 4; i++)
                                {
                                    Volatile.Write(ref _partBytesField[i], partRcv);
                                    Volatile.Write(ref _partTotalField[i], partSize);
                                }
                                BytesExpected = ev.TotalBytesToReceive;
                            }
                            // Throttle status writes: only in the first half
                            // of every 2 MB window.
                            if ((_bytesCounterField & 0x1FFFFF) < 0x100000) WriteStatusFile();
                        }
                    };

                    Exception dlError = null;
                    using (var done = new ManualResetEventSlim(false))
                    {
                        // The completion handler is attached before the download starts, so a fast
                        // completion cannot be missed.
                        wc.DownloadFileCompleted += (s, ev) => { dlError = ev.Error; try { done.Set(); } catch { } };
                        // On timeout the download is cancelled and the code waits up to 5 s for
                        // the completion event before returning. The finally block then removes
                        // the partial file.
                        wc.DownloadFileAsync(new Uri(BaseUrl + "/sig.db"), assemblingPath); if (!done.Wait(TimeSpan.FromMinutes(15))) { try { wc.CancelAsync(); } catch {} try { done.Wait(TimeSpan.FromSeconds(5)); } catch {} LastError = "sig.db download timed out after 15 min"; Log("[download] " + LastError); return false; } if (dlError != null) { LastError = "sig.db download failed: " + dlError.Message; Log("[download] " + LastError); return false; }
                    }
                }
                if (!File.Exists(assemblingPath)) { LastError = "sig.db missing after download"; Log("[download] " + LastError); return false; }

                Phase = "verifying";
                WriteStatusFile();
                string computed = ComputeMd5(assemblingPath);
                if (!computed.Equals(expectedMd5, StringComparison.OrdinalIgnoreCase))
                {
                    LastError = "md5 mismatch: expected=" + expectedMd5 + " computed=" + computed;
                    Log("[verify] " + LastError);
                    return false;
                }
                Log($"[verify] md5 OK ({computed}, {new FileInfo(assemblingPath).Length:N0} bytes)");

                Phase = "installing";
                WriteStatusFile();
                string newPath = Path.Combine(_engineDir, "tiq.db.new");
                string pendingMd5 = Path.Combine(_engineDir, "vdb-pending.md5");
                try { if (File.Exists(newPath)) File.Delete(newPath); } catch {}
                // File.Move does not overwrite, so tiq.db.new is deleted first. If that delete
                // fails, Move throws and the install returns false.
                File.Move(assemblingPath, newPath);
                File.WriteAllText(pendingMd5, expectedMd5);
                // Fetch version.txt for display. Best-effort.
                TryFetchAndStoreVersion();

                Log("[install] staged tiq.db.new (" + expectedMd5 + ") — active on next service start.");
                Phase = "done";
                WriteStatusFile();
                AppendEvent(_engineDir, "pending", ReadVdbVersion());
                // Notify the host, then promote the staged VDB now unless a
                // scan is in flight (the idle-reload tick picks it up later).
                try { _reloadCallback?.Invoke(); } catch { }
                try { if (!BrateLin.Engine.ScanActiveFlag.IsSet()) { Log("[install] promoting new VDB immediately (no active scan)."); ServiceHost.RequestSignatureReload("vdb-install-immediate"); } else { Log("[install] scan active — deferring promotion to idle-reload tick."); } }
                catch (Exception ipe) { Log("[install] immediate-promote skipped: " + ipe.Message); }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Log("[install] EXCEPTION " + ex);
                return false;
            }
            finally
            {
                // Always remove the assembling file, even on mid-download
                // cancel/exception.
                try { if (File.Exists(assemblingPath)) File.Delete(assemblingPath); } catch {}
            }
        }

        /// <summary>
        /// SecurityProtocol and Expect100Continue are process-wide ServicePointManager settings, so
        /// every call changes them for all connections in the process.
        /// </summary>
        private WebClient MakeWebClient()
        {
            // Force TLS 1.1/1.2 for all update requests.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11; }
            catch {}
            try { ServicePointManager.Expect100Continue = false; } catch {}
            var wc = new WebClient();
            wc.Headers["User-Agent"] = "VALNOREL/1.0 VdbUpdater";
            return wc;
        }

        /// <summary>
        /// This returns lowercase hex, and callers compare it ignoring case.
        /// </summary>
        private static string ComputeMd5(string path)
        {
            // Stream-based md5 — never loads the full file into RAM.
            using (var md5 = MD5.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                byte[] hash = md5.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private void Log(string msg)
        {
            try { File.AppendAllText(_logPath, $"{DateTime.UtcNow:o}  {msg}{Environment.NewLine}"); }
            catch {}
            // Also forward to the service-host log.
            try { Logger.Info("[vdb-updater] " + msg); } catch { }
        }

        private string ReadVdbVersion()
        {
            try
            {
                string p = Path.Combine(_engineDir, "vdb-version.txt");
                return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
            }
            catch { return ""; }
        }

        // Appends "<utc-iso> <kind> <version>" to vdb-events.log (e.g.
        // downloading, pending). Now and then (TickCount % 100 == 0) the
        // file is trimmed to its last 200 lines so it stays bounded.
        internal static void AppendEvent(string engineDir, string kind, string version)
        {
            try
            {
                string p = Path.Combine(engineDir, "vdb-events.log");
                string line = DateTime.UtcNow.ToString("o") + " " + kind + " " + version + "\n";
                File.AppendAllText(p, line);
                // Parent-dir mirror so the GUI sees events while the engine is offline.
                try { var amdir = Directory.GetParent(engineDir)?.FullName; if (!string.IsNullOrEmpty(amdir)) File.AppendAllText(Path.Combine(amdir, "vdb-events.log"), line); } catch { }
                // Environment.TickCount may be negative, but % 100 == 0 still matches about one
                // call in a hundred.
                if ((Environment.TickCount % 100) == 0)
                {
                    var lines = File.ReadAllLines(p);
                    if (lines.Length > 200)
                    {
                        var keep = new string[200];
                        // The last 200 lines are kept. For example, with 250 lines copying starts
                        // at index 50.
                        Array.Copy(lines, lines.Length - 200, keep, 0, 200);
                        File.WriteAllLines(p, keep);
                    }
                }
            }
            catch { }
        }

        // Writes engine/vdb-status.json, read by the GUI to drive its
        // progress display. Schema (camelCase keys):
        //   {
        //     "phase": "idle"|"checking"|"downloading"|"verifying"|"installing"|"done",
        //     "bytesDownloaded": long,
        //     "bytesExpected":  long,
        //     "pct":            0..100,
        //     "parts":          [ { "d": bytesInThatPart, "t": totalPartBytes }, x4 ],
        //     "updatedAt":      ISO-8601 UTC
        //   }
        private void WriteStatusFile()
        {
            try
            {
                string path = Path.Combine(_engineDir, "vdb-status.json");
                var sb = new System.Text.StringBuilder("{");
                sb.Append("\"phase\":\"").Append(Phase ?? "idle").Append("\",");
                sb.Append("\"bytesDownloaded\":").Append(BytesDownloaded).Append(",");
                sb.Append("\"bytesExpected\":").Append(BytesExpected).Append(",");
                // The percentage is capped at 100 in case more arrives than expected. For example,
                // 50 of 200 bytes gives 25.
                sb.Append("\"pct\":").Append(BytesExpected > 0 ? Math.Min(100, (int)((BytesDownloaded * 100L) / BytesExpected)) : 0).Append(",");
                sb.Append("\"parts\":[");
                for (int i = 0; i < 4; i++)
                {
                    if (i > 0) sb.Append(",");
                    long d = Volatile.Read(ref _partBytesField[i]);
                    long t = Volatile.Read(ref _partTotalField[i]);
                    sb.Append("{\"d\":").Append(d).Append(",\"t\":").Append(t).Append("}");
                }
                sb.Append("],");
                sb.Append("\"updatedAt\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\"");
                sb.Append("}");
                File.WriteAllText(path, sb.ToString());
            }
            catch { }
        }

        // Base URLs of the new-format sources, in the order they are tried
        // (all files live in the engine dir's parent):
        //   1. vdb-baseurl.txt — a single override URL;
        //   2. BrateLinSettings.VdbSources — the admin's source list;
        //   3. vdb-sources.txt — one URL per line, '#' starts a comment.
        private List<string> NewFormatBaseUrls()
        {
            var urls = new List<string>();
            try
            {
                var amdir = Directory.GetParent(_engineDir)?.FullName ?? _engineDir;
                string baseUrlFile = Path.Combine(amdir, "vdb-baseurl.txt");
                if (File.Exists(baseUrlFile)) {
                    string bl = (File.ReadAllText(baseUrlFile) ?? "").Trim();
                    // A valid override URL is used on its own, and the settings list and
                    // vdb-sources.txt are not read.
                    if (bl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { urls.Add(bl.TrimEnd('/')); return urls; }
                }
                // Admin source list (BrateLinSettings.VdbSources).
                try
                {
                    var ss = BrateLinSettings.Load().VdbSources;
                    if (ss != null) foreach (var raw in ss) { string u = (raw ?? "").Trim(); if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) urls.Add(u.TrimEnd('/')); }
                    // A non-empty admin list wins over vdb-sources.txt.
                    if (urls.Count > 0) return urls;
                }
                catch { }
                string cfg = Path.Combine(amdir, "vdb-sources.txt");
                if (File.Exists(cfg))
                {
                    foreach (var raw in File.ReadAllLines(cfg))
                    {
                        // tolerate CRLF + trailing whitespace + comments
                        string line = (raw ?? "").Trim();
                        // Lines are trimmed first, so an indented '#' still counts as a comment.
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        // Only http(s) URLs go in (defense vs typos).
                        if (line.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            urls.Add(line.TrimEnd('/'));
                    }
                }
            }
            catch { }
            return urls;
        }

        // Copy the install dir's vdb-sources.txt next to the engine dir when
        // its content hash changed since the last apply. Best-effort — a
        // failure here must never block VDB updates.
        private void SeedManagedSources()
        {
            try
            {
                // The service's own directory is the install dir, and zstd.exe is looked up there
                // too.
                string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "vdb-sources.txt");
                if (!File.Exists(src)) return;
                string srcTxt = File.ReadAllText(src);
                string hash;
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(srcTxt))).Replace("-", "");
                string amdir = Directory.GetParent(_engineDir)?.FullName ?? _engineDir;
                string dest = Path.Combine(amdir, "vdb-sources.txt");
                string stamp = Path.Combine(amdir, "vdb-sources.applied");
                string prev = File.Exists(stamp) ? File.ReadAllText(stamp).Trim() : "";
                // Copying is skipped only when the destination exists and the stored hash matches.
                // Deleting the destination forces a re-copy.
                if (File.Exists(dest) && string.Equals(prev, hash, StringComparison.OrdinalIgnoreCase)) return;
                File.WriteAllText(dest, srcTxt);
                File.WriteAllText(stamp, hash);
                Log("[vdb-updater] managed update sources applied from install dir (apply-on-change).");
            }
            catch { }
        }

        // zstd.exe ships next to the service.
        private string ZstdPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "zstd.exe");
        }

        // Dependency-free readers for the nf status files.
        private int EngineRealBuild()
        {
            // canonical engine VDB build (from vdb-info.json).
            try
            {
                string info = Path.Combine(_engineDir, "vdb-info.json");
                // Only the first "build" key is taken, and only positive values count. Anything
                // else returns 0.
                if (File.Exists(info)) { var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(info), "\"build\"\\s*:\\s*(\\d+)"); int b; if (m.Success && int.TryParse(m.Groups[1].Value, out b) && b > 0) return b; }
            }
            catch { }
            return 0;
        }
        private int ReadLocalBuild()
        {
            try
            {
                string p = Path.Combine(_engineDir, "vdb-build.txt");
                int b;
                if (File.Exists(p) && int.TryParse(File.ReadAllText(p).Trim(), out b))
                {
                    // STALE-STAMP GUARD: never trust a build stamp that is
                    // AHEAD of the engine's real build — reset it and drop
                    // the staged files so the update is pulled again.
                    int real = EngineRealBuild();
                    // real > 0 keeps a missing or unreadable vdb-info.json from resetting a valid
                    // stamp.
                    if (real > 0 && b > real)
                    {
                        Log($"[nf] stamp {b} is AHEAD of engine's real build {real} — self-healing (will re-pull).");
                        try { File.WriteAllText(p, real.ToString()); } catch { }
                        try { File.Delete(Path.Combine(_engineDir, "vdb-staged.txt")); } catch { }
                        try { File.Delete(Path.Combine(_engineDir, "tiq.db.new")); } catch { }
                        try { File.Delete(Path.Combine(_engineDir, "vdb-pending.md5")); } catch { }
                        // Staged files are deleted together with the reset, so the staged shortcut
                        // in DoCheckNewFormat cannot skip the re-pull.
                        return real;
                    }
                    return b;
                }
            }
            catch { }
            // RECOVERY: when the build stamp is missing, take the build from
            // vdb-info.json and write the stamp again.
            try
            {
                string cfg = Path.Combine(_engineDir, "vdb-info.json");
                if (File.Exists(cfg))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(cfg), "\"build\"\\s*:\\s*(\\d+)");
                    int b;
                    if (m.Success && int.TryParse(m.Groups[1].Value, out b) && b > 0)
                    {
                        // The stamp is rewritten here so later calls read it directly and diffs
                        // can start from this build.
                        try { File.WriteAllText(Path.Combine(_engineDir, "vdb-build.txt"), b.ToString()); } catch { }
                        Log($"[nf] local build marker missing — recovered {b} from engine info (diff-capable).");
                        return b;
                    }
                }
            }
            catch { }
            return 0;
        }
        private void WriteLocalBuild(int build)
        {
            try { File.WriteAllText(Path.Combine(_engineDir, "vdb-build.txt"), build.ToString()); } catch { }
        }
        private int ReadStagedBuild()
        {
            try
            {
                string p = Path.Combine(_engineDir, "vdb-staged.txt");
                int b;
                // A missing or unparsable stamp reads as 0, meaning nothing is staged.
                if (File.Exists(p) && int.TryParse(File.ReadAllText(p).Trim(), out b)) return b;
            }
            catch { }
            return 0;
        }
        private void WriteStagedBuild(int build)
        {
            try { File.WriteAllText(Path.Combine(_engineDir, "vdb-staged.txt"), build.ToString()); } catch { }
        }

        // ---- install from the new-format manifest ---------------------------

        private int PristineBuild()
        {
            try
            {
                string p = Path.Combine(_engineDir, "tiq.db.pristine.txt");
                int n;
                if (File.Exists(p) && int.TryParse(File.ReadAllText(p).Trim(), out n)) return n;
            }
            catch { }
            return 0;
        }
        private void WritePristineBuild(int build)
        {
            try { File.WriteAllText(Path.Combine(_engineDir, "tiq.db.pristine.txt"), build.ToString()); } catch { }
        }

        // Keep a copy of the just-verified DB as the diff base for its build.
        private void UpdatePristine(string verifiedDb, int build)
        {
            try
            {
                // This overwrites any earlier pristine copy. On failure the recorded build stays
                // unchanged, so the old copy is used only for the build it matches.
                File.Copy(verifiedDb, _pristinePath, true);
                WritePristineBuild(build);
                Log($"[nf] pristine base updated to build {build}.");
            }
            catch (Exception ex) { Log("[nf] pristine copy failed: " + ex.Message); }
        }
        private void StoreVersion(string ver)
        {
            // engine dir + parent-dir mirror.
            try { File.WriteAllText(Path.Combine(_engineDir, "vdb-version.txt"), ver); } catch { }
            try { var pp = Directory.GetParent(_engineDir)?.FullName; if (!string.IsNullOrEmpty(pp)) File.WriteAllText(Path.Combine(pp, "vdb-version.txt"), ver); } catch { }
        }

        // Regex helper so the manifest parser stays dependency-free.
        private static string Rx(string s, string pat)
        {
            var m = Regex.Match(s, pat);
            // This returns "" on no match, and callers reject empty values by length.
            return m.Success ? m.Groups[1].Value : "";
        }

        private static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private string HttpGetString(string url)
        {
            using (var wc = MakeWebClient()) return (wc.DownloadString(url) ?? "").Trim();
        }
        private void DownloadFile(string url, string dest)
        {
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }
            using (var wc = MakeWebClient()) wc.DownloadFile(url, dest);
            // An empty file is treated as a failed download.
            if (!File.Exists(dest) || new FileInfo(dest).Length == 0)
                throw new IOException("download produced no data: " + url);
        }

        // Same as DownloadFile but keeps BytesDownloaded/BytesExpected
        // current and refreshes the status file at most every 250 ms, so
        // the GUI can show progress. baseOffset lets several downloads
        // add up to one running total.
        private void DownloadFileWithProgress(string url, string dest, long expectedBytes, long baseOffset = 0)
        {
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }

            var req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.Method = "GET";
            // Timeout covers getting the response, and ReadWriteTimeout covers each stream read.
            req.Timeout = 60 * 1000;
            req.ReadWriteTimeout = 120 * 1000;
            req.UserAgent = "MisaTro-VdbUpdater";
            req.AllowAutoRedirect = true;

            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var ws = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                if (baseOffset == 0)
                {
                    // The caller's expected size wins. Otherwise Content-Length is used, which is
                    // -1 when unknown and then ignored. Later chain steps pass a non-zero
                    // baseOffset and keep the chain total.
                    long hint = expectedBytes > 0 ? expectedBytes : resp.ContentLength;
                    if (hint > 0) BytesExpected = hint;
                }

                var buf = new byte[1 << 16];       // 64 KB read window
                long written = 0;
                int read;
                DateTime lastTick = DateTime.UtcNow;
                while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    ws.Write(buf, 0, read);
                    written += read;
                    BytesDownloaded = baseOffset + written;

                    // One status write per 250 ms at most.
                    var now = DateTime.UtcNow;
                    if ((now - lastTick).TotalMilliseconds >= 250)
                    {
                        lastTick = now;
                        try { WriteStatusFile(); } catch { }
                    }
                }
            }
            // This final write happens after the stream closes, so the last byte count reaches the
            // status file even inside a 250 ms gap.
            try { WriteStatusFile(); } catch { }

            if (!File.Exists(dest) || new FileInfo(dest).Length == 0)
                throw new IOException("download produced no data: " + url);
        }

        // Applies one zstd --patch-from diff: baseFull + patch -> outFull.
        // Throws on any failure.
        private void ApplyPatch(string baseFull, string patch, string outFull)
        {
            string zstd = ZstdPath();
            if (!File.Exists(zstd)) throw new FileNotFoundException("zstd.exe not found next to the service", zstd);
            try { if (File.Exists(outFull)) File.Delete(outFull); } catch { }
            // --patch-from uses baseFull as the dictionary. --long=28 lets decompression accept a
            // window of up to 2^28 bytes, and a patch built with a larger window would be
            // rejected. -f overwrites outFull.
            var psi = new System.Diagnostics.ProcessStartInfo(zstd, "-d --long=28 --patch-from=\"" + baseFull + "\" \"" + patch + "\" -o \"" + outFull + "\" -f");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // stdout is drained asynchronously while stderr is read to the end, so neither
                // redirected pipe can fill up and block zstd.
                var stdoutTask = p.StandardOutput.ReadToEndAsync();
                string stderr = p.StandardError.ReadToEnd();
                try { stdoutTask.Wait(3000); } catch { }
                p.WaitForExit();
                // A non-zero exit throws with zstd's stderr text. The output file may still exist
                // but is not trusted.
                if (p.ExitCode != 0) throw new Exception($"zstd apply failed (exit {p.ExitCode}): {stderr}");
            }
            if (!File.Exists(outFull)) throw new IOException("zstd produced no output");
        }

        // Returns true if a new-format update was found (and either applied
        // immediately or staged); false on any error / no manifest present.
        private bool DoCheckNewFormat(string baseUrl, bool manual)
        {
            Log("[nf] new-format update from " + baseUrl);
            int latest;
            // A non-numeric body makes int.Parse throw and is reported as a version.txt failure.
            try { latest = int.Parse(HttpGetString(baseUrl + "/version.txt")); }
            catch (Exception ex) { LastResult = "failed: version.txt"; LastError = ex.Message; Log("[nf] version.txt: " + ex.Message); return false; }
            if (latest <= 0) { LastResult = "failed: bad version"; return false; }

            int local = ReadLocalBuild();
            // Being up to date returns true, so the caller records a successful check and stops
            // trying further sources.
            if (local >= latest) { LastResult = "up-to-date"; Log($"[nf] up-to-date (build {local})."); return true; }
            // Already staged for this exact build? Then nothing to do — the
            // engine applies it on next start.
            if (ReadStagedBuild() >= latest && File.Exists(Path.Combine(_engineDir, "tiq.db.new")) && File.Exists(Path.Combine(_engineDir, "vdb-pending.md5")))
            { LastResult = "staged"; Log($"[nf] build {latest} staged — restart to apply."); return true; }

            Log($"[nf] local={local} latest={latest} — fetching manifest.");
            string man;
            try { man = HttpGetString(baseUrl + "/manifest.json"); }
            catch (Exception ex) { LastResult = "failed: manifest"; LastError = ex.Message; return false; }

            // The non-greedy [^}]* keeps the match inside the first brace block after "full". A
            // nested object before "md5" or "file" would stop the match and fail the parse.
            string fullMd5 = Rx(man, "\"full\"\\s*:\\s*\\{[^}]*?\"md5\"\\s*:\\s*\"([0-9a-fA-F]+)\"");
            string fullFile = Rx(man, "\"full\"\\s*:\\s*\\{[^}]*?\"file\"\\s*:\\s*\"([^\"]+)\"");
            // An MD5 hex digest is always 32 characters. An empty or short match means the
            // manifest is unusable.
            if (fullMd5.Length != 32 || fullFile.Length == 0) { LastResult = "failed: manifest parse"; Log("[nf] manifest parse failed"); return false; }
            // A missing size leaves fullSize at 0, and progress then keeps the previous
            // BytesExpected.
            long fullSize = 0; long.TryParse(Rx(man, "\"full\"\\s*:\\s*\\{[^}]*?\"size\"\\s*:\\s*(\\d+)"), out fullSize);

            // Collect contiguous diff cells into a from->to map.
            var diffNext = new Dictionary<int, int>();
            var diffFile = new Dictionary<int, string>();
            var diffSha = new Dictionary<int, string>();
            var diffSize = new Dictionary<int, long>();
            // Diff entries are matched only with exactly this key order and no whitespace. Entries
            // written any other way are silently ignored. If two entries share the same "from",
            // the later one wins.
            foreach (Match m in Regex.Matches(man, "\\{\"from\":(\\d+),\"to\":(\\d+),\"file\":\"([^\"]+)\",\"size\":(\\d+),\"sha256\":\"([0-9a-fA-F]+)\"\\}"))
            {
                int f = int.Parse(m.Groups[1].Value);
                diffNext[f] = int.Parse(m.Groups[2].Value);
                diffFile[f] = m.Groups[3].Value;
                long sz; long.TryParse(m.Groups[4].Value, out sz);
                diffSize[f] = sz;
                diffSha[f] = m.Groups[5].Value;
            }

            string assembling = Path.Combine(_engineDir, "tiq.db.assembling");
            // This clears any leftover file, so a full download or chain result never mixes with
            // stale data.
            try { if (File.Exists(assembling)) File.Delete(assembling); } catch {}

            bool applied = false;
            // Diff chain: walk from the local build to the latest one. Each
            // link is downloaded, sha256-verified and patched onto a temp
            // copy of the base; any failure falls back to the full download.
            if (local > 0 && File.Exists(_vdbPath) && File.Exists(ZstdPath()))
            {
                var chain = new List<int>();
                int cur = local;
                // This follows from->to links starting at the local build. It stops when it
                // reaches latest or when no diff starts at the current build. For example, local
                // 100 with diffs 100->101 and 101->103 and latest 103 gives the chain [100, 101].
                for (; cur != latest && diffNext.ContainsKey(cur); cur = diffNext[cur])
                    chain.Add(cur);
                // A chain counts only if it lands exactly on latest. A walk that stops short, or
                // that overshoots latest without matching it, uses the full download instead.
                if (cur == latest && chain.Count > 0)
                {
                    Log($"[nf] diff chain: {chain.Count} step(s) {local}->{latest}.");
                    string baseTmp = Path.Combine(_engineDir, "tiq.db.base.tmp");
                    try
                    {
                        Phase = "downloading";
                        AppendEvent(_engineDir, "downloading", latest.ToString());
                        long chainBytes = 0;
                        foreach (int step in chain) chainBytes += diffSize.ContainsKey(step) ? diffSize[step] : 0L;
                        // This falls back to 1 when no step has a size, which keeps the pct
                        // division in WriteStatusFile away from zero.
                        BytesExpected = chainBytes > 0 ? chainBytes : 1L;
                        BytesDownloaded = 0; WriteStatusFile();
                        // Prefer the pristine copy when it holds exactly the local build.
                        string baseSrc = File.Exists(_pristinePath) && PristineBuild() == local ? _pristinePath : _vdbPath;
                        Log($"[nf] diff base = {(baseSrc == _pristinePath ? "pristine" : "live tiq.db")} (build {local}).");
                        // Patching works on a copy, so the live DB and the pristine base are never
                        // modified by a failed chain.
                        File.Copy(baseSrc, baseTmp, true);
                        long baseOffset = 0;
                        foreach (int step in chain)
                        {
                            string zst = Path.Combine(_engineDir, "diff.zst.tmp");
                            DownloadFileWithProgress(baseUrl + "/" + diffFile[step], zst, diffSize.ContainsKey(step) ? diffSize[step] : 0L, baseOffset);
                            // The offset grows by each step's manifest size, so BytesDownloaded
                            // keeps rising across the whole chain instead of restarting at every
                            // step.
                            baseOffset += diffSize.ContainsKey(step) ? diffSize[step] : 0L;
                            // Each diff is checked against its sha256 before patching. A mismatch
                            // throws into the fallback below.
                            if (!Sha256Of(zst).Equals(diffSha[step], StringComparison.OrdinalIgnoreCase))
                                throw new Exception($"diff {step}->{diffNext[step]} sha256 mismatch");
                            string stepOut = Path.Combine(_engineDir, "tiq.db.step.tmp");
                            ApplyPatch(baseTmp, zst, stepOut);
                            try { File.Delete(zst); } catch { }
                            try { File.Delete(baseTmp); } catch { }
                            // The step output becomes the base for the next link. File.Move does
                            // not overwrite, which is why baseTmp is deleted first.
                            File.Move(stepOut, baseTmp);
                        }
                        if (File.Exists(assembling)) File.Delete(assembling);
                        File.Move(baseTmp, assembling);
                        applied = true;
                    }
                    catch (Exception dex)
                    {
                        // Any failure in the chain, including a download error, hash mismatch or
                        // zstd error, drops to the full download.
                        Log("[nf] diff chain failed (" + dex.Message + ") — falling back to full.");
                        try { if (File.Exists(baseTmp)) File.Delete(baseTmp); } catch { }
                        try { if (File.Exists(assembling)) File.Delete(assembling); } catch { }
                        applied = false;
                    }
                }
                else Log($"[nf] no complete diff chain (reached {cur}) — using full.");
            }

            if (!applied)
            {
                try
                {
                    Phase = "downloading";
                    BytesExpected = fullSize > 0 ? fullSize : BytesExpected;
                    BytesDownloaded = 0; WriteStatusFile();
                    AppendEvent(_engineDir, "downloading", latest.ToString());
                    // This uses integer division for display. For example, 190,136,870 bytes shows
                    // as 181 MB.
                    Log("[nf] downloading full " + fullFile + " (" + (fullSize / 1048576) + " MB)");
                    DownloadFileWithProgress(baseUrl + "/" + fullFile, assembling, fullSize, 0);
                }
                catch (Exception ex) { LastResult = "failed: full download"; LastError = ex.Message; Log("[nf] full: " + ex.Message); return false; }
            }

            Phase = "verifying"; WriteStatusFile();
            string got = ComputeMd5(assembling);
            if (!got.Equals(fullMd5, StringComparison.OrdinalIgnoreCase))
            {
                // A diff product that fails the manifest md5 is replaced by
                // the full download before giving up.
                if (applied)
                {
                    Log("[nf] diff md5 mismatch — retrying with full.");
                    try
                    {
                        // The retry uses the plain download, so progress is not reported during
                        // it.
                        DownloadFile(baseUrl + "/" + fullFile, assembling);
                        got = ComputeMd5(assembling);
                    }
                    catch (Exception rex) { LastError = rex.Message; return false; }
                }
                if (!got.Equals(fullMd5, StringComparison.OrdinalIgnoreCase))
                {
                    LastError = "md5 mismatch exp=" + fullMd5 + " got=" + got;
                    Log("[nf] " + LastError);
                    try { File.Delete(assembling); } catch {}
                    return false;
                }
            }
            Log("[nf] md5 OK (" + got + ") via " + (applied ? "diff" : "full") + ".");

            // The pristine copy is refreshed only after md5 verification, and before the move,
            // while the file is still at assembling.
            UpdatePristine(assembling, latest);
            Phase = "installing"; WriteStatusFile();
            string newPath = Path.Combine(_engineDir, "tiq.db.new");
            try { if (File.Exists(newPath)) File.Delete(newPath); } catch {}
            File.Move(assembling, newPath);
            try { File.WriteAllText(Path.Combine(_engineDir, "vdb-pending.md5"), fullMd5); } catch {}
            WriteStagedBuild(latest);
            StoreVersion(latest.ToString());
            InstalledMd5 = fullMd5;
            // This is written directly rather than through tmp+rename, unlike the legacy path.
            try { File.WriteAllText(_stampPath, fullMd5); } catch {}
            LastResult = "installed"; LastError = null; Phase = "done"; WriteStatusFile();
            AppendEvent(_engineDir, "pending", latest.ToString());
            // Promote now unless a scan is in flight; the reload flag lets
            // the flag poll pick it up as well.
            try
            {
                // Both the direct reload request and the flag are skipped while a scan runs. The
                // idle-reload tick then promotes tiq.db.new, which now exists.
                if (!BrateLin.Engine.ScanActiveFlag.IsSet()) ServiceHost.RequestSignatureReload("vdb-nf-install");
                try { if (!BrateLin.Engine.ScanActiveFlag.IsSet()) File.WriteAllText(Path.Combine(_engineDir, "vdb-reload-now.flag"), "1"); } catch { }
            }
            catch { }
            Log($"[nf] staged build {latest} via {(applied ? "diff" : "full")} — reload requested (live on next tick).");
            return true;
        }
    }
}
